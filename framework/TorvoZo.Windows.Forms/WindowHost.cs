using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace TorvoZo.Windows.Forms
{
    /// <summary>
    /// Wires a form to the window manager it shows:
    /// SecondaryWindowRequired -> SecondaryWindowForm.ShowModal over the form;
    /// StandardMessageBoxRequired -> StandardMessageBox, answer written to e.Result;
    /// CloseWindowRequired -> the form closes; TitleText/TitleIcon/Cursor -> the form;
    /// DialogResult set to OK -> the form closes.
    /// Every close (OK, Cancel, close request, close box) asks manager.FinishProcess() first and is
    /// refused when it returns false; the close box sets DialogResult to Cancel first. A change of
    /// DialogResult to Cancel alone does not close (the files set it as a default and on failures).
    /// </summary>
    public sealed class WindowHost
    {
        private readonly Form _form;
        private readonly IWindowManager _manager;
        private bool _requested;
        private bool _closing;
        private bool _closeWhenShown;
        private bool _detached;

        private WindowHost(Form form, IWindowManager manager)
        {
            _form = form;
            _manager = manager;
        }

        public Form Form
        {
            get { return _form; }
        }

        public IWindowManager Manager
        {
            get { return _manager; }
        }

        public static WindowHost Attach(Form form, IWindowManager manager)
        {
            if (form == null)
            {
                throw new ArgumentNullException("form");
            }
            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }
            WindowHost host = new WindowHost(form, manager);
            manager.SecondaryWindowRequired += host.Manager_SecondaryWindowRequired;
            manager.StandardMessageBoxRequired += host.Manager_StandardMessageBoxRequired;
            manager.CloseWindowRequired += host.Manager_CloseWindowRequired;
            manager.PropertyChanged += host.Manager_PropertyChanged;
            form.FormClosing += host.Form_FormClosing;
            form.FormClosed += host.Form_FormClosed;
            form.Shown += host.Form_Shown;
            host.ApplyProperty("TitleText");
            host.ApplyProperty("TitleIcon");
            host.ApplyProperty("Cursor");
            return host;
        }

        /// <summary>
        /// Shows window modally over owner. When it has closed, the window that had the keyboard takes it back, as on a
        /// desktop: where no window manager hands the activation back, Mono leaves the keys with no window.
        /// </summary>
        public static DialogResult ShowDialog(Form window, IWin32Window owner)
        {
            Form opener = null;
            foreach (Form form in Application.OpenForms)
            {
                if (form.ContainsFocus)
                {
                    opener = form;
                }
            }
            try
            {
                return window.ShowDialog(owner);
            }
            finally
            {
                if (opener != null && opener.Visible && !opener.ContainsFocus)
                {
                    (opener.ActiveControl ?? opener).Focus();
                }
            }
        }

        /// <summary>
        /// Sets the manager's DialogResult and closes the form (FinishProcess may refuse).
        /// </summary>
        public void Close(DialogResult result)
        {
            _closing = true;
            try
            {
                _manager.DialogResult = result;
            }
            finally
            {
                _closing = false;
            }
            RequestClose();
        }

        private void RequestClose()
        {
            if (_detached || _form.IsDisposed)
            {
                return;
            }
            if (!_form.IsHandleCreated || !_form.Visible)
            {
                _closeWhenShown = true;
                return;
            }
            _requested = true;
            _form.Close();
            if (_requested && _form.Modal && _form.Visible)
            {
                // Mono ignores Close (no FormClosing) while another modal window counts as the active
                // one, as where no window manager hands the activation on: the result ends the window.
                _form.DialogResult = _manager.DialogResult == DialogResult.OK ? DialogResult.OK : DialogResult.Cancel;
            }
        }

        private void RequestCloseLater()
        {
            if (_detached || _form.IsDisposed)
            {
                return;
            }
            if (_form.IsHandleCreated)
            {
                _form.BeginInvoke(new MethodInvoker(RequestClose));
            }
            else
            {
                _closeWhenShown = true;
            }
        }

        private bool OnUiThread(MethodInvoker action)
        {
            if (_form.IsHandleCreated && _form.InvokeRequired)
            {
                _form.Invoke(action);
                return true;
            }
            return false;
        }

        private void Manager_SecondaryWindowRequired(object sender, SecondaryWindowEventArgs e)
        {
            if (OnUiThread(delegate { Manager_SecondaryWindowRequired(sender, e); }))
            {
                return;
            }
            SecondaryWindowForm.ShowModal(_form.Visible ? _form : null, e);
        }

        private void Manager_StandardMessageBoxRequired(object sender, StandardMessageBoxEventArgs e)
        {
            if (OnUiThread(delegate { Manager_StandardMessageBoxRequired(sender, e); }))
            {
                return;
            }
            Cursor cursor = _form.Cursor;
            _form.Cursor = Cursors.Default;
            try
            {
                StandardMessageBox.Show(_form.Visible ? _form : null, e);
            }
            finally
            {
                _form.Cursor = cursor;
            }
        }

        private void Manager_CloseWindowRequired(object sender, EventArgs e)
        {
            RequestCloseLater();
        }

        private void Manager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_detached || _form.IsDisposed)
            {
                return;
            }
            if (_form.IsHandleCreated && _form.InvokeRequired)
            {
                _form.BeginInvoke(new MethodInvoker(delegate { ApplyProperty(e.PropertyName); }));
            }
            else
            {
                ApplyProperty(e.PropertyName);
            }
        }

        private void ApplyProperty(string name)
        {
            switch (name)
            {
                case "TitleText":
                    _form.Text = _manager.TitleText ?? string.Empty;
                    break;
                case "TitleIcon":
                    if (_manager.TitleIcon != null)
                    {
                        try
                        {
                            _form.Icon = _manager.TitleIcon;
                        }
                        catch (Exception)
                        {
                            // An icon the platform cannot show leaves the form's own icon.
                        }
                    }
                    break;
                case "Cursor":
                    _form.Cursor = _manager.Cursor ?? Cursors.Default;
                    break;
                case "DialogResult":
                    if (!_closing && _manager.DialogResult == DialogResult.OK)
                    {
                        RequestCloseLater();
                    }
                    break;
            }
        }

        private void Form_Shown(object sender, EventArgs e)
        {
            if (_closeWhenShown)
            {
                _closeWhenShown = false;
                RequestCloseLater();
            }
        }

        private void Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_closing || (e.CloseReason != CloseReason.UserClosing && e.CloseReason != CloseReason.None))
            {
                return;
            }
            _closing = true;
            try
            {
                if (!_requested && _manager.DialogResult != DialogResult.Cancel)
                {
                    _manager.DialogResult = DialogResult.Cancel;
                }
                _requested = false;
                WindowManager windowManager = _manager as WindowManager;
                if (windowManager != null && !windowManager.FinishProcess())
                {
                    e.Cancel = true;
                    return;
                }
                if (!_form.Modal && (_manager.DialogResult == DialogResult.OK || _manager.DialogResult == DialogResult.Cancel))
                {
                    _form.DialogResult = _manager.DialogResult;
                }
            }
            finally
            {
                _closing = false;
            }
        }

        private void Form_FormClosed(object sender, FormClosedEventArgs e)
        {
            Detach();
        }

        /// <summary>Unhooks the form from the manager (done when the form has closed).</summary>
        public void Detach()
        {
            if (_detached)
            {
                return;
            }
            _detached = true;
            _manager.SecondaryWindowRequired -= Manager_SecondaryWindowRequired;
            _manager.StandardMessageBoxRequired -= Manager_StandardMessageBoxRequired;
            _manager.CloseWindowRequired -= Manager_CloseWindowRequired;
            _manager.PropertyChanged -= Manager_PropertyChanged;
            _form.FormClosing -= Form_FormClosing;
            _form.FormClosed -= Form_FormClosed;
            _form.Shown -= Form_Shown;
        }
    }
}
