// Stand-in for the back-office server: the action pads. Their layouts are kept in the data file (section
// ActionPads: one <ActionPad Id Role Name [UserRoleIds]> per pad holding the layout document <MyXaml>); a
// button's actions come from its tags ("actionid;<action>;<order>;<key>" = reference ids separated by ';',
// "actionid;none;..." = a free slot for objects) or else from its ActionId. Actions that the user's role
// lists in DeniedActions are not given.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.CashDeskServices;

namespace Torvozo.Services
{
    public enum XmlMediumEnum
    {
        String,
        File,
        Text = String
    }

    /// <summary>What a pad is for. No member is 0: callers use 0 for "no role".</summary>
    public enum ActionPadRoleEnum
    {
        BigSizeActionPad = 1,
        BigSizeActionPadWithHome,
        BigSizeActionPadBeginning,
        BigSizeActionPadBeginningWithHome,
        BigSizeActionPadMiddle,
        BigSizeActionPadMiddleWithHome,
        BigSizeActionPadEnd,
        BigSizeActionPadEndWithHome,
        MediumSizeActionPad,
        MediumSizeActionPadWithHome,
        MediumSizeActionPadBeginning,
        MediumSizeActionPadBeginningWithHome,
        MediumSizeActionPadMiddle,
        MediumSizeActionPadMiddleWithHome,
        MediumSizeActionPadEnd,
        MediumSizeActionPadEndWithHome,
        SmallSizeActionPad,
        SmallSizeActionPadWithHome,
        SmallSizeActionPadBeginning,
        SmallSizeActionPadBeginningWithHome,
        SmallSizeActionPadMiddle,
        SmallSizeActionPadMiddleWithHome,
        SmallSizeActionPadEnd,
        SmallSizeActionPadEndWithHome,
        SmallSizeActionPadWithNumPad,
        SmallSizeActionPadWithNumPadWithHome,
        SmallSizeActionPadWithNumPadBeginning,
        SmallSizeActionPadWithNumPadBeginningWithHome,
        SmallSizeActionPadWithNumPadMiddle,
        SmallSizeActionPadWithNumPadMiddleWithHome,
        SmallSizeActionPadWithNumPadEnd,
        SmallSizeActionPadWithNumPadEndWithHome,
        Client,
        FavoriteCustomer,
        POS,
        ShiftHistory,
        DataCarrier
    }

