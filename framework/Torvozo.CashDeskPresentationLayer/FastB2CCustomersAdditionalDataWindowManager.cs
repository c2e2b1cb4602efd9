/*
 * Builds, at construction time, a list of private customers, each paired with the family its
 * record names, and lets the user pick one. The constructor calls the customer service right away,
 * so creating the manager already costs the server calls. ShowTheWindow then tells whether any
 * choice exists, and after the window closes the two Selected properties give the chosen
 * customer's id and family id.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Torvozo.CashDeskServices;
using TorvoZo.Windows.Forms;
using ServicesLoginView = Torvozo.Services.LoginView;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Quick choice of the private customer of a sale, with the family he is sold for: the customers the server
    /// offers that belong to a family, shown as "customer (family)". The window is needed only when there are
    /// such customers (ShowTheWindow).
    /// </summary>
    public class FastB2CCustomersAdditionalDataWindowManager : SecondaryWindowManager
    {
        private readonly List<OneToOneRelationStruct> _choices = new List<OneToOneRelationStruct>();
        private B2CCustomerView _selected;

        public FastB2CCustomersAdditionalDataWindowManager(ServicesLoginView login, IWindowManager owner)
        {
            TitleText = "Private customer";
            DefinitionText = "Choose the private customer and his family.";
            UseTouchScreenExtension = owner != null && owner.UseTouchScreenExtension;
            // The service expects the cash desk's own LoginView, so the fields are copied across;
            // with no login, null is passed on.
            LoginView cashDeskLogin = null;
            if (login != null)
            {
                cashDeskLogin = new LoginView(login.Id, login.StringRepresentation);
                cashDeskLogin.CompanyId = login.CompanyId;
                cashDeskLogin.CultureId = login.CultureId;
                cashDeskLogin.SaleProfileId = login.SaleProfileId;
                cashDeskLogin.UserId = login.UserId;
            }
            B2CCustomerView[] customers = B2CCustomerServiceManager.MyInstance.GetB2CCustomers(cashDeskLogin, null, null, null);
            // A null answer from the service is treated as no customers.
            foreach (B2CCustomerView customer in customers ?? new B2CCustomerView[0])
            {
                FamilyView family = string.IsNullOrEmpty(customer.FamilyId) ? null : B2CCustomerServiceManager.MyInstance.GetPreferredFamily(cashDeskLogin, customer);
                // A customer is offered only when its preferred family is the very family it
                // records. A customer whose FamilyId differs from the preferred family's Id is
                // left out, and so is one with no FamilyId.
                if (family != null && family.Id == customer.FamilyId)
                {
                    _choices.Add(new OneToOneRelationStruct(customer, customer.StringRepresentation + " (" + family.StringRepresentation + ")"));
                }
            }
        }

        public bool ShowTheWindow()
        {
            return _choices.Count > 0;
        }

        public string SelectedB2CCustomerId
        {
            get { return _selected != null ? _selected.Id : null; }
        }

        public string SelectedFamilyId
        {
            get { return _selected != null ? _selected.FamilyId : null; }
        }

        public override Control CreateView()
        {
            ListBox list = new ListBox();
            foreach (OneToOneRelationStruct choice in _choices)
            {
                list.Items.Add(choice);
            }
            list.SelectedIndexChanged += delegate
            {
                // Items were added in the order of _choices, so the list index picks the same
                // entry there; no selection (-1) clears the choice.
                _selected = list.SelectedIndex >= 0 ? (B2CCustomerView)_choices[list.SelectedIndex].RelatedObject : null;
            };
            // A double click on a chosen row confirms the window, just as OK would.
            list.DoubleClick += delegate { if (_selected != null) { DialogResult = DialogResult.OK; } };
            return list;
        }
    }
}
