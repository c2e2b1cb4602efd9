using System;
using System.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// A window manager's request for a file-open dialog: the filter and the proposed file in, the file
    /// chosen and the answer out. Show runs the dialog.
    /// </summary>
    public class OpenFileDialogEventArgs : EventArgs
    {
        public OpenFileDialogEventArgs()
        {
            DialogResult = DialogResult.None;
        }

        public string FileName { get; set; }

        /// <summary>The dialog's filter ("text|pattern|text|pattern...").</summary>
        public string Filter { get; set; }

        public DialogResult DialogResult { get; set; }

        /// <summary>Shows the dialog over owner and records the answer and the file chosen.</summary>
        public DialogResult Show(IWin32Window owner)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = Filter ?? string.Empty;
                dialog.CheckFileExists = true;
                if (!string.IsNullOrEmpty(FileName))
                {
                    dialog.FileName = System.IO.Path.GetFileName(FileName);
                    string folder = System.IO.Path.GetDirectoryName(FileName);
                    if (!string.IsNullOrEmpty(folder))
                    {
                        dialog.InitialDirectory = folder;
                    }
                }
                DialogResult = dialog.ShowDialog(owner);
                if (DialogResult == DialogResult.OK)
                {
                    FileName = dialog.FileName;
                }
            }
            return DialogResult;
        }
    }
}