    /// <summary>The jobs a pad button can start.</summary>
    public enum ActionPadActionEnum
    {
        None,
        AbortTransaction,
        AboutBox,
        Abstract,
        Accept,
        AddCurrentPayment,
        AddFlow,
        AddGroup,
        AddItem,
        AddText,
        ArchiveOrder,
        AssignB2BCustomer,
        AssignProductsToDataCarrier,
        B2BCUSTOMERLIST_SHOW,
        B2BCUSTOMERPROPERTYSHEET_SHOW,
        B2BCUSTOMER_INSERT,
        B2BCUSTOMER_MODIFY,
        B2BCustomersEntry,
        B2CCUSTOMERLIST_SHOW,
        B2CCUSTOMERPROPERTYSHEET_SHOW,
        B2CCUSTOMER_INSERT,
        B2CCUSTOMER_MODIFY,
        B2CCustomersEntry,
        B2CCustomersList,
        BackAction,
        BackToMainActionPad,
        BackdatingReason,
        BackdatingReasonList,
        BackdatingReasonSelection,
        BackdatingReasonView,
        CATALOGLIST_SHOW,
        CATALOGPROPERTYSHEET_SHOW,
        CATALOG_INSERT,
        CATALOG_MODIFY,
        CONSUMERCATEGORYLIST_SHOW,
        CONSUMERCATEGORYPROPERTYSHEET_SHOW,
        CONSUMERCATEGORY_INSERT,
        CONSUMERCATEGORY_MODIFY,
        CancelCurrentProduct,
        CaptureOrderLabels,
        Cash,
        CashDesk,
        CashDeskList,
        CashDeskSelection,
        CashDeskView,
        CashDrawerOpening,
        CatalogEntry,
        CatalogList,
        ChangeCustomerCardNumber,
        ChangeItemLabel,
        Checkout,
        ClearCurrentSale,
        Close,
        CloseAction,
        Configurator,
        ConfiguratorPreferences,
        ConfirmB2CC,
        ConfirmCash_OBSOLETED,
        ConfirmCreditCard_OBSOLETED,
        ConfirmCurrentSale,
        ConfirmEcCard_OBSOLETED,
        ConfirmExternalCard_OBSOLETED,
        ConfirmHealthCard_OBSOLETED,
        ConsumerCategoryEntry,
        ConsumerCategoryList,
        CreateB2BSystemUserGroup_OBSOLETED,
        CreateB2BSystemUser_OBSOLETED,
        CreateCurrentSalesReport,
        CreateCustomerCompany,
        CreateCustomerPrivate,
        CreditCard,
        CurrentPaymentType,
        DecreaseQuantity,
        Default,
        DeletePayment,
        DeleteTransaction,
        DuplicateAction,
        EMail,
        EditCustomerCardNumber,
        EditCustomerCompany,
        EditCustomerPrivate,
        EditPayment,
        EjectContainer,
        Execute,
        ExecuteB2DCategory,
        ExecuteB2DCategoryReport,
        ExecuteB2DCategorySettlement,
        ExecuteCatalog,
        ExecutePriceCategory,
        ExecuteProduct,
        ExecuteWindowPopupTransactions,
        ExportPreferences,
        ExtendedAction1,
        FamilyMembers,
        FareClass,
        FareClassList,
        FareClassSelection,
        FareClassView,
        Favorites,
        Finish,
        ForceB2DCategory,
        ForceB2DCategoryReport,
        ForceB2DCategorySettlement,
        ForceCancellation,
        ForceCatalog,
        ForceOrder,
        ForcePriceCategory,
        ForceProduct,
        FreeOfChargeReceipt,
        GoQuantity,
        GoSwitchData,
        HelpAction,
        ImportPreferences,
        IncreaseQuantity,
        IndividualPriceReason,
        IndividualPriceReasonList,
        IndividualPriceReasonSelection,
        IndividualPriceReasonView,
        InputQuantity,
        Invoice,
        IssueDuplicate,
        IssueInvoiceWithReducedFormat,
        IssueInvoiceWithStandardFormat,
        Key,
        KeyPress,
        LatestEditionModeSupervisorOn,
        Letter,
        ListItem,
        MagicSetProduct,
        MailingList,
        ManageApplicationConfiguration,
        ManageB2BCustomerLinks_OBSOLETED,
        ManageB2BSystemUserConfiguration_OBSOLETED,
        ManageB2BSystemUserGroups_OBSOLETED,
        ManageB2BSystemUser_OBSOLETED,
        ManageB2BSystemUsers,
        ManageCustomer,
        ManageCustomerDisplayConfiguration,
        ManageCustomerGroup,
        ManageCustomerLinks,
        ManageEMailConfiguration,
        ManageFiscalDeviceConfiguration,
        ManageIssuingSystemConfiguration,
        ManageLetterConfiguration,
        ManagePaymentTerminalConfiguration,
        ManagePreferences,
        ManageReceiptConfiguration,
        ManageTraceConfiguration,
        ManualLetter,
        Minus,
        ModifyAttributes,
        ModifyB2BCustomer,
        ModifyProductOperation,
        MoveFavoritePanel,
        NewB2BCustomer,
        NewB2CC,
        NewB2CCWithCCard,
        NewTransaction,
        NextCatalog,
        NextConsumerCategory,
        NextEntranceRight,
        NextFastProduct,
        NextMultipleTicket,
        NextPriceCategory,
        NextProduct,
        NextProductCategory,
        NextValidityCategory,
        NumberPad,
        ORDERS_SELECT,
        ORDER_CONFIRM,
        ORDER_SELECT,
        Object,
        ObjectPad,
        OpenCashDrawer,
        OpenDataCarrierObjectPad,
        OpenMediaAssignmentObjectPad,
        OpenMoneyInputWindow,
        OpenMoneyOutputWindow,
        OperationIssuingStop,
        OrderCapturingStart,
        OrdersPending,
        OrdersProduced,
        PRICECATEGORYLIST_SHOW,
        PRICECATEGORYPROPERTYSHEET_SHOW,
        PRICECATEGORY_INSERT,
        PRICECATEGORY_MODIFY,
        PRODUCTCATEGORYLIST_SHOW,
        PRODUCTCATEGORYPROPERTYSHEET_SHOW,
        PRODUCTCATEGORY_INSERT,
        PRODUCTCATEGORY_MODIFY,
        PRODUCTLIST_SHOW,
        PRODUCTPROPERTYSHEET_SHOW,
        PRODUCT_INSERT,
        PRODUCT_MODIFY,
        PageDown,
        PageUp,
        Plus,
        PlusMinusPlusTenThousandLong,
        PreviousCatalog,
        PreviousConsumerCategory,
        PreviousFastProduct,
        PreviousPriceCategory,
        PreviousProduct,
        PreviousProductCategory,
        PreviousValidityCategory,
        PriceCategoryEntry,
        PriceCategoryList,
        Print,
        PrintChequeCard,
        PrintDataCarrier,
        PrintLetter,
        PrintReceipt,
        PrintReport,
        PrintTag,
        Printer,
        PrinterList,
        PrinterSelection,
        PrinterView,
        ProcessKeyPress,
        ProductCategoriesEntry,
        ProductCategoriesList,
        ProductCategoryEntry,
        ProductCategoryList,
        ProductChoicesEntry,
        ProductChoicesList,
        ProductConfigurationsEntry,
        ProductConfigurationsList,
        ProductOperationDuplicate,
        ProductVariantsEntry,
        ProductVariantsList,
        ProductsEntry,
        ProductsList,
        RecreateOfTicket,
        ReducedJourneyReason,
        ReducedJourneyReasonList,
        ReducedJourneyReasonSelection,
        ReducedJourneyReasonView,
        ReprintDataCarrierLabel,
        ReprintLast,
        ReprintOfTicket,
        ReprintReason,
        ReprintReasonList,
        ReprintReasonSelection,
        ReprintReasonView,
        ReservedAction,
        ResetOffLineServer,
        SearchB2BCustomer,
        SearchB2CCustomer,
        SearchCustomerCompany,
        SearchCustomerPrivate,
        SelectB2BCustomer,
        SelectB2CC,
        SelectB2CCWithCCard,
        SelectCatalog,
        SelectConsumerCategory,
        SelectEntranceRight,
        SelectExistingB2BCustomers,
        SelectExistingB2CCustomers,
        SelectFastCatalog,
        SelectFastConsumerCategory,
        SelectFastEntranceRight,
        SelectFastMembership,
        SelectFastMultipleTicket,
        SelectFastPriceCategory,
        SelectFastProduct,
        SelectFastProductCategory,
        SelectFastValidityCategory,
        SelectLangauge,
        SelectMembership,
        SelectMultipleTicket,
        SelectPriceCategory,
        SelectProduct,
        SelectProductActivable,
        SelectProductCategory,
        SelectProductMain,
        SelectProductOption,
        SelectProductOtherCategories,
        SelectProductRightMode,
        SelectProductVoucher,
        SelectSingleTicket,
        SelectSingleTicketSet,
        SelectValidityCategory,
        SelectValidityStartDate,
        SelectValidityStartTime,
        SetB2BCustomerFix,
        SetB2CCustomer,
        SetB2CCustomerFix,
        SetBookingModeAssociated,
        SetCardProduct,
        SetCatalog,
        SetCatalogFix,
        SetConsumerCategory,
        SetConsumerCategoryFix,
        SetCustomerCompanyName,
        SetCustomerPrivateName,
        SetDepositMode,
        SetFamilyPrivateName,
        SetGroupTicketProduct,
        SetMediumBarcode,
        SetMediumFrontalFeeding,
        SetMediumNone,
        SetMediumSwatch,
        SetPass,
        SetPassFix,
        SetPaymentType,
        SetPriceCategory,
        SetPriceCategoryFix,
        SetProduct,
        SetProductCategory,
        SetProductCategoryFix,
        SetProductDataCarrier,
        SetProductFix,
        SetProductValidityStartDateCustom,
        SetProductValidityStartDateTomorrow,
        SetProductValidityStartTimeCustom,
        SetProgramme,
        SetProgrammeFix,
        SetResource,
        SetResourceFix,
        SetSingleTicketProduct,
        SetTicket,
        SetTicketFix,
        SetValidityCategory,
        SetValidityCategoryFix,
        ShowActionPad,
        ShowArchivalReportOfSoldProducts,
        ShowCommandInterpreterObjectPad_OBSOLETED,
        ShowCommandInterpreter_OBSOLETED,
        ShowCurrentSalesReport,
        ShowHelp,
        ShowList,
        ShowShell,
        ShowShiftReport,
        SmartLogin,
        SoftwareUpdate,
        Specific,
        StaffType,
        StaffTypeSelection,
        StatusAction,
        StoreOrder,
        StorefrontSelectBarcode,
        StorefrontSelectCash,
        SwitchActionPad,
        Terminal,
        TerminalList,
        TerminalSelection,
        TerminalView,
        TicketVendor,
        TicketVendorList,
        TicketVendorSelection,
        TicketVendorView,
        TomorrowValidityStartDate,
        Trace,
        UndoCancellation,
        UpdateLangauge,
        UpdateMessageIndicator,
        UpdateQuantity,
        UserAction,
        UserList,
        UserSelection,
        UserView,
        VALIDITYCATEGORYLIST_SHOW,
        VALIDITYCATEGORYPROPERTYSHEET_SHOW,
        VALIDITYCATEGORY_INSERT,
        VALIDITYCATEGORY_MODIFY,
        ValidityCategoryEntry,
        ValidityCategoryList,
        Windows,
        Zone,
        ZoneList,
        ZoneSelection,
        ZoneView,

