// Stand-in for the back-office server: the reports of the reports window (section Reports: <Report Id Key Name
// Kind Types Right> with <AttributeType/> children, see CustomerData.cs; Types lists the report types of the
// windows that offer the report, Key replaces the Id seen by the cash desk). A report document is the Crystal
// stand-in's text, filled from the data file: the shift (Shifts), its sales (Transactions, ProductOperations,
// PaymentOperations), orders and customers. Documents handed out for a window are kept until it stops using them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using CrystalDecisions.CrystalReports.Engine;
using Torvozo.Services;

namespace Torvozo.Services
{
    public enum ReportTypeEnum
    {
        Default,
        All,
        Opening,
        Shift,
        Order,
        Drawer,
        Transaction,
        PaymentConfirmation,
        ReportToForward,
        ShiftReport,
        ListOfSoldProducts,
        CombinedShiftReportAndListOfSoldProducts,
        SpecificB2BCustomer,
        SpecificInvoicingAndDistribution
    }
}

namespace Torvozo.CashDeskServices
{
    [Serializable]
    public class ReportView : BaseView
    {
    }

    public class ReportServiceManager
    {
        private static readonly ReportServiceManager _myInstance = new ReportServiceManager();
        private readonly List<ReportDocument> _reportsInUse = new List<ReportDocument>();

        public static ReportServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        private static string ViewId(XElement report)
        {
            return CustomerData.Attr(report, "Key") ?? CustomerData.Attr(report, "Id");
        }

        private static XElement Report(ReportView report)
        {
            return report == null ? null : DataStore.Items("Reports").FirstOrDefault(r => ViewId(r) == report.Id);
        }

        /// <summary>The reports offered for the report type whose right (if any) the user holds.</summary>
        public ReportView[] GetReports(LoginView login, ShiftView shift, ReportTypeEnum reportType)
        {
            return DataStore.Items("Reports")
                .Where(r => CustomerData.Ids(r, "Types").Contains(reportType.ToString()))
                .Where(r => CustomerData.Attr(r, "Right") == null || BackOfficeData.HasRight(login, CustomerData.Attr(r, "Right")))
                .Select(r => new ReportView { Id = ViewId(r), StringRepresentation = CustomerData.Attr(r, "Name") }).ToArray();
        }

        /// <summary>The report's filters (null when it has none); lists take their items from the data, periods span the shift.</summary>
        public AttributeTypeView[] GetReportAttributeTypes(LoginView login, ShiftView shift, ReportView report)
        {
            XElement element = Report(report);
            if (element == null || !element.Elements("AttributeType").Any())
            {
                return null;
            }
            return element.Elements("AttributeType").Select(type =>
            {
                AttributeTypeView view = CustomerData.AttributeType(type, CustomerData.Attr(type, "Kind") == "List" ? Items(CustomerData.Attr(type, "Source"), shift) : null);
                TimePeriodAttributeTypeView period = view as TimePeriodAttributeTypeView;
                if (period != null)
                {
                    DateTime from = Start(shift);
                    DateTime to = DateTime.Today.AddDays(1).AddSeconds(-1);
                    period.LowerBound = new TimePeriodView(from, to);
                    period.GreaterBound = new TimePeriodView(from, to);
                }
                return view;
            }).ToArray();
        }

        public ReportDocument GetReportDocument(LoginView login, ShiftView shift, ReportView report, AttributeView[] attributes)
        {
            return GetReportDocument(login, shift, report, attributes, null);
        }

