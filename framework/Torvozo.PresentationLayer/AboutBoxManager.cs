/*
 * Shows HTML content in an About window as a strip of images above a read-only plain-text box,
 * without rendering the HTML. The manager holds the HTML and derives two things from it with
 * regular expressions: the list of img src paths and a readable text. CreateView builds a private
 * view that reads both once when it is built. The view reads them again each time HtmlContent is
 * set, by listening to the manager's PropertyChanged for that name. The view owns the bitmaps it
 * loads and disposes them on each refresh and on its own disposal.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.PresentationLayer
{
    /// <summary>
    /// Base of an "About" box: the HTML content it shows under its title.
    /// </summary>
    public class AboutBoxManager : SecondaryWindowManager
    {
        /// <summary>
        /// Never null, because the setter turns null into an empty string, so the regex methods can
        /// always run on it.
        /// </summary>
        private string _htmlContent = string.Empty;

        public AboutBoxManager()
        {
            Size = PresentationLayerHelper.cSecondaryWindowBigSize;
            ValidationLayout = SecondaryWindowForm.ValidationLayoutEnum.Minimal;
        }

        public string HtmlContent
        {
            get { return _htmlContent; }
            set
            {
                _htmlContent = value ?? string.Empty;
                // The view re-reads images and text only for this exact name, so changing the
                // string here would leave an open view stale.
                OnPropertyChanged(new PropertyChangedEventArgs("HtmlContent"));
            }
        }

        /// <summary>
        /// The images the HTML refers to (img src), in document order.
        /// </summary>
        public string[] GetImagePaths()
        {
            List<string> paths = new List<string>();
            // Captures the quoted value of a src attribute that follows whitespace inside an img
            // tag, with either quote kind and in any case. For example, <IMG alt='x' src =
            // "logo.png"> yields logo.png. An unquoted src is not matched, and src="" yields an
            // empty string.
            foreach (Match match in Regex.Matches(_htmlContent, "<img[^>]*\\ssrc\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase))
            {
                paths.Add(match.Groups[1].Value);
            }
            return paths.ToArray();
        }

        /// <summary>
        /// The HTML as readable text: no tags, line breaks for rows, paragraphs and breaks,
        /// entities decoded.
        /// </summary>
        public string GetPlainText()
        {
            // Removes script, style and head elements together with their contents. Singleline
            // lets .*? cross line breaks, and the lazy match with the back-reference stops at the
            // first closing tag of the same name.
            string text = Regex.Replace(_htmlContent, "<(script|style|head)[^>]*>.*?</\\1>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Turns br and the closing tags of p, tr, div, h1 to h6 and li into line breaks before
            // the remaining tags are stripped, so block ends survive as line breaks.
            text = Regex.Replace(text, "<\\s*(br|/p|/tr|/div|/h[1-6]|/li)[^>]*>", "\n", RegexOptions.IgnoreCase);
            // Every other tag is dropped without replacement, so inline tags such as b or a join
            // their text to the neighbouring words.
            text = Regex.Replace(text, "<[^>]*>", string.Empty);
            // Decoding comes after stripping, so an encoded &lt; in the text is not mistaken for
            // the start of a tag.
            text = WebUtility.HtmlDecode(text);
            List<string> lines = new List<string>();
            // Carriage returns are dropped so that CR LF line breaks split the same way as a bare
            // \n.
            foreach (string line in text.Replace("\r", string.Empty).Split('\n'))
            {
                // Runs of spaces and tabs collapse to one space, and lines left empty are skipped,
                // so blank lines never appear. For example, "  a \t b " becomes "a b".
                string trimmed = Regex.Replace(line, "[ \t]+", " ").Trim();
                if (trimmed.Length > 0)
                {
                    lines.Add(trimmed);
                }
            }
            // HTML with no text gives an empty string.
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        public override Control CreateView()
        {
            return new AboutBoxView(this);
        }

        /// <summary>
        /// Places the images on top and lets the text fill the rest.
        /// </summary>
        private class AboutBoxView : UserControl
        {
            private readonly AboutBoxManager _manager;
            private readonly FlowLayoutPanel _images = new FlowLayoutPanel();
            private readonly TextBox _text = new TextBox();

            public AboutBoxView(AboutBoxManager manager)
            {
                _manager = manager;
                _images.Dock = DockStyle.Top;
                _images.AutoSize = true;
                _text.Dock = DockStyle.Fill;
                _text.Multiline = true;
                _text.ReadOnly = true;
                _text.ScrollBars = ScrollBars.Vertical;
                // The Fill control is added before the Top one because WinForms docks in reverse
                // z-order. The image strip, added last, takes its space at the top first, and the
                // text box fills what is left.
                Controls.Add(_text);
                Controls.Add(_images);
                // The first content is shown before the handler is attached, so the initial fill
                // does not run through ManagerPropertyChanged.
                ShowContent();
                _manager.PropertyChanged += ManagerPropertyChanged;
            }

            private void ManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // Ignores other property names and any notice that arrives after disposal, when
                // the child controls are gone.
                if (e.PropertyName == "HtmlContent" && !IsDisposed)
                {
                    ShowContent();
                }
            }

            private void ShowContent()
            {
                // Bitmaps from the previous content are disposed before their boxes are removed,
                // since LoadImage created them for this view alone.
                foreach (Control control in _images.Controls)
                {
                    PictureBox box = control as PictureBox;
                    if (box != null && box.Image != null)
                    {
                        box.Image.Dispose();
                    }
                }
                _images.Controls.Clear();
                foreach (string path in _manager.GetImagePaths())
                {
                    // Paths that do not load are skipped without a message, so the strip holds
                    // only the readable images, in document order.
                    Image image = LoadImage(path);
                    if (image != null)
                    {
                        PictureBox box = new PictureBox();
                        box.SizeMode = PictureBoxSizeMode.AutoSize;
                        box.Image = image;
                        _images.Controls.Add(box);
                    }
                }
                _text.Text = _manager.GetPlainText();
            }

            private static Image LoadImage(string path)
            {
                try
                {
                    // File.Exists resolves a relative path against the process's current
                    // directory. A missing or empty file gives null without any exception.
                    if (File.Exists(path) && new FileInfo(path).Length > 0)
                    {
                        // Image.FromStream needs its stream kept open for the life of the image.
                        // Copying into a new Bitmap is what lets both usings close, leaving no
                        // file handle or stream behind the returned image.
                        using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(path)))
                        using (Image image = Image.FromStream(stream))
                        {
                            return new Bitmap(image);
                        }
                    }
                }
                catch (ArgumentException)
                {
                }
                catch (IOException)
                {
                }
                // Reached for missing, empty, unreadable or undecodable files. Image.FromStream
                // throws ArgumentException on data that is not an image.
                return null;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Removes the manager's only link to this view, so a disposed view is no
                    // longer refreshed.
                    _manager.PropertyChanged -= ManagerPropertyChanged;
                    foreach (Control control in _images.Controls)
                    {
                        PictureBox box = control as PictureBox;
                        if (box != null && box.Image != null)
                        {
                            box.Image.Dispose();
                        }
                    }
                }
                base.Dispose(disposing);
            }
        }
    }
}
