/*
 * Supplies three shared display descriptors for the medium, one each for writing, reading and
 * recycling, which give windows their title text, icon, image and definition. For example, the
 * reading one titles the reading-medium selection dialog. All three share one icon and one 32×32
 * image, and they take their singular, plural and glossary texts from localization domain 32.
 * These texts are resolved once, when the class is first initialized.
 */
using System.Drawing;

using Torvozo.Internationalization;
using Torvozo.CashDeskServices;
using TorvoZo.Resources;

namespace Torvozo.CashDeskApplication
{
  public static class MediumTypeDisplay
  {
    #region Localization Enumeration

    /// <summary>
    /// Each value's integer is the text number in domain 32, so reordering the values changes which
    /// text each descriptor loads.
    /// </summary>
    private enum LocalizationEnum : int
    {
      TypeSingularTextForWriting,
      TypePluralTextForWriting,
      TypeGlossaryDefinitionForWriting,
      TypeSingularTextForReading,
      TypePluralTextForReading,
      TypeGlossaryDefinitionForReading,
      TypeSingularTextForRecycling,
      TypePluralTextForRecycling,
      TypeGlossaryDefinitionForRecycling
    }
    #endregion

    private const int _cLocalizationDomain = 32;

    private static string FindMessage(LocalizationEnum localizationNumber)
    {
      return LocalizedText.MyInstance.GetLocalizedText(
        MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
    }

    #region Static Properties

    public static TorvoZo.Windows.Forms.TypeDisplay MyInstanceForWriting
    {
      get
      {
        return _myInstanceForWriting;
      }
    }

    public static TorvoZo.Windows.Forms.TypeDisplay MyInstanceForReading
    {
      get
      {
        return _myInstanceForReading;
      }
    }

    public static TorvoZo.Windows.Forms.TypeDisplay MyInstanceForRecycling
    {
      get
      {
        return _myInstanceForRecycling;
      }
    }

    #endregion

    #region Data Members

    /// <summary>
    /// These two fields must stay above the TypeDisplay fields. Static initializers run in text
    /// order, so declaring them later would pass null icon and image into the descriptors.
    /// </summary>
    private static System.Drawing.Icon _iconMedium = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Objects.Medium");
    private static System.Drawing.Image _imgMedium32 = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Medium", 32, 32);
    private static TorvoZo.Windows.Forms.TypeDisplay _myInstanceForWriting =
      new TorvoZo.Windows.Forms.TypeDisplay(
      null,
      FindMessage(LocalizationEnum.TypeSingularTextForWriting),
      FindMessage(LocalizationEnum.TypePluralTextForWriting),
      _iconMedium,
      _imgMedium32,
      FindMessage(LocalizationEnum.TypeGlossaryDefinitionForWriting));

    private static TorvoZo.Windows.Forms.TypeDisplay _myInstanceForReading =
      new TorvoZo.Windows.Forms.TypeDisplay(
      null,
      FindMessage(LocalizationEnum.TypeSingularTextForReading),
      FindMessage(LocalizationEnum.TypePluralTextForReading),
      _iconMedium,
      _imgMedium32,
      FindMessage(LocalizationEnum.TypeGlossaryDefinitionForReading));

    private static TorvoZo.Windows.Forms.TypeDisplay _myInstanceForRecycling =
      new TorvoZo.Windows.Forms.TypeDisplay(
      null,
      FindMessage(LocalizationEnum.TypeSingularTextForRecycling),
      FindMessage(LocalizationEnum.TypePluralTextForRecycling),
      _iconMedium,
      _imgMedium32,
      FindMessage(LocalizationEnum.TypeGlossaryDefinitionForRecycling));

    #endregion
  }
}
