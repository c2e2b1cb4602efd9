// Stand-in for the back-office server: currencies (formatting, conversion with the data file's rates),
// logging out, the trace file and its configuration, the servers' on-line status and counters, and the
// general data ("GD") that the cash desk takes over at start-up.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    #region currencies

    [Serializable]
    public class CurrencyView : BaseView
    {
        public string IsoCode { get; set; }
        public string Symbol { get; set; }
        public int DecimalDigits { get; set; }

        /// <summary>The value of one unit in the main currency.</summary>
        public decimal Rate { get; set; }

        public bool IsMain { get; set; }
    }

    public class CurrencyServiceManager
    {
        private static readonly CurrencyServiceManager _instance = new CurrencyServiceManager();

        public static CurrencyServiceManager MyInstance
        {
            get { return _instance; }
        }

        public CurrencyView GetCurrency(LoginView login, string id)
        {
            return ToView(BackOfficeData.Find("Currencies", id));
        }

        public CurrencyView GetMainCurrency(LoginView login)
        {
            return ToView(DataStore.Items("Currencies").FirstOrDefault(c => BackOfficeData.Flag(c, "Main")));
        }

        /// <summary>"1,234.50 EUR": the amount with the currency's digits (in the current culture) and its symbol.</summary>
        public string Format(decimal amount, CurrencyView currency)
        {
            int digits = currency == null ? 2 : currency.DecimalDigits;
            string text = Math.Round(amount, digits, MidpointRounding.AwayFromZero).ToString("N" + digits, CultureInfo.CurrentCulture);
            return currency == null || string.IsNullOrEmpty(currency.Symbol) ? text : text + " " + currency.Symbol;
        }

        /// <summary>Converts through the main currency with the rates of the data file, rounded to the target's digits.</summary>
        public decimal Convert(decimal amount, CurrencyView from, CurrencyView to)
        {
            if (from == null || to == null || from.Id == to.Id || to.Rate == 0m)
            {
                return amount;
            }
            return Math.Round(amount * from.Rate / to.Rate, to.DecimalDigits, MidpointRounding.AwayFromZero);
        }

        private static CurrencyView ToView(XElement e)
        {
            if (e == null)
            {
                return null;
            }
            CurrencyView view = new CurrencyView();
            view.Id = BackOfficeData.Attr(e, "Id");
            view.StringRepresentation = BackOfficeData.Attr(e, "Name");
            view.IsoCode = BackOfficeData.Attr(e, "IsoCode");
            view.Symbol = BackOfficeData.Attr(e, "Symbol") ?? view.IsoCode;
            view.DecimalDigits = BackOfficeData.Number(e, "DecimalDigits", 2);
            view.Rate = BackOfficeData.Attr(e, "Rate") == null ? 1m : BackOfficeData.Amount(e, "Rate");
            view.IsMain = BackOfficeData.Flag(e, "Main");
            return view;
        }
    }

    #endregion

    #region logout

    public class LogoutServiceManager
    {
        private static readonly LogoutServiceManager _instance = new LogoutServiceManager();

        public static LogoutServiceManager MyInstance
        {
            get { return _instance; }
        }

        /// <summary>Leaving is refused while the current sale is open and holds lines that are not cancelled.</summary>
        public ValidationView ValidateLogout(LoginView login, ShiftView shift, TransactionView transaction)
        {
            XElement stored = transaction == null ? null : BackOfficeData.Find("Transactions", transaction.Id);
            if (stored != null && BackOfficeData.Attr(stored, "Status") == "Open"
                && DataStore.Items("ProductOperations").Any(l => BackOfficeData.Attr(l, "TransactionId") == transaction.Id && !BackOfficeData.Flag(l, "Cancelled")))
            {
                return new ValidationView(false, "The current sale must be finished or cleared first.");
            }
            return new ValidationView(true);
        }
    }

    #endregion

    #region trace

    public enum TraceLevelEnum
    {
        Off,
        Error,
        Warning,
        Information,
        Verbose
    }

    [Serializable]
    public class TraceConfigurationView : ConfigurationView
    {
        public TraceLevelEnum TraceLevel { get; set; }
    }

    public class TraceServiceManager
    {
        private const string _cSection = "TraceConfigurations";
        private static readonly TraceServiceManager _instance = new TraceServiceManager();

        public static TraceServiceManager MyInstance
        {
            get { return _instance; }
        }

        /// <summary>The trace file that the program's TraceHelper writes: CASHDESK_TRACE_FILE, else CashDesk/Trace.log in the temporary folder.</summary>
        public static string TraceFilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("CASHDESK_TRACE_FILE");
                return string.IsNullOrEmpty(path) ? Path.Combine(Path.Combine(Path.GetTempPath(), "CashDesk"), "Trace.log") : path;
            }
        }

        public TraceConfigurationView GetTraceConfiguration()
        {
            return ConfigurationStore.Get<TraceConfigurationView>(_cSection, null);
        }

        public ValidationView SetTraceConfiguration(TraceConfigurationView configuration)
        {
            return ConfigurationStore.Set(_cSection, configuration);
        }

        public ValidationView IsTraceConfigurationModificationAllowed(LoginView login)
        {
            return BackOfficeData.Right(login, "ManageTraceConfiguration");
        }

        /// <summary>Writes the trace file as an HTML page into the temporary folder and answers its path.</summary>
        public string GetTraceFilePathInHtml(LoginView login)
        {
            StringBuilder html = new StringBuilder("<html><head><meta charset=\"utf-8\"><title>Trace</title></head><body><pre>");
            html.Append(WebUtility.HtmlEncode(ReadTrace()));
            html.Append("</pre></body></html>");
            string path = Path.Combine(Path.GetTempPath(), "CashDeskTrace.html");
            File.WriteAllText(path, html.ToString(), Encoding.UTF8);
            return path;
        }

        /// <summary>The body of a feedback mail: which desk, user and program version sends the trace.</summary>
        public string GetEMailBody(LoginView login)
        {
            XElement desk = BackOfficeData.CashDesk;
            XElement user = BackOfficeData.User(login == null ? null : login.UserId);
            return "Trace of the cash desk " + (BackOfficeData.Attr(desk, "Name") ?? string.Empty) + Environment.NewLine
                + "User: " + (BackOfficeData.Attr(user, "Name") ?? string.Empty) + Environment.NewLine
                + "Version: " + ApplicationServiceManager.MyInstance.GetApplicationVersion() + Environment.NewLine
                + "Sent: " + DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + Environment.NewLine;
        }

        public void ClearTraceData(LoginView login)
        {
            if (File.Exists(TraceFilePath))
            {
                File.WriteAllText(TraceFilePath, string.Empty);
            }
        }

        /// <summary>The trace file's bytes, or null when there is no trace.</summary>
        public byte[] GetTraceFileInBytes(LoginView login)
        {
            return File.Exists(TraceFilePath) ? File.ReadAllBytes(TraceFilePath) : null;
        }

        private static string ReadTrace()
        {
            if (!File.Exists(TraceFilePath))
            {
                return string.Empty;
            }
            using (FileStream stream = new FileStream(TraceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }

    #endregion

    #region on-line servers

    [Serializable]
    public class OnLineServiceShortView : BaseView
    {
        public System.Drawing.Image AvailabilityImage { get; set; }
        public string AvailabilityString { get; set; }
    }

    /// <summary>A message that a server sends to the cash desk.</summary>
    [Serializable]
    public class ServerNotificationView : BaseView
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// The servers of the data file (section Servers): a server with a Host is on-line while Host:Port accepts a
    /// connection; one without a Host is this stand-in itself. Counters: the sales of the current shift and the
    /// sales not yet transferred.
    /// </summary>
    public class OnLineServiceManager
    {
        private static readonly OnLineServiceManager _instance = new OnLineServiceManager();

        public static OnLineServiceManager MyInstance
        {
            get { return _instance; }
        }

        public OnLineServiceShortView[] GetServers(LoginView login)
        {
            return DataStore.Items("Servers").Select(s =>
            {
                bool onLine = BackOfficeData.Attr(s, "Status") != "OffLine";
                OnLineServiceShortView view = new OnLineServiceShortView();
                view.Id = BackOfficeData.Attr(s, "Id");
                view.StringRepresentation = BackOfficeData.Attr(s, "Name");
                view.AvailabilityString = onLine ? "on-line" : "off-line";
                view.AvailabilityImage = Placeholders.BlankBitmap(16, 16);
                return view;
            }).ToArray();
        }

        public OnLineServiceShortView[] GetCounters(LoginView login)
        {
            XElement shift = ShiftServiceManager.CurrentShiftElement();
            string shiftId = BackOfficeData.Attr(shift, "Id");
            XElement[] closed = DataStore.Items("Transactions").Where(t => BackOfficeData.Attr(t, "Status") == "Closed").ToArray();
            return new[]
            {
                Counter("ShiftSales", "Sales of the shift", closed.Count(t => shiftId != null && BackOfficeData.Attr(t, "ShiftId") == shiftId)),
                Counter("PendingSales", "Sales not transferred", closed.Count(t => !BackOfficeData.Flag(t, "Transferred")))
            };
        }

        /// <summary>Tries every off-line server again; once all answer, the pending sales count as transferred.</summary>
        public ValidationView ReconnectServerOffLine(LoginView login)
        {
            string stillOffLine = null;
            foreach (XElement server in DataStore.Items("Servers"))
            {
                bool onLine = Answers(BackOfficeData.Attr(server, "Host"), BackOfficeData.Number(server, "Port", 0));
                server.SetAttributeValue("Status", onLine ? "OnLine" : "OffLine");
                if (!onLine)
                {
                    stillOffLine = BackOfficeData.Attr(server, "Name");
                }
            }
            if (stillOffLine == null)
            {
                foreach (XElement transaction in DataStore.Items("Transactions").Where(t => BackOfficeData.Attr(t, "Status") == "Closed"))
                {
                    transaction.SetAttributeValue("Transferred", "true");
                }
            }
            DataStore.Save();
            return stillOffLine == null
                ? new ValidationView(true, "All servers are on-line.")
                : new ValidationView(false, "The server " + stillOffLine + " does not answer.");
        }

        private static OnLineServiceShortView Counter(string id, string text, int count)
        {
            OnLineServiceShortView view = new OnLineServiceShortView();
            view.Id = id;
            view.StringRepresentation = text;
            view.AvailabilityString = count.ToString(CultureInfo.CurrentCulture);
            view.AvailabilityImage = Placeholders.BlankBitmap(16, 16);
            return view;
        }

        private static bool Answers(string host, int port)
        {
            if (string.IsNullOrEmpty(host))
            {
                return true;
            }
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult connecting = client.BeginConnect(host, port, null, null);
                    return connecting.AsyncWaitHandle.WaitOne(3000) && client.Connected;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    #endregion
}

namespace GCashDeskService
{
    using System.Linq;
    using System.Xml.Linq;
    using CashDeskStandIns;
    using Torvozo.CashDeskServices;
    using ValidationView = Torvozo.Services.ValidationView;

    /// <summary>
    /// The general data ("GD") of the back office: the data file's section GeneralData holds versions of it
    /// (items with Version); this cash desk has taken over the version its Station section names.
    /// </summary>
    public class GGCashDeskService
    {
        private static readonly GGCashDeskService _instance = new GGCashDeskService();

        public static GGCashDeskService MyInstance
        {
            get { return _instance; }
        }

        /// <summary>Whether the back office holds general data newer than this cash desk has taken over.</summary>
        public bool CheckReceiveGD(LoginView login)
        {
            return Newest() > BackOfficeData.Number(DataStore.Section("Station"), "GeneralDataVersion", 0);
        }

        /// <summary>Takes over the newest general data.</summary>
        public ValidationView ReceiveGD(LoginView login)
        {
            int newest = Newest();
            if (newest == 0)
            {
                return new ValidationView(false, "The back office offers no general data.");
            }
            DataStore.Section("Station").SetAttributeValue("GeneralDataVersion", newest);
            DataStore.Save();
            return new ValidationView(true, "The general data of version " + newest + " are taken over.");
        }

        private static int Newest()
        {
            return DataStore.Items("GeneralData").Select(g => BackOfficeData.Number(g, "Version", 0)).DefaultIfEmpty(0).Max();
        }
    }
}

namespace Torvozo.CashDeskServices.Gen.CashDeskService
{
    /// <summary>The generated client of the cash desk service: the same as GCashDeskService.GGCashDeskService.</summary>
    public class GGCashDeskService : global::GCashDeskService.GGCashDeskService
    {
    }
}
