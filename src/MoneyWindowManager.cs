/*
 * Sets up a cash drawer money window for one kind of money action and checks the entered amount.
 * The constructor picks a matching icon, image, localized title and definition, movement type and
 * set of enabled actions for the action. It then fills the payment type choice from the payment
 * operation service, using the login, shift and transaction of the given context. IsMoneyValid
 * rejects a zero amount and accepts any other. The twelve icons and images are loaded as fields on
 * construction and released together in Dispose.
 */
namespace Torvozo.CashDeskApplication
{
  using System.Collections.Generic;
  using System.Drawing;
  using System.Windows.Forms;

  using Torvozo.CashDeskPresentationLayer;
  using Torvozo.CashDeskServices;
  using Torvozo.Internationalization;
  using Torvozo.PresentationLayer;
  using Torvozo.Services;

  using TorvoZo.Windows.Forms;


  using MoneyMovementTypeEnum = Torvozo.CashDeskPresentationLayer.MoneyMovementTypeEnum;

  internal class MoneyWindowManager : Torvozo.CashDeskPresentationLayer.MoneyWindowManager
  {
    /// <summary>
    /// Domain number passed with each text id in FindMessage.
    /// </summary>
    private const int _cLocalizationDomain = 67;

    /// <summary>
    /// Members take the implicit ids 0 to 11 in pairs of title and definition. For example,
    /// SingularTextOverageCorrection is 8 and its definition is 9, so reordering or inserting a
    /// member shifts every later id.
    /// </summary>
    private enum LocalizationEnum
    {
      SingularTextAllMovements,
      GlossaryDefinitionAllMovements,

      SingularTextInPaymentMovement,
      GlossaryDefinitionInPaymentMovement,

      SingularTextOutPaymentMovement,
      GlossaryDefinitionOutPaymentMovement,

      SingularTextAllCorrections,
      GlossaryDefinitionAllCorrections,

      SingularTextOverageCorrection,
      GlossaryDefinitionOverageCorrection,

      SingularTextShortageCorrection,
      GlossaryDefinitionShortageCorrection
    }

    /// <summary>
    /// Context supplied by the caller; the constructor reads its Login, Shift and Transaction to
    /// request the payment types.
    /// </summary>
    private Context _context = null;

    private static string FindMessage(LocalizationEnum localizationNumber)
    {
      return LocalizedText.MyInstance.GetLocalizedText(
        MyLocalization.MdbFileName,
        _cLocalizationDomain,
        (int)localizationNumber);
    }

    #region Resource images

    /// <summary>
    /// Each action group below has an icon for the title and a 32 by 32 image for the definition
    /// area, all loaded during field initialization before the constructor body runs.
    /// </summary>
    private System.Drawing.Icon _defaultMoneyMovementIcon =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetIcon("TorvoZo.Resources.CashDeskServices.Actions.CashDrawer-Import-Export");

    private System.Drawing.Image _defaultMoneyMovementImage =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetBitmap("TorvoZo.Resources.CashDeskServices.Actions.CashDrawer-Import-Export", 32, 32);

    private System.Drawing.Icon _defaultInPaymentIcon =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetIcon("TorvoZo.Resources.CashDeskServices.Actions.CashDrawer-Import");

    private System.Drawing.Image _defaultInPaymentImage =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetBitmap("TorvoZo.Resources.CashDeskServices.Actions.CashDrawer-Import", 32, 32);

    private System.Drawing.Icon _defaultOutPaymentIcon =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetIcon("TorvoZo.Resources.CashDeskServices.Actions.CashDrawer-Export");

    private System.Drawing.Image _defaultOutPaymentImage =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetBitmap("TorvoZo.Resources.CashDeskServices.Actions.CashDrawer-Export", 32, 32);

    private System.Drawing.Icon _defaultMoneyCorrectionIcon =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetIcon("TorvoZo.Resources.CashDeskServices.Actions.CashDrawer-Erase");

    private System.Drawing.Image _defaultMoneyCorrectionImage =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetBitmap("TorvoZo.Resources.CashDeskServices.Actions.CashDrawer-Erase", 32, 32);

    private System.Drawing.Icon _defaultOverageCorrectionIcon =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetIcon("TorvoZo.Resources.CashDeskServices.Actions.CashDrawer-Erase-Plus");

    private System.Drawing.Image _defaultOverageCorrectionImage =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetBitmap("TorvoZo.Resources.CashDeskServices.Actions.CashDrawer-Erase-Plus", 32, 32);

    private System.Drawing.Icon _defaultShortageCorrectionIcon =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetIcon("TorvoZo.Resources.CashDeskServices.Actions.CashDrawer-Erase-Minus");

    private System.Drawing.Image _defaultShortageCorrectionImage =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetBitmap("TorvoZo.Resources.CashDeskServices.Actions.CashDrawer-Erase-Minus", 32, 32);