        /// <summary>The report's text for the shift (all shifts of this cash desk without one), narrowed by the filters; the addressee heads it.</summary>
        public ReportDocument GetReportDocument(LoginView login, ShiftView shift, ReportView report, AttributeView[] attributes, AttributeView[] addressee)
        {
            XElement element = Report(report);
            if (element == null)
            {
                return null;
            }
            ReportDocument document = new ReportDocument();
            XElement shiftElement = shift == null ? null : CustomerData.Find("Shifts", shift.Id);
            document.SummaryInfo.ReportTitle = CustomerData.Attr(element, "Name") + (shift != null ? " - " + shift.StringRepresentation : string.Empty);
            List<string> lines = document.Lines;
            foreach (AttributeView attribute in addressee ?? new AttributeView[0])
            {
                string id = CustomerData.IdOf(attribute.Value);
                XElement customer = CustomerData.Find("B2CCustomers", id);
                lines.Add("To: " + (customer != null ? B2CCustomerServiceManager.Name(customer) + " " + CustomerData.Attr(customer, "EMail") : id));
            }
            List<XElement> transactions = Transactions(shift).Where(t => Passes(t, attributes)).ToList();
            switch (CustomerData.Attr(element, "Kind"))
            {
                case "Opening":
                case "Shift":
                    lines.AddRange(ShiftLines(shiftElement));
                    if (CustomerData.Attr(element, "Kind") == "Shift")
                    {
                        lines.AddRange(Totals(transactions));
                    }
                    break;
                case "Transactions":
                    lines.AddRange(transactions.Select(t => Pad(CustomerData.Attr(t, "Number"), 12) + Pad(CustomerData.Date(t, "Date").ToString("g", CultureInfo.CurrentCulture), 20)
                        + Pad(UserName(CustomerData.Attr(t, "UserId")), 16) + Money(CustomerData.Amount(t, "Amount"))
                        + (CustomerData.Attr(t, "CancelledByTransactionId") != null ? "  cancelled" : string.Empty)));
                    lines.Add("Transactions: " + transactions.Count + "   Total " + Money(transactions.Sum(t => CustomerData.Amount(t, "Amount"))));
                    break;
                case "SoldProducts":
                    var products = transactions.SelectMany(t => TransactionServiceManager.Lines(CustomerData.Attr(t, "Id")))
                        .Where(l => CustomerData.Attr(l, "Type") == "Sale" && !CustomerData.Flag(l, "Cancelled"))
                        .GroupBy(l => CustomerData.Attr(l, "ProductId"))
                        .Select(g => new { Name = CustomerData.Attr(CustomerData.Find("Products", g.Key), "Name") ?? g.Key, Quantity = g.Sum(l => CustomerData.Amount(l, "Quantity")), Amount = g.Sum(l => CustomerData.Amount(l, "Amount")) })
                        .OrderBy(p => p.Name).ToList();
                    lines.AddRange(products.Select(p => Pad(p.Quantity.ToString("0", CultureInfo.InvariantCulture) + " x", 8) + Pad(p.Name, 32) + Money(p.Amount)));
                    lines.Add("Total " + Money(products.Sum(p => p.Amount)));
                    break;
                case "Payments":
                    lines.AddRange(PaymentLines(transactions));
                    break;
                case "Orders":
                    string status = CustomerData.IdOf(CustomerData.ValueOf(attributes, "Status"));
                    foreach (XElement order in DataStore.Items("Orders").Where(o => string.IsNullOrEmpty(status) || (CustomerData.Attr(o, "Status") ?? "Open") == status))
                    {
                        XElement customer = CustomerData.Find("B2CCustomers", CustomerData.Attr(order, "B2CCustomerId"));
                        lines.Add(Pad(OrderServiceManager.ViewId(order), 10) + Pad(CustomerData.Attr(order, "Name"), 28) + Pad(B2CCustomerServiceManager.Name(customer), 20)
                            + Pad(CustomerData.Attr(order, "Status") ?? "Open", 10) + Money(CustomerData.Amount(order, "Amount")));
                    }
                    break;
                case "B2BCustomerSales":
                    foreach (var group in transactions.Where(t => !string.IsNullOrEmpty(CustomerData.Attr(t, "B2BCustomerId"))).GroupBy(t => CustomerData.Attr(t, "B2BCustomerId")))
                    {
                        lines.Add(CustomerData.Attr(CustomerData.Find("B2BCustomers", group.Key), "Name") ?? group.Key);
                        lines.AddRange(group.Select(t => "  " + Pad(CustomerData.Attr(t, "Number"), 12) + Pad(CustomerData.Attr(t, "VoucherId") ?? string.Empty, 14) + Money(CustomerData.Amount(t, "Amount"))));
                        lines.Add("  Total " + Money(group.Sum(t => CustomerData.Amount(t, "Amount"))));
                    }
                    break;
                case "Invoices":
                    List<XElement> invoiced = transactions.Where(t => TransactionServiceManager.Payments(CustomerData.Attr(t, "Id"))
                        .Any(p => CustomerData.Flag(CustomerData.Find("PaymentTypes", CustomerData.Attr(p, "PaymentTypeId")), "Invoice"))).ToList();
                    lines.AddRange(invoiced.Select(t => Pad(CustomerData.Attr(t, "Number"), 12) + Pad(CustomerData.Date(t, "Date").ToString("d", CultureInfo.CurrentCulture), 12) + Money(CustomerData.Amount(t, "Amount"))));
                    lines.Add("Invoiced: " + invoiced.Count + "   Total " + Money(invoiced.Sum(t => CustomerData.Amount(t, "Amount"))));
                    break;
            }
            if (lines.Count == 0)
            {
                lines.Add("(no data)");
            }
            return document;
        }

        /// <summary>Keeps a document handed out to a window until the window stops using reports.</summary>
        public void UseReport(ReportDocument reportDocument)
        {
            if (reportDocument != null)
            {
                lock (_reportsInUse)
                {
                    if (!_reportsInUse.Contains(reportDocument))
                    {
                        _reportsInUse.Add(reportDocument);
                    }
                }
            }
        }

