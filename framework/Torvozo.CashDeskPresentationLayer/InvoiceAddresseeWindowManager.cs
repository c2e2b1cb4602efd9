/*
 * Runs the invoice addressee window in one of two modes fixed at construction. As an editor, it
 * keeps the name and address in the manager, refuses to close with OK while the name is blank, and
 * turns the entries into AttributeView items for the caller to read after the window closes. As a
 * picker, it leaves the view and the checks to the base class.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Torvozo.CashDeskServices;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using LoginView = Torvozo.CashDeskServices.LoginView;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The addressee of an invoice. As a picker (editable false) the window shows the list the caller hands
    /// in. As an editor (editable true) it asks the addressee's name and address, filled in from the private
    /// customer given; Attributes then holds them (attribute types "AddresseeName" and "AddresseeAddress").
    /// </summary>
    public class InvoiceAddresseeWindowManager : SecondaryWindowManager
    {
        public const string NameAttributeTypeId = "AddresseeName";
        public const string AddressAttributeTypeId = "AddresseeAddress";

        private readonly bool _editable;
        private string _addresseeName = string.Empty;
        private string _addresseeAddress = string.Empty;

        public InvoiceAddresseeWindowManager(LoginView login, ShiftView shift, TransactionView transaction, InvoiceReportView invoiceReport,
            string addresseeId, bool editable)
        {
            _editable = editable;
            // The report's own name titles the window when it has one; otherwise the title is
            // 'Invoice'.
            TitleText = invoiceReport != null && !string.IsNullOrEmpty(invoiceReport.StringRepresentation) ? invoiceReport.StringRepresentation : "Invoice";
            DefinitionText = editable ? "Enter the addressee of the invoice." : "Choose the addressee of the invoice.";
            // Only the editor preloads anything, and only the name: the customer's display text,
            // or the raw addresseeId when the service finds no customer. The address always starts
            // empty.
            if (editable && !string.IsNullOrEmpty(addresseeId))
            {
                B2CCustomerView customer = B2CCustomerServiceManager.MyInstance.GetB2CCustomer(login, addresseeId);
                _addresseeName = customer != null ? customer.StringRepresentation ?? string.Empty : addresseeId;
            }
        }

        public string AddresseeName
        {
            get { return _addresseeName; }
            set
            {
                // Null becomes empty so the Trim calls in Attributes and FinishProcess can't fail.
                _addresseeName = value ?? string.Empty;
                OnPropertyChanged(new PropertyChangedEventArgs("AddresseeName"));
            }
        }

        public string AddresseeAddress
        {
            get { return _addresseeAddress; }
            set
            {
                _addresseeAddress = value ?? string.Empty;
                OnPropertyChanged(new PropertyChangedEventArgs("AddresseeAddress"));
            }
        }

        /// <summary>The addressee entered (editor only; null for the picker).</summary>
        public AttributeView[] Attributes
        {
            get
            {
                if (!_editable)
                {
                    return null;
                }
                List<AttributeView> attributes = new List<AttributeView>();
                // The name is always sent, trimmed, as item 0, and the address is added as item 1
                // only when it is not blank. For example, name ' Shop ' with address '  ' gives
                // one attribute, 'Shop'.
                attributes.Add(new AttributeView(string.Empty, "Name", NameAttributeTypeId, _addresseeName.Trim(), 0));
                if (_addresseeAddress.Trim().Length > 0)
                {
                    attributes.Add(new AttributeView(string.Empty, "Address", AddressAttributeTypeId, _addresseeAddress.Trim(), 1));
                }
                return attributes.ToArray();
            }
        }

        public override bool FinishProcess()
        {
            // Only the editor's OK is checked; Cancel, and the picker in every case, always close.
            if (_editable && DialogResult == DialogResult.OK && _addresseeName.Trim().Length == 0)
            {
                OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs("Please enter the name of the addressee.", TitleText));
                return false;
            }
            return true;
        }

        public override Control CreateView()
        {
            // The picker uses the base class's view.
            return _editable ? new AddresseeView(this) : base.CreateView();
        }

        private sealed class AddresseeView : SaleViewBase
        {
            private readonly InvoiceAddresseeWindowManager _manager;
            private readonly TextBox _name = new TextBox();
            private readonly TextBox _address = new TextBox();

            public AddresseeView(InvoiceAddresseeWindowManager manager)
                : base(manager)
            {
                _manager = manager;
                _address.Multiline = true;
                _address.Height = 80;
                AddRow("Name", _name);
                AddRow("Address", _address);
                // While Refreshing, the boxes are being filled from the manager, so their change
                // events must not write the same text back.
                _name.TextChanged += delegate { if (!Refreshing) { _manager.AddresseeName = _name.Text; } };
                _address.TextChanged += delegate { if (!Refreshing) { _manager.AddresseeAddress = _address.Text; } };
                RefreshView(null);
            }

            protected override void UpdateFromManager(string propertyName)
            {
                // The text is set only when it differs, which avoids needless TextChanged events
                // and keeps the caret in place while the user types.
                if (_name.Text != _manager.AddresseeName)
                {
                    _name.Text = _manager.AddresseeName;
                }
                if (_address.Text != _manager.AddresseeAddress)
                {
                    _address.Text = _manager.AddresseeAddress;
                }
            }
        }
    }
}