        // The same jobs under the names that the action handler (DoAction) uses:
        AutoLogonConfiguration = ManageApplicationConfiguration,
        IssuingConfiguration = ManageIssuingSystemConfiguration,
        LetterConfiguration = ManageLetterConfiguration,
        TraceConfiguration = ManageTraceConfiguration,
        TicketLayoutConfiguration = ManageReceiptConfiguration,
        EMailConfiguration = ManageEMailConfiguration,
        UpdateSoftware = SoftwareUpdate,
        Help = ShowHelp,
        FiscalDeviceConfiguration = ManageFiscalDeviceConfiguration,
        CustomerDisplayConfiguration = ManageCustomerDisplayConfiguration,
        CashDeskPreferences = ManagePreferences,
        PaymentTerminalConfiguration = ManagePaymentTerminalConfiguration,
        GoSetValidityStartDateTomorrow = TomorrowValidityStartDate,
        GoSetValidityStartDateSpecific = SelectValidityStartDate,
        GoSetValidityStartTimeSpecific = SelectValidityStartTime,
        StartApplicationWithPath = Execute,
        CoderMaintenance = SmartLogin,
        OperationIssuingStart = Checkout,
        ReprintReceipt = ReprintLast,
        OperationAdd = ConfirmCurrentSale,
        Reports = PrintReport,
        PrintTransaction = PrintReceipt,
        ShiftHistory = ShowArchivalReportOfSoldProducts,
        // the one button the gate leaves while issuing runs; pressing it pauses issuing (_waitClearIssuingDone)
        StopIssuing = ClearCurrentSale,
        // Customers and orders: the action handler's label = the gate's label = the list, object pad or select case.
        B2CCustomer = ManageCustomer,
        ForceB2CCustomer = ManageCustomer,
        B2CCustomerList = SelectExistingB2CCustomers,
        ExecuteB2CCustomer = SelectExistingB2CCustomers,
        FastB2CCustomer = SelectB2CC,
        B2BCustomer = SelectB2BCustomer,
        B2BCustomersList = SelectB2BCustomer,
        SetB2BCustomer = SelectB2BCustomer,
        B2BCustomerList = AssignB2BCustomer,
        ForceB2BCustomer = AssignB2BCustomer,
        ExecuteB2BCustomer = SelectExistingB2BCustomers,
        // the B2B customers' pad of the cash desk's preference (ShowActionPad)
        B2BCustomerPreference = B2BCustomersEntry,
        OrderList = OpenMediaAssignmentObjectPad,
        CaptureOrder = OpenMediaAssignmentObjectPad,
        ExecuteOrder = OrderCapturingStart,
        EditItemLabel = Configurator,
        ExecutePreferences = Configurator,
        // Data carriers: the action handler's label = the gate's label.
        DataCarrierRead = AssignProductsToDataCarrier,
        RercodingInSeriesReadAndSelect = ReprintDataCarrierLabel,
        StorefrontSelectKeycard = OpenDataCarrierObjectPad,
        DataCarrierRecycle = ChangeCustomerCardNumber,
        RercodingInSeriesRecycle = ChangeItemLabel,
        PrintVariableTextOnTicket = EditCustomerCardNumber,
        // the carrier window's computed buttons carry ObjectPad (HelperClass.ComputesActionPad); its handler reads Action
        Action = ObjectPad,
        // The sale line's product: the gate's label = the select handler's (SelectObject) and its computed pads' label.
        SelectProducts = SelectProduct,
        // The line's modes: the action handler's label = the label that shows the mode pressed or blocked on the pad.
        GoSetDeposit = SetDepositMode,
        GoSetMediaTypeKeycard = SetMediumNone,
        GoSetMediaTypeBarcode = SetMediumBarcode,
        GoSetMediaTypeSwatchPass = SetMediumSwatch,
        GoSetFrontalFeeding = SetMediumFrontalFeeding
    }

