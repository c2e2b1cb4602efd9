// Stand-in for the back-office server, part 4: the tickets (one per medium the coding device issued,
// section Tickets, written by IssuingServiceManager), their actions and reports.
using System;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using CrystalDecisions.CrystalReports.Engine;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    /// <summary>A ticket: the medium (keycard, barcode ticket, swatch) issued for a sale line, with its permission.</summary>
    [Serializable]
    public class TicketView : BaseView
    {
        public string TransactionId { get; set; }
        public string ProductOperationId { get; set; }
        public string ProductId { get; set; }
        public string DataCarrierId { get; set; }
        public string PermissionNumber { get; set; }
        public string Medium { get; set; }
        public bool Duplicate { get; set; }
        public bool IsCancelled { get; set; }
        public DateTime IssuingDate { get; set; }
    }

    public class TicketServiceManager
    {
        internal const string CancelTicketActionId = "CancelTicket";
        private static readonly TicketServiceManager _myInstance = new TicketServiceManager();

        public static TicketServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        internal static TicketView ToView(XElement ticket)
        {
            if (ticket == null)
            {
                return null;
            }
            TicketView view = new TicketView();
            view.Id = IssuingData.Get(ticket, "Id");
            view.TransactionId = IssuingData.Get(ticket, "TransactionId");
            view.ProductOperationId = IssuingData.Get(ticket, "ProductOperationId");
            view.ProductId = IssuingData.Get(ticket, "ProductId");
            view.DataCarrierId = IssuingData.Get(ticket, "DataCarrierNumber");
            view.PermissionNumber = IssuingData.Get(ticket, "PermissionNumber");
            view.Medium = IssuingData.Get(ticket, "Medium");
            view.Duplicate = IssuingData.Bool(ticket, "Duplicate");
            view.IsCancelled = IssuingData.Get(ticket, "Status") != "Valid";
            view.IssuingDate = IssuingData.Date(ticket, "Issued") ?? DateTime.MinValue;
            view.StringRepresentation = IssuingData.Get(ticket, "Text");
            return view;
        }

        public TicketView GetTicket(LoginView login, string id)
        {
            return ToView(IssuingData.Find("Tickets", id));
        }

        /// <summary>A valid ticket can be cancelled (its permission is withdrawn from the carrier).</summary>
        public TransactionActionView[] GetTicketActions(LoginView login, ShiftView shift, TicketView ticket)
        {
            ticket = ticket == null ? null : GetTicket(login, ticket.Id);
            if (ticket == null || ticket.IsCancelled)
            {
                return new TransactionActionView[0];
            }
            return new TransactionActionView[] { new TransactionActionView(CancelTicketActionId, "Cancel the ticket") };
        }

        public ReportDocument GetTicketReport(LoginView login, ShiftView shift, TransactionView transaction, TicketView ticket)
        {
            ReportDocument report = new ReportDocument();
            XElement e = ticket == null ? null : IssuingData.Find("Tickets", ticket.Id);
            if (e == null)
            {
                return report;
            }
            report.SummaryInfo.ReportTitle = "Ticket " + IssuingData.Get(e, "Id");
            report.Lines.Add(IssuingData.Get(e, "Text"));
            report.Lines.Add("Medium: " + IssuingData.Get(e, "Medium") + " " + IssuingData.Get(e, "DataCarrierNumber"));
            report.Lines.Add("Permission: " + IssuingData.Get(e, "PermissionNumber"));
            report.Lines.Add("Issued: " + IssuingData.Get(e, "Issued") + (IssuingData.Bool(e, "Duplicate") ? " (duplicate)" : string.Empty));
            report.Lines.Add("Status: " + IssuingData.Get(e, "Status"));
            report.Lines.Add("Sale line: ProductOperation:" + IssuingData.Get(e, "ProductOperationId"));
            report.Lines.Add("Carrier: DataCarrier:" + IssuingData.Get(e, "DataCarrierNumber"));
            return report;
        }

        /// <summary>A link in a ticket's report names a carrier ("DataCarrier:number"); other links are the sales part's.</summary>
        public ReportDocument GetLinkedReportDocument(LoginView login, ShiftView shift, EventArgs e)
        {
            string link = DataCarrierServiceManager.LinkOf(e);
            if (link != null && link.StartsWith("DataCarrier:", StringComparison.Ordinal))
            {
                return DataCarrierServiceManager.CarrierReport(DataCarrierServiceManager.FindCarrier(link.Substring("DataCarrier:".Length)));
            }
            return ProductOperationServiceManager.MyInstance.GetLinkedReportDocument(login, shift, e);
        }
    }
}
