/*
 * Shows the trace file's content in a read-only, unwrapped monospace text box, with buttons to
 * refresh, clear and mail it. GetTraceText reads the file named by FilePath, strips tags and
 * decodes entities when the extension is .html or .htm, and normalizes line ends. The base
 * FilePath is empty, so the text stays empty until a subclass names a file. Clearing raises a
 * change of FilePath.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The trace window: the trace read from its file (FilePath, an HTML page or plain text), cleared or
    /// sent by mail by the program's subclass.
    /// </summary>
    public class TraceWindowManager : SecondaryWindowManager
    {
        /// <summary>
        /// Matches either a whole title element with its text or any single tag, so removing both
        /// also keeps the page title out of the text. Example:
        /// "&lt;title&gt;T&lt;/title&gt;&lt;b&gt;x &amp;amp; y&lt;/b&gt;" becomes "x &amp; y" after
        /// decoding.
        /// </summary>
        private static readonly Regex _cTag = new Regex("<title>[^<]*</title>|<[^>]*>");

        public TraceWindowManager()
        {
            TitleText = "Trace";
            Size = new System.Drawing.Size(760, 540);
        }

        /// <summary>The file that holds the trace.</summary>
        public virtual string FilePath
        {
            get { return string.Empty; }
        }

        public virtual void ClearTraceData()
        {
            // The base only raises a FilePath change; a subclass does the clearing.
            OnPropertyChanged(new PropertyChangedEventArgs("FilePath"));
        }

        public virtual void SendTraceByMail()
        {
        }

        /// <summary>The trace as text: the file's content, without the markup of an HTML page.</summary>
        private string GetTraceText()
        {
            string path = FilePath;
            // An empty path or a file that does not exist gives empty text rather than an error.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return string.Empty;
            }
            string text;
            // FileShare.ReadWrite lets the file be opened while another writer still holds it open
            // for appending.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                text = reader.ReadToEnd();
            }
            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".html", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".htm", StringComparison.OrdinalIgnoreCase))
            {
                text = WebUtility.HtmlDecode(_cTag.Replace(text, string.Empty));
            }
            // First turns CRLF into LF, then every LF into the platform newline, so "a\r\nb" and
            // "a\nb" both end with one line break; a multiline TextBox on Windows needs CRLF to
            // break lines.
            return text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        }

        public override Control CreateView()
        {
            PropertyRowsView view = new PropertyRowsView(this);
            TextBox text = new TextBox();
            text.Multiline = true;
            text.ReadOnly = true;
            text.ScrollBars = ScrollBars.Both;
            text.WordWrap = false;
            text.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9f);
            // The text is re-read from the file by this delegate rather than kept in a field.
            view.AddControl(null, text, delegate { text.Text = GetTraceText(); }, true);
            view.AddButton("Refresh", delegate { });
            view.AddButton("Clear the trace", ClearTraceData);
            view.AddButton("Send the trace by mail", SendTraceByMail);
            return view;
        }
    }
}