    /// <summary>A stored pad: its layout document (XmlMedium String: the document itself; File: its path).</summary>
    [Serializable]
    public class ActionPadView : BaseView
    {
        public XmlMediumEnum XmlMedium { get; set; }
        public string Value { get; set; }
        public ActionPadRoleEnum Role { get; set; }
    }

    /// <summary>One job of a button and the ids of the objects it works on.</summary>
    [Serializable]
    public class ActionInfoView : BaseView
    {
        public ActionInfoView()
        {
            ReferenceIds = new string[0];
        }

        public ActionInfoView(string id, string stringRepresentation, ActionPadActionEnum action)
            : base(id, stringRepresentation)
        {
            Action = action;
            ReferenceIds = string.IsNullOrEmpty(id) ? new string[0] : new[] { id };
        }

        public ActionPadActionEnum Action { get; set; }
        public string[] ReferenceIds { get; set; }
    }

    public class ActionPadServiceManager
    {
        private const string _cSection = "ActionPads";
        private static readonly ActionPadServiceManager _instance = new ActionPadServiceManager();

        public static ActionPadServiceManager MyInstance
        {
            get { return _instance; }
        }

        /// <summary>The pad of the role meant for the login's user role (a pad without UserRoleIds is meant for all).</summary>
        public ActionPadView GetMainActionPad(LoginView login, ActionPadRoleEnum role)
        {
            string userRole = UserRoleId(login);
            XElement[] pads = DataStore.Items(_cSection).Where(p => BackOfficeData.Attr(p, "Role") == role.ToString()).ToArray();
            XElement pad = pads.FirstOrDefault(p => BackOfficeData.ListHas(p, "UserRoleIds", userRole))
                ?? pads.FirstOrDefault(p => BackOfficeData.Attr(p, "UserRoleIds") == null);
            return ToView(pad);
        }