        /// <summary>Closes and releases every document in use.</summary>
        public void DontUseAnyMoreReports()
        {
            lock (_reportsInUse)
            {
                foreach (ReportDocument report in _reportsInUse)
                {
                    report.Close();
                    report.Dispose();
                }
                _reportsInUse.Clear();
            }
        }

        #region Data of the reports

        private static IEnumerable<XElement> Transactions(ShiftView shift)
        {
            string deskId = BackOfficeData.CashDeskId;
            return DataStore.Items("Transactions").Where(t => CustomerData.Attr(t, "Status") == "Closed"
                && (shift != null ? CustomerData.Attr(t, "ShiftId") == shift.Id : CustomerData.Attr(t, "CashDeskId") == deskId));
        }

        private static DateTime Start(ShiftView shift)
        {
            XElement element = shift == null ? null : CustomerData.Find("Shifts", shift.Id);
            DateTime created = CustomerData.Date(element, "CreationDate");
            return created == DateTime.MinValue ? DateTime.Today.AddDays(-30) : created.Date;
        }

        /// <summary>A sale passes a report's filters: its date within a period, its user, its B2B customer.</summary>
        private static bool Passes(XElement transaction, AttributeView[] attributes)
        {
            foreach (AttributeView attribute in (attributes ?? new AttributeView[0]).Where(a => a != null && a.Value != null))
            {
                TimePeriodView period = attribute.Value as TimePeriodView;
                DateTime date = CustomerData.Date(transaction, "Date");
                if (period != null && (date < period.StartDate.Date || date >= period.EndDate.Date.AddDays(1)))
                {
                    return false;
                }
                string id = CustomerData.IdOf(attribute.Value);
                if ((attribute.AttributeTypeId == "User" && !string.IsNullOrEmpty(id) && CustomerData.Attr(transaction, "UserId") != id)
                    || (attribute.AttributeTypeId == "B2BCustomer" && !string.IsNullOrEmpty(id) && CustomerData.Attr(transaction, "B2BCustomerId") != id))
                {
                    return false;
                }
            }
            return true;
        }

        private static IEnumerable<ListItemView> Items(string source, ShiftView shift)
        {
            switch (source)
            {
                case "Users":
                    return Transactions(shift).Select(t => CustomerData.Attr(t, "UserId")).Where(u => !string.IsNullOrEmpty(u)).Distinct()
                        .Select(u => new ListItemView(u, UserName(u)));
                case "B2BCustomers":
                    return DataStore.Items("B2BCustomers").Select(c => new ListItemView(CustomerData.Attr(c, "Id"), CustomerData.Attr(c, "Name")));
                default:
                    return null;
            }
        }

        private static IEnumerable<string> ShiftLines(XElement shift)
        {
            if (shift == null)
            {
                yield break;
            }
            yield return "Cash desk " + (CustomerData.Attr(CustomerData.Find("CashDesks", CustomerData.Attr(shift, "CashDeskId")), "Name") ?? CustomerData.Attr(shift, "CashDeskId"))
                + "   Shift " + CustomerData.Attr(shift, "Number") + "   " + CustomerData.Attr(shift, "Status");
            yield return "User " + UserName(CustomerData.Attr(shift, "UserId"));
            foreach (string name in new[] { "CreationDate", "OpenDate", "CloseDate", "AccountingDate" })
            {
                if (CustomerData.Attr(shift, name) != null)
                {
                    yield return Pad(name.Replace("Date", " date"), 18) + CustomerData.Date(shift, name).ToString("g", CultureInfo.CurrentCulture);
                }
            }
        }

        private static IEnumerable<string> Totals(List<XElement> transactions)
        {
            yield return "Transactions " + transactions.Count + "   cancelled " + transactions.Count(t => CustomerData.Attr(t, "CancelledByTransactionId") != null);
            yield return "Turnover " + Money(transactions.Sum(t => CustomerData.Amount(t, "Amount")));
            foreach (string line in PaymentLines(transactions))
            {
                yield return line;
            }
        }

        private static IEnumerable<string> PaymentLines(List<XElement> transactions)
        {
            return transactions.SelectMany(t => TransactionServiceManager.Payments(CustomerData.Attr(t, "Id")))
                .GroupBy(p => CustomerData.Attr(p, "PaymentTypeId"))
                .Select(g => Pad(CustomerData.Attr(CustomerData.Find("PaymentTypes", g.Key), "Name") ?? g.Key, 24) + Pad(g.Count() + " x", 8)
                    + Money(g.Sum(p => CustomerData.Amount(p, "AmountInMainCurrency"))));
        }

        private static string UserName(string id)
        {
            return CustomerData.Attr(BackOfficeData.User(id), "Name") ?? id ?? string.Empty;
        }

        private static string Pad(string text, int width)
        {
            return (text ?? string.Empty).PadRight(width) + " ";
        }

        private static string Money(decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture).PadLeft(10);
        }

        #endregion
    }
}
