/*
 * Fetches one private customer by id and shows it in a read-only property grid, with
 * ValidationLayout set to Minimal.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Torvozo.CashDeskServices;
using TorvoZo.Windows.Forms;
using LoginView = Torvozo.CashDeskServices.LoginView;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>Shows a private customer's data (read only).</summary>
    public class B2CCustomerPropertySheetWindowManager : SecondaryWindowManager
    {
        private readonly B2CCustomerView _customer;

        public B2CCustomerPropertySheetWindowManager(LoginView login, string b2cCustomerId)
        {
            // A null or empty id skips the service call and leaves no customer.
            _customer = string.IsNullOrEmpty(b2cCustomerId) ? null : B2CCustomerServiceManager.MyInstance.GetB2CCustomer(login, b2cCustomerId);
            TitleText = "Private customer";
            // Without a customer the header shows the raw id.
            ControlHeader = _customer != null ? _customer.StringRepresentation : b2cCustomerId;
            ValidationLayout = SecondaryWindowForm.ValidationLayoutEnum.Minimal;
        }

        public override Control CreateView()
        {
            PropertyGrid grid = new PropertyGrid();
            grid.HelpVisible = false;
            grid.ToolbarVisible = false;
            if (_customer != null)
            {
                // The attribute is added to this one instance through TypeDescriptor, so the grid
                // treats every property as read-only without any change to the class.
                TypeDescriptor.AddAttributes(_customer, new ReadOnlyAttribute(true));
            }
            grid.SelectedObject = _customer;
            // With no customer the grid is empty and disabled.
            grid.Enabled = _customer != null;
            return grid;
        }
    }
}