        /// <summary>The pad of that Id or Name.</summary>
        public ActionPadView GetActionPad(LoginView login, string id)
        {
            return ToView(DataStore.Items(_cSection).FirstOrDefault(p =>
                BackOfficeData.Attr(p, "Id") == id || string.Equals(BackOfficeData.Attr(p, "Name"), id, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>The jobs of a button, in the order of their tags; those the user's role may not do are left out.</summary>
        public ActionInfoView[] GetActionInfos(LoginView login, object actionId, IDictionary<string, string> userTagTable)
        {
            List<KeyValuePair<int, ActionInfoView>> infos = new List<KeyValuePair<int, ActionInfoView>>();
            if (userTagTable != null)
            {
                foreach (KeyValuePair<string, string> tag in userTagTable)
                {
                    string[] parts = tag.Key.Split(';');
                    if (parts.Length < 2 || !string.Equals(parts[0], "actionid", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    ActionPadActionEnum action;
                    if (string.Equals(parts[1], "none", StringComparison.OrdinalIgnoreCase))
                    {
                        action = ActionPadActionEnum.ObjectPad;
                    }
                    else if (!Enum.TryParse(parts[1], true, out action))
                    {
                        continue;
                    }
                    int order;
                    if (parts.Length < 3 || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out order))
                    {
                        order = 0;
                    }
                    infos.Add(new KeyValuePair<int, ActionInfoView>(order, Info(action, tag.Value)));
                }
            }
            ActionPadActionEnum buttonAction;
            string buttonActionName = actionId == null ? null : actionId.ToString();
            if (infos.Count == 0 && !string.IsNullOrEmpty(buttonActionName) && Enum.TryParse(buttonActionName, true, out buttonAction))
            {
                string referenceIds;
                infos.Add(new KeyValuePair<int, ActionInfoView>(0, Info(buttonAction,
                    userTagTable != null && userTagTable.TryGetValue("referenceids", out referenceIds) ? referenceIds : null)));
            }
            XElement role = BackOfficeData.RoleOf(BackOfficeData.User(login == null ? null : login.UserId));
            return infos.OrderBy(i => i.Key).Select(i => i.Value)
                .Where(i => !Denied(role, i.Action))
                .ToArray();
        }

        /// <summary>Whether the role's DeniedActions names the action (by value: some actions have two names).</summary>
        private static bool Denied(XElement role, ActionPadActionEnum action)
        {
            ActionPadActionEnum listed;
            return (BackOfficeData.Attr(role, "DeniedActions") ?? string.Empty).Split(',')
                .Any(s => Enum.TryParse(s.Trim(), true, out listed) && listed == action);
        }

        private static ActionInfoView Info(ActionPadActionEnum action, string referenceIds)
        {
            ActionInfoView info = new ActionInfoView();
            info.Action = action;
            info.Id = action.ToString();
            info.StringRepresentation = action.ToString();
            info.ReferenceIds = string.IsNullOrEmpty(referenceIds) ? new string[0] : referenceIds.Split(';');
            return info;
        }

        private static string UserRoleId(LoginView login)
        {
            return BackOfficeData.Attr(BackOfficeData.User(login == null ? null : login.UserId), "RoleId");
        }

        private static ActionPadView ToView(XElement pad)
        {
            if (pad == null)
            {
                return null;
            }
            ActionPadView view = new ActionPadView();
            view.Id = BackOfficeData.Attr(pad, "Id");
            view.StringRepresentation = BackOfficeData.Attr(pad, "Name");
            ActionPadRoleEnum role;
            view.Role = Enum.TryParse(BackOfficeData.Attr(pad, "Role"), out role) ? role : ActionPadRoleEnum.Client;
            XElement layout = pad.Elements().FirstOrDefault();
            if (layout != null)
            {
                view.XmlMedium = XmlMediumEnum.String;
                view.Value = layout.ToString(SaveOptions.DisableFormatting);
            }
            else
            {
                view.XmlMedium = BackOfficeData.Attr(pad, "File") == null ? XmlMediumEnum.String : XmlMediumEnum.File;
                view.Value = BackOfficeData.Attr(pad, "File") ?? string.Empty;
            }
            return view;
        }
    }
}
