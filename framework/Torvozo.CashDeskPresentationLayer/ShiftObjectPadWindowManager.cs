using System;
using Torvozo.Application;
using Torvozo.CashDeskPresentationLayer.Resources;
using Torvozo.CashDeskServices;
using Torvozo.Services;
using TorvoZo.Resources;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The shift choice as an object pad (when the shift window has no accounting dates): the
    /// cash desk's shifts, one of which is chosen.
    /// </summary>
    public class ShiftObjectPadWindowManager : ObjectPadWindowManager
    {
        public ShiftObjectPadWindowManager(Torvozo.Services.LoginView login)
            : base(login)
        {
            TitleText = "Shifts";
            TitleIcon = ResourceAccessorNew.MyInstance.GetIcon(ResourceNames.Shift);
        }

        protected override ShortView[] LoadObjects()
        {
            ShiftView[] shifts = ShiftServiceManager.MyInstance.GetShifts(ToCashDeskLogin(Login)) ?? new ShiftView[0];
            return Array.ConvertAll(shifts, shift => ToShortView(shift));
        }
    }
}
