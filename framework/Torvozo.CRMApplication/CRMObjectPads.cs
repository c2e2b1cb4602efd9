/*
 * Lists CRM objects in object pads: private customers, families and parents, orders by status,
 * letters and mailing lists. Most pads replace only LoadObjects, fetching from a service singleton
 * with the cash-desk form of the login; the inherited ApplyFilter then filters what is loaded. The
 * letter and mailing-list pads extend FinishProcess so that, after the base check finds a
 * selection, OK sends mail. The customer pad also reads card ids typed through ProcessKeyPress
 * and, on a known card, selects its owner and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Torvozo.Application;
using Torvozo.CashDeskServices;
using Torvozo.CRMApplication.Resources;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using ServicesLoginView = Torvozo.Services.LoginView;

namespace Torvozo.CRMApplication
{
    /// <summary>
    /// The private customers. A customer card typed by a card reader (keyboard wedge: the card id
    /// followed by Enter) chooses its owner and is kept as CapturedCardId.
    /// </summary>
    public class B2CCustomerObjectPadWindowManager : ObjectPadWindowManager
    {
        /// <summary>
        /// When false, ProcessKeyPress only forwards keys to the base and never touches the card
        /// buffer.
        /// </summary>
        private readonly bool _allowCardCapture;
        /// <summary>
        /// Collects the printable characters typed since the last Enter or control character.
        /// </summary>
        private readonly System.Text.StringBuilder _typedCard = new System.Text.StringBuilder();
        /// <summary>
        /// Set only when an Enter-terminated id resolves to a customer; it stays null otherwise.
        /// </summary>
        private string _capturedCardId;

        public B2CCustomerObjectPadWindowManager(ServicesLoginView login, bool allowCardCapture)
            : base(login)
        {
            _allowCardCapture = allowCardCapture;
            TitleText = Texts.B2CCustomers;
        }

        /// <summary>
        /// The card read while the pad was open (null: none).
        /// </summary>
        public string CapturedCardId
        {
            get { return _capturedCardId; }
        }

        /// <summary>
        /// The family of the chosen customer.
        /// </summary>
        public string SelectedFamilyId
        {
            get
            {
                // Needs exactly one selection; with none or several the family is null.
                if (SelectedIds == null || SelectedIds.Length != 1)
                {
                    return null;
                }
                // The customer is fetched anew on each read; an id that is not a string is passed
                // as null.
                B2CCustomerView customer = B2CCustomerServiceManager.MyInstance.GetB2CCustomer(ToCashDeskLogin(Login), SelectedIds[0] as string);
                return customer != null ? customer.FamilyId : null;
            }
        }

        protected override ShortView[] LoadObjects()
        {
            // Passes null for all three extra arguments; ToShortViews then drops null entries.
            return ToShortViews(B2CCustomerServiceManager.MyInstance.GetB2CCustomers(ToCashDeskLogin(Login), null, null, null));
        }

        /// <summary>
        /// Internal and static so the sibling pads reuse it. ShortView instances are kept as they
        /// are; other views are wrapped with their string representation as both short name and
        /// text. Example: [a, null, b] gives two short views.
        /// </summary>
        internal static ShortView[] ToShortViews(BaseView[] views)
        {
            List<ShortView> shortViews = new List<ShortView>();
            if (views != null)
            {
                foreach (BaseView view in views)
                {
                    if (view != null)
                    {
                        shortViews.Add(ToShortView(view));
                    }
                }
            }
            return shortViews.ToArray();
        }

        public override void ProcessKeyPress(KeyPressEventArgs e)
        {
            // The base handles the key first, even when card capture is off.
            base.ProcessKeyPress(e);
            if (!_allowCardCapture)
            {
                return;
            }
            // Enter ends a card id: the buffer is trimmed and then cleared whatever the lookup
            // gives. Example: "  1234" then Enter looks up "1234"; if it names customer C,
            // SelectedIds becomes {C}, the pad closes with OK and the key is handled. An unknown
            // card leaves the pad open and the key unhandled.
            if (e.KeyChar == '\r')
            {
                string cardId = _typedCard.ToString().Trim();
                _typedCard.Length = 0;
                // An empty buffer skips the lookup, so a bare Enter does nothing here.
                string customerId = cardId.Length > 0 ? CRMApplicationHelper.GetB2CCustomerIdFromCardId(Login, cardId) : null;
                if (customerId != null)
                {
                    _capturedCardId = cardId;
                    SelectedIds = new object[] { customerId };
                    DialogResult = DialogResult.OK;
                    e.Handled = true;
                }
            }
            else if (char.IsControl(e.KeyChar))
            {
                // Other control characters, such as Backspace, drop the partial id so it cannot
                // merge with a later card.
                _typedCard.Length = 0;
            }
            else
            {
                _typedCard.Append(e.KeyChar);
            }
        }
    }

    /// <summary>
    /// The members of one family.
    /// </summary>
    public class B2CFamilyMembersObjectPadWindowManager : B2CCustomerObjectPadWindowManager
    {
        private readonly string _familyId;

        public B2CFamilyMembersObjectPadWindowManager(ServicesLoginView login, string familyId)
            : base(login, false)
        {
            _familyId = familyId;
            TitleText = Texts.B2CFamilyMembers;
        }

        protected override ShortView[] LoadObjects()
        {
            // The role argument is null here, whereas the parents pad passes "Parent".
            return ToShortViews(B2CCustomerServiceManager.MyInstance.GetFamilyMembers(ToCashDeskLogin(Login), _familyId, null));
        }
    }

    /// <summary>
    /// The parents of a family (null: of every family).
    /// </summary>
    public class B2CParentsObjectPadWindowManager : ObjectPadWindowManager
    {
        private readonly string _familyId;

        public B2CParentsObjectPadWindowManager(ServicesLoginView login, string familyId)
            : base(login)
        {
            _familyId = familyId;
            TitleText = Texts.B2CParents;
        }

        protected override ShortView[] LoadObjects()
        {
            // Reuses the customer pad's conversion, which drops null views.
            return B2CCustomerObjectPadWindowManager.ToShortViews(B2CCustomerServiceManager.MyInstance.GetFamilyMembers(ToCashDeskLogin(Login), _familyId, "Parent"));
        }
    }

    /// <summary>
    /// The open orders (of one private customer when given). In capture mode the order chosen is
    /// the one to capture (CapturingOrderId); otherwise several may be chosen (MassOrderIds).
    /// </summary>
    public class OrderObjectPadWindowManager : ObjectPadWindowManager
    {
        private readonly string _b2cCustomerId;
        private readonly bool _capture;

        /// <summary>
        /// No customer restriction, and capture mode, which allows only one selection.
        /// </summary>
        public OrderObjectPadWindowManager(ServicesLoginView login)
            : this(login, null, true)
        {
        }

        public OrderObjectPadWindowManager(ServicesLoginView login, string b2cCustomerId, bool capture)
            : base(login)
        {
            _b2cCustomerId = b2cCustomerId;
            _capture = capture;
            TitleText = Texts.Orders;
        }

        public override bool AllowMultipleSelection
        {
            // Several orders can be chosen only outside capture mode.
            get { return !_capture; }
        }

        /// <summary>
        /// The order chosen for capture (null: none).
        /// </summary>
        public object CapturingOrderId
        {
            // Needs capture mode, an OK result and exactly one id; a cancelled pad gives null even
            // with a selection.
            get { return _capture && DialogResult == DialogResult.OK && SelectedIds != null && SelectedIds.Length == 1 ? SelectedIds[0] : null; }
        }

        /// <summary>
        /// The orders chosen together (null unless several).
        /// </summary>
        public object[] MassOrderIds
        {
            // Does not check DialogResult. Example: three selected ids gives all three; one gives
            // null.
            get { return !_capture && SelectedIds != null && SelectedIds.Length > 1 ? SelectedIds : null; }
        }

        protected virtual string OrderStatus
        {
            // Pending pads inherit "Open"; produced pads override it with "Closed".
            get { return "Open"; }
        }

        protected override ShortView[] LoadObjects()
        {
            // _b2cCustomerId is passed as given, null when the pad covers every customer.
            return OrderServiceManager.MyInstance.GetOrderShortViews(ToCashDeskLogin(Login), OrderStatus, _b2cCustomerId);
        }
    }

    /// <summary>
    /// The orders still to produce; the deadline (when given) is how long before production an
    /// order counts as pending.
    /// </summary>
    public class PendingOrderObjectPadWindowManager : OrderObjectPadWindowManager
    {
        private readonly TimeSpan _deadlineBeforeProduction;

        public PendingOrderObjectPadWindowManager(ServicesLoginView login)
            : this(login, TimeSpan.Zero)
        {
        }

        public PendingOrderObjectPadWindowManager(ServicesLoginView login, TimeSpan deadlineBeforeProduction)
            : base(login, null, false)
        {
            _deadlineBeforeProduction = deadlineBeforeProduction;
            TitleText = Texts.PendingOrders;
            // The header shows the TimeSpan in its default format; for example, two hours gives
            // "(02:00:00)". A zero or negative deadline keeps the default header.
            if (deadlineBeforeProduction > TimeSpan.Zero)
            {
                ControlHeader = Texts.PendingOrders + " (" + deadlineBeforeProduction + ")";
            }
        }

        public TimeSpan DeadlineBeforeProduction
        {
            get { return _deadlineBeforeProduction; }
        }
    }

    /// <summary>
    /// The orders produced (closed).
    /// </summary>
    public class ProducedOrderObjectPadWindowManager : OrderObjectPadWindowManager
    {
        public ProducedOrderObjectPadWindowManager(ServicesLoginView login)
            : base(login, null, false)
        {
            TitleText = Texts.ProducedOrders;
        }

        protected override string OrderStatus
        {
            get { return "Closed"; }
        }
    }

    /// <summary>
    /// The orders whose labels are printed: those produced.
    /// </summary>
    public class LabelsOrderObjectPadWindowManager : ProducedOrderObjectPadWindowManager
    {
        /// <summary>
        /// Inherits the "Closed" status and non-capture mode; only the title changes.
        /// </summary>
        public LabelsOrderObjectPadWindowManager(ServicesLoginView login)
            : base(login)
        {
            TitleText = Texts.LabelsOrders;
        }
    }

    /// <summary>
    /// The letters; OK mails the one chosen to the private customer given (the sale's).
    /// </summary>
    public class LetterObjectPadWindowManager : ObjectPadWindowManager
    {
        private readonly string _b2cCustomerId;

        public LetterObjectPadWindowManager(ServicesLoginView login, string b2cCustomerId)
            : base(login)
        {
            _b2cCustomerId = b2cCustomerId;
            TitleText = Texts.Letters;
        }

        protected override ShortView[] LoadObjects()
        {
            return B2CCustomerServiceManager.MyInstance.GetLetters(ToCashDeskLogin(Login));
        }

        public override bool FinishProcess()
        {
            // Mails only when the result is OK and the base found a selection, so SelectedIds[0]
            // below exists. When the base rejects an empty selection, it has already warned the
            // user and reset DialogResult to None.
            if (DialogResult != DialogResult.OK || !base.FinishProcess())
            {
                return DialogResult != DialogResult.OK;
            }
            // A null mail becomes an empty array; MailLetters' result decides whether the pad
            // closes.
            EMailView mail = B2CCustomerServiceManager.MyInstance.GetLetterMail(ToCashDeskLogin(Login), (string)SelectedIds[0], _b2cCustomerId);
            return CRMApplicationHelper.MailLetters(this, mail != null ? new EMailView[] { mail } : new EMailView[0]);
        }
    }

    /// <summary>
    /// The mailing lists; OK mails the letter of the one chosen to each of its private customers.
    /// </summary>
    public class MailingListObjectPadWindowManager : ObjectPadWindowManager
    {
        public MailingListObjectPadWindowManager(ServicesLoginView login)
            : base(login)
        {
            TitleText = Texts.MailingLists;
        }

        protected override ShortView[] LoadObjects()
        {
            return B2CCustomerServiceManager.MyInstance.GetMailingLists(ToCashDeskLogin(Login));
        }

        public override bool FinishProcess()
        {
            if (DialogResult != DialogResult.OK || !base.FinishProcess())
            {
                return DialogResult != DialogResult.OK;
            }
            // The chosen list's id is cast to string; every mail the service returns for it is
            // passed to MailLetters together.
            return CRMApplicationHelper.MailLetters(this, B2CCustomerServiceManager.MyInstance.GetMailingListMails(ToCashDeskLogin(Login), (string)SelectedIds[0]));
        }
    }

    /// <summary>
    /// The private customers offered by a pad action.
    /// </summary>
    public class B2CCustomerListWindowManager : ListWindowManager
    {
        public B2CCustomerListWindowManager(ServicesLoginView login, B2CCustomerView[] b2cCustomers)
            : base(b2cCustomers)
        {
            TitleText = Texts.B2CCustomers;
        }
    }
}
