/*
 * Writes one tab-separated line per trace event to a file, under a process-wide lock. Every Write
 * asks the trace service for the current level, so a configuration change takes effect on the next
 * line. Exceptions are written from level Error up; entries and exits only at Verbose. The path is
 * worked out once on first use and cached. Disk and access failures while writing are swallowed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Torvozo.CashDeskServices;

namespace Torvozo.Helpers
{
    /// <summary>
    /// The application trace: method entries and exits and exceptions, one line each, appended to a
    /// text file. The file is CASHDESK_TRACE_FILE when set, otherwise CashDesk/Trace.log in the temporary
    /// folder. The stored trace level decides what is written: Off nothing, Error (up to Information)
    /// the exceptions, Verbose also the method calls (UseMethodCallTracking).
    /// </summary>
    public static class TraceHelper
    {
        /// <summary>
        /// Serializes appends from several threads of this process.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Null until first read. The setter can replace it, and setting null makes the next read
        /// compute the default again.
        /// </summary>
        private static string _traceFilePath;

        public static bool UseMethodCallTracking
        {
            // Callers can check this before building trace details for entries and exits.
            get { return Level >= TraceLevelEnum.Verbose; }
        }

        /// <summary>The level of the trace configuration (Error while it can't be read).</summary>
        private static TraceLevelEnum Level
        {
            get
            {
                try
                {
                    // Read from the service on every call, never cached.
                    return TraceServiceManager.MyInstance.GetTraceConfiguration().TraceLevel;
                }
                catch (Exception)
                {
                    // Any failure, including a null configuration, gives Error, so exceptions are
                    // still traced.
                    return TraceLevelEnum.Error;
                }
            }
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
            // Details, when given, go in brackets after the method name, e.g. "Ns.Type.Run
            // (id=5)".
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
                // A null exception writes nothing.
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
            // Full type name and method name, or only the method name when there is no declaring
            // type.
            return (method.DeclaringType != null ? method.DeclaringType.FullName + "." : string.Empty) + method.Name;
        }

        private static void Write(string kind, string text)
        {
            // Errors need at least Error and everything else needs Verbose; this relies on the
            // level members being ordered from Off up to Verbose.
            if (Level < (kind == "Error" ? TraceLevelEnum.Error : TraceLevelEnum.Verbose))
            {
                return;
            }
            // Local time with milliseconds, thread id, kind and text, separated by tabs and ended
            // by a newline.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}{4}",
                DateTime.Now, Thread.CurrentThread.ManagedThreadId, kind, text, Environment.NewLine);
            lock (_lock)
            {
                // Only the two exception types below are swallowed; any other exception from the
                // path or the write reaches the caller.
                try
                {
                    string directory = Path.GetDirectoryName(TraceFilePath);
                    // The directory is created on demand, so the first write into a fresh
                    // temporary folder succeeds.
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