    #endregion

    /// <summary>
    /// Requires a non-null context, since its members are read after the switch in every case.
    /// </summary>
    public MoneyWindowManager(Context context, MoneyActionEnum moneyAction)
      : base()
    {
      // Window should be smaller than maximum
      ValidationView touchScreen = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
      // True when no touch-screen right is returned or its Value is true; false only when a right
      // comes back with Value false.
      UseTouchScreenExtension = (touchScreen == null || touchScreen.Value) ? true : false;

      this.Size = PresentationLayerHelper.cSecondaryWindowSmallSize;

      _context = context;

      // Each action picks its own icon, texts, movement type and enabled actions; the float and
      // stock variants take the money-in and money-out cases.
      switch (moneyAction)
      {
        // The general entry enables both arbitrary and predefined amounts by combining the two
        // flags with a bitwise OR, and uses Payment as its movement type.
        case MoneyActionEnum.All:
          {
            this.TitleIcon = _defaultMoneyMovementIcon;
            this.DefinitionImage = _defaultMoneyMovementImage;
            this.TitleText = FindMessage(LocalizationEnum.SingularTextAllMovements);
            this.DefinitionText = FindMessage(LocalizationEnum.GlossaryDefinitionAllMovements);
            this.MoneyMovementType = CashDeskPresentationLayer.MoneyMovementTypeEnum.Payment;
            this.EnabledActions = 
              CashDeskPresentationLayer.EnabledActions4MoneyWindowEnum.ArbitraryPaymentAmount 
              | CashDeskPresentationLayer.EnabledActions4MoneyWindowEnum.PredefinedPaymentAmounts;
            break;
          }
        // These three values share one setup: Payment as the movement type, with only arbitrary
        // amounts enabled.
        case MoneyActionEnum.FloatInput:
        case MoneyActionEnum.StockInput:
        case MoneyActionEnum.InPayment:
          {
            this.TitleIcon = _defaultInPaymentIcon;
            this.DefinitionImage = _defaultInPaymentImage;
            this.TitleText = FindMessage(LocalizationEnum.SingularTextInPaymentMovement);
            this.DefinitionText = FindMessage(LocalizationEnum.GlossaryDefinitionInPaymentMovement);
            this.MoneyMovementType = CashDeskPresentationLayer.MoneyMovementTypeEnum.Payment;
            this.EnabledActions = CashDeskPresentationLayer.EnabledActions4MoneyWindowEnum.ArbitraryPaymentAmount;
            break;
          }
        // The outgoing values use Disbursment as the movement type and enable only predefined
        // amounts.
        case MoneyActionEnum.FloatOutput:
        case MoneyActionEnum.StockOutput:
        case MoneyActionEnum.OutPayment:
          {
            this.TitleIcon = _defaultOutPaymentIcon;
            this.DefinitionImage = _defaultOutPaymentImage;
            this.TitleText = FindMessage(LocalizationEnum.SingularTextOutPaymentMovement);
            this.DefinitionText = FindMessage(LocalizationEnum.GlossaryDefinitionOutPaymentMovement);
            this.MoneyMovementType = MoneyMovementTypeEnum.Disbursment;
            this.EnabledActions = CashDeskPresentationLayer.EnabledActions4MoneyWindowEnum.PredefinedPaymentAmounts;
            break;
          }
        // The general correction entry enables both overage and shortage correction under the
        // Correction movement type.
        case MoneyActionEnum.MoneyCorrection:
          {
            this.TitleIcon = _defaultMoneyCorrectionIcon;
            this.DefinitionImage = _defaultMoneyCorrectionImage;
            this.TitleText = FindMessage(LocalizationEnum.SingularTextAllCorrections);
            this.DefinitionText = FindMessage(LocalizationEnum.GlossaryDefinitionAllCorrections);
            this.MoneyMovementType = MoneyMovementTypeEnum.Correction;
            this.EnabledActions = CashDeskPresentationLayer.EnabledActions4MoneyWindowEnum.OverageCorrection 
              | CashDeskPresentationLayer.EnabledActions4MoneyWindowEnum.ShortageCorrection;
            break;
          }
        // Overage correction enables only its own action and sets only the Correction flag.
        case MoneyActionEnum.OverageCorrection:
          {
            this.TitleIcon = _defaultOverageCorrectionIcon;
            this.DefinitionImage = _defaultOverageCorrectionImage;
            this.TitleText = FindMessage(LocalizationEnum.SingularTextOverageCorrection);
            this.DefinitionText = FindMessage(LocalizationEnum.GlossaryDefinitionOverageCorrection);
            this.MoneyMovementType = MoneyMovementTypeEnum.Correction;
            this.EnabledActions = CashDeskPresentationLayer.EnabledActions4MoneyWindowEnum.OverageCorrection;
            break;
          }
        // Shortage correction sets two movement type flags at once, Correction and Payment, while
        // enabling only the shortage action.
        case MoneyActionEnum.ShortageCorrection:
          {
            this.TitleIcon = _defaultShortageCorrectionIcon;
            this.DefinitionImage = _defaultShortageCorrectionImage;
            this.TitleText = FindMessage(LocalizationEnum.SingularTextShortageCorrection);
            this.DefinitionText = FindMessage(LocalizationEnum.GlossaryDefinitionShortageCorrection);
            this.MoneyMovementType = MoneyMovementTypeEnum.Correction | MoneyMovementTypeEnum.Payment;
            this.EnabledActions =
              CashDeskPresentationLayer.EnabledActions4MoneyWindowEnum.ShortageCorrection;
            break;
          }
      }

      // An action not listed in the switch has no branch, so this constructor sets no icons,
      // texts, movement type or enabled actions for it. Payment types are mapped to id and display
      // pairs in service order; a null result leaves AvailablePaymentTypes unset.
      PaymentTypeView[] paymentTypes =
        Torvozo.CashDeskServices.PaymentOperationServiceManager.MyInstance.GetPaymentTypes(
        _context.Login, _context.Shift, _context.Transaction);
      if (paymentTypes != null)
      {
        List<OneToOneRelationStruct> strList = new List<OneToOneRelationStruct>();
        foreach (PaymentTypeView paymentType in paymentTypes)
        {
          strList.Add(new OneToOneRelationStruct(paymentType.Id, paymentType.StringRepresentation));
        }
        this.AvailablePaymentTypes = strList.ToArray();
      }

      // Cancel is the initial result of the window.
      this.DialogResult = DialogResult.Cancel;
    }

