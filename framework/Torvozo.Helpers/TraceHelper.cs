using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Torvozo.Helpers
{
    /// <summary>
    /// The application trace: method entries and exits (when UseMethodCallTracking is on) and
    /// exceptions, one line each, appended to a text file. The file is CASHDESK_TRACE_FILE when set,
    /// otherwise CashDesk/Trace.log in the temporary folder; CASHDESK_TRACE_CALLS=1 turns the method
    /// call tracking on.
    /// </summary>
    public static class TraceHelper
    {
        private static readonly object _lock = new object();
        private static bool _useMethodCallTracking = Environment.GetEnvironmentVariable("CASHDESK_TRACE_CALLS") == "1";
        private static string _traceFilePath;

        public static bool UseMethodCallTracking
        {
            get { return _useMethodCallTracking; }
            set { _useMethodCallTracking = value; }
        }

        public static string TraceFilePath
        {
            get
            {
                if (_traceFilePath == null)
                {
                    string path = Environment.GetEnvironmentVariable("CASHDESK_TRACE_FILE");
                    if (string.IsNullOrEmpty(path))
                    {
                        path = Path.Combine(Path.Combine(Path.GetTempPath(), "CashDesk"), "Trace.log");
                    }
                    _traceFilePath = path;
                }
                return _traceFilePath;
            }
            set { _traceFilePath = value; }
        }

        public static void TraceMethodEntered(MethodBase method)
        {
            TraceMethodEntered(method, null);
        }

        public static void TraceMethodEntered(MethodBase method, string details)
        {
            Write("Enter", MethodName(method) + (string.IsNullOrEmpty(details) ? string.Empty : " (" + details + ")"));
        }

        public static void TraceMethodLeft(MethodBase method)
        {
            TraceMethodLeft(method, null);
        }

        public static void TraceMethodLeft(MethodBase method, string details)
        {
            Write("Leave", MethodName(method) + (string.IsNullOrEmpty(details) ? string.Empty : " (" + details + ")"));
        }

        public static void WriteException(Exception exception)
        {
            if (exception == null)
            {
                return;
            }
            Write("Error", exception.ToString());
        }


        private static string MethodName(MethodBase method)
        {
            if (method == null)
            {
                return "?";
            }
            return (method.DeclaringType != null ? method.DeclaringType.FullName + "." : string.Empty) + method.Name;
        }

        private static void Write(string kind, string text)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}{4}",
                DateTime.Now, Thread.CurrentThread.ManagedThreadId, kind, text, Environment.NewLine);
            lock (_lock)
            {
                try
                {
                    string directory = Path.GetDirectoryName(TraceFilePath);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    File.AppendAllText(TraceFilePath, line, Encoding.UTF8);
                }
                catch (IOException)
                {
                    // Tracing never stops the application.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
