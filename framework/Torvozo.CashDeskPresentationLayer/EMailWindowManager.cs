/*
 * Binds an EMailMessage to an editable form and sends it when the window closes with OK. The view
 * reads the message's fields and flags once, when it is created, and writes each edit back: the
 * subject and body on every change, and addresses only when their box is validated. FinishProcess
 * is the close hook: it calls Send, and when Send throws it reports the reason and cancels the
 * close so the user can correct the mail and try again.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The e-mail window: the user completes the mail (EMail) and OK sends it through its SMTP client; a
    /// mail that can't be sent keeps the window open with the reason.
    /// </summary>
    public class EMailWindowManager : SecondaryWindowManager
    {
        /// <summary>
        /// There is one message for the whole lifetime of the manager; callers fill it through
        /// EMail before the view is created, because the view copies its values only once.
        /// </summary>
        private readonly EMailMessage _eMail = new EMailMessage();

        public EMailWindowManager()
        {
            TitleText = "E-mail";
            Size = new System.Drawing.Size(640, 520);
        }

        public EMailMessage EMail
        {
            get { return _eMail; }
        }

        public override bool FinishProcess()
        {
            // Cancel, or any other result, closes the window without sending.
            if (DialogResult != DialogResult.OK)
            {
                return true;
            }
            // The previous cursor is kept so it can be restored whether Send succeeds or throws.
            Cursor cursor = Cursor;
            Cursor = Cursors.WaitCursor;
            try
            {
                _eMail.Send();
                return true;
            }
            catch (Exception exception)
            {
                Cursor = cursor;
                // When the exception wraps another, both messages are shown, one per line, so the
                // cause carried by the inner exception is not lost.
                string reason = exception.InnerException != null ? exception.Message + Environment.NewLine + exception.InnerException.Message : exception.Message;
                OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs(reason, TitleText, StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Error));
                // Clearing DialogResult and also returning false keeps the window open for another
                // attempt.
                DialogResult = DialogResult.None;
                return false;
            }
            finally
            {
                Cursor = cursor;
            }
        }

        public override Control CreateView()
        {
            return new EMailView(this);
        }

        /// <summary>The fields of the mail; each change is checked and written into the mail.</summary>
        private sealed class EMailView : UserControl
        {
            /// <summary>
            /// Shared with the manager, so every write below changes the mail that FinishProcess
            /// sends.
            /// </summary>
            private readonly EMailMessage _eMail;
            private readonly TableLayoutPanel _table = new TableLayoutPanel();
            private readonly ErrorProvider _errors = new ErrorProvider();

            public EMailView(EMailWindowManager manager)
            {
                _eMail = manager.EMail;
                _table.Dock = DockStyle.Fill;
                // Two columns: labels sized to their text, and fields taking all of the remaining
                // width.
                _table.ColumnCount = 2;
                _table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                Controls.Add(_table);

                TextBox from = Field("From", _eMail.AddressFrom, true);
                from.Enabled = _eMail.AddressFromEnabled;
                // Validation runs when the box loses focus; a malformed address leaves the
                // previous sender in place and shows the error beside the box.
                from.Validating += delegate { Check(from, delegate { _eMail.AddressFrom = from.Text; }); };
                TextBox to = Addresses("To", _eMail.AddressesTo, true);
                to.Enabled = _eMail.AddressesToEnabled;
                // Cc and Bcc boxes are always built, but a hidden one is never placed in the form,
                // so its list keeps whatever the caller put into the mail.
                Addresses("Cc", _eMail.AddressesCC, _eMail.AddressesCCVisible);
                Addresses("Bcc", _eMail.AddressesBCC, _eMail.AddressesBCCVisible);
                TextBox subject = Field("Subject", _eMail.Subject, true);
                // The subject is copied on every change with no check, since any text is accepted.
                subject.TextChanged += delegate { _eMail.Subject = subject.Text; };
                if (_eMail.AttachmentsVisible)
                {
                    ListBox attachments = new ListBox();
                    attachments.Height = 60;
                    // Filled from the mail's current list, so attachments the caller added before
                    // the window opened are shown.
                    attachments.Items.AddRange(_eMail.Attachments.ToArray());
                    Row("Attachments", attachments);
                    FlowLayoutPanel buttons = new FlowLayoutPanel();
                    buttons.AutoSize = true;
                    Button add = new Button();
                    add.Text = "Add...";
                    add.AutoSize = true;
                    add.Click += delegate
                    {
                        using (OpenFileDialog dialog = new OpenFileDialog())
                        {
                            if (dialog.ShowDialog(this) == DialogResult.OK)
                            {
                                // AddAttachment may drop a duplicate, so the list box is rebuilt
                                // from the mail rather than having the chosen file appended.
                                _eMail.AddAttachment(dialog.FileName);
                                attachments.Items.Clear();
                                attachments.Items.AddRange(_eMail.Attachments.ToArray());
                            }
                        }
                    };
                    Button remove = new Button();
                    remove.Text = "Remove";
                    remove.AutoSize = true;
                    remove.Click += delegate
                    {
                        if (attachments.SelectedItem != null)
                        {
                            // The selected item is the path string itself, so the matching entry
                            // is removed from the mail and then from the list box.
                            _eMail.Attachments.Remove((string)attachments.SelectedItem);
                            attachments.Items.Remove(attachments.SelectedItem);
                        }
                    };
                    buttons.Controls.Add(add);
                    buttons.Controls.Add(remove);
                    // The empty label keeps the buttons in the field column, under the list.
                    Row(string.Empty, buttons);
                }
                TextBox body = new TextBox();
                body.Multiline = true;
                body.ScrollBars = ScrollBars.Vertical;
                body.Text = _eMail.Body ?? string.Empty;
                body.TextChanged += delegate { _eMail.Body = body.Text; };
                Row("Text", body);
                // Row gave every row an AutoSize style; changing the last one, the body's row, to
                // 100 percent lets the text area take all the leftover height.
                _table.RowStyles[_table.RowStyles.Count - 1] = new RowStyle(SizeType.Percent, 100f);
            }

            private void Row(string label, Control control)
            {
                // The post-increment returns the index of the new row: the first call gives 0
                // while RowCount grows to 1.
                int row = _table.RowCount++;
                _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                control.Dock = DockStyle.Fill;
                Label text = new Label();
                text.Text = label;
                text.AutoSize = true;
                _table.Controls.Add(text, 0, row);
                _table.Controls.Add(control, 1, row);
            }

            private TextBox Field(string label, string value, bool visible)
            {
                TextBox box = new TextBox();
                box.Text = value ?? string.Empty;
                // A field that is not visible is still created and returned, but it is never added
                // to the table, so the user can't see or edit it.
                if (visible)
                {
                    Row(label, box);
                }
                return box;
            }

            private TextBox Addresses(string label, List<string> addresses, bool visible)
            {
                // The list is shown joined by '; ', which Split reads back as the same addresses.
                TextBox box = Field(label, string.Join("; ", addresses.ToArray()), visible);
                box.Validating += delegate
                {
                    Check(box, delegate
                    {
                        // Split runs fully before the list is touched, so a malformed address
                        // throws before Clear and the mail keeps its previous recipients.
                        List<string> list = EMailMessage.Split(box.Text);
                        addresses.Clear();
                        addresses.AddRange(list);
                    });
                };
                return box;
            }

            /// <summary>
            /// Runs the write and clears the error, or shows the FormatException message beside the
            /// box. Validation is never cancelled, so focus may leave a box that is in error, and
            /// other exceptions are not caught here.
            /// </summary>
            private void Check(TextBox box, MethodInvoker write)
            {
                try
                {
                    write();
                    _errors.SetError(box, string.Empty);
                }
                catch (FormatException exception)
                {
                    _errors.SetError(box, exception.Message);
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The ErrorProvider is not in the Controls collection, so it has to be
                    // disposed here explicitly.
                    _errors.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