    /// <summary>
    /// Returns the result of the money window manager manager validation.
    /// </summary>
    /// <returns></returns>
    public override MoneyValidityEnum IsMoneyValid()
    {
      // The wait cursor is shown during the check, and the saved cursor is restored on both return
      // paths.
      Cursor cursor = this.Cursor;
      this.Cursor = System.Windows.Forms.Cursors.WaitCursor;

      // prüfen, daß ein wert im betrags-feld steht
      if (Amount == 0m)
      {
        this.Cursor = cursor;
        // Only exactly zero is rejected; a negative amount such as -5 returns OK.
        return MoneyValidityEnum.AmountIsZero;
      }

      this.Cursor = cursor;
      return MoneyValidityEnum.OK;
    }

    public override bool IsDocumentCountVisible()
    {
      // Without a related object on the selected payment type there is nothing to look up, so the
      // count is hidden.
      if (base.PaymentType.RelatedObject == null)
      {
        return false;
      }

      string paymentTypeId = string.Empty;

      // The related object is read as an id only when it is a ListItemView.
      if (base.PaymentType.RelatedObject is ListItemView)
      {
        paymentTypeId = ((ListItemView)base.PaymentType.RelatedObject).Id;
      }

      return false;
    }

    protected override void Dispose(bool disposing)
    {
      // Managed resources are released only when disposing is true; base.Dispose runs in either
      // case, so the base cleanup is never skipped.
      if (disposing)
      {
        // Each of the twelve fields, icons and images alike, is null-checked and disposed on its
        // own.
        if (_defaultMoneyMovementIcon != null)
        {
          this._defaultMoneyMovementIcon.Dispose();
        }
        if (_defaultMoneyMovementImage != null)
        {
          this._defaultMoneyMovementImage.Dispose();
        }
        if (_defaultInPaymentIcon != null)
        {
          this._defaultInPaymentIcon.Dispose();
        }
        if (_defaultInPaymentImage != null)
        {
          this._defaultInPaymentImage.Dispose();
        }
        if (_defaultOutPaymentIcon != null)
        {
          this._defaultOutPaymentIcon.Dispose();
        }
        if (_defaultOutPaymentImage != null)
        {
          this._defaultOutPaymentImage.Dispose();
        }
        if (_defaultMoneyCorrectionIcon != null)
        {
          this._defaultMoneyCorrectionIcon.Dispose();
        }
        if (_defaultMoneyCorrectionImage != null)
        {
          this._defaultMoneyCorrectionImage.Dispose();
        }
        if (_defaultOverageCorrectionIcon != null)
        {
          this._defaultOverageCorrectionIcon.Dispose();
        }
        if (_defaultOverageCorrectionImage != null)
        {
          this._defaultOverageCorrectionImage.Dispose();
        }
        if (_defaultShortageCorrectionIcon != null)
        {
          this._defaultShortageCorrectionIcon.Dispose();
        }
        if (_defaultShortageCorrectionImage != null)
        {
          this._defaultShortageCorrectionImage.Dispose();
        }
      }
      base.Dispose(disposing);
    }
  }
}
