using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorvoZo.Windows.Forms
{
    /// <summary>
    /// The modal secondary window: title and icon of the manager, its definition strip, the control
    /// handed in (or the manager's own view) and the validation buttons, which set the manager's
    /// DialogResult (OK/Cancel) and close through FinishProcess. The window hosts the manager like a
    /// main form (WindowHost), so nested secondary windows and message boxes work.
    /// </summary>
    public class SecondaryWindowForm : Form
    {
        public enum ValidationLayoutEnum
        {
            Bottom,
            Minimal,
            Arrows,
            TouchScreen,
            TouchScreenOkCancel,
            TransparentGlassWholeBackgroundLayer,
            AllowValidateAndOptionalReject
        }

        private readonly WindowHost _host;

        public SecondaryWindowForm(IWindowManager manager, Control control)
        {
            WindowManager windowManager = manager as WindowManager;
            ValidationLayoutEnum layout = windowManager != null ? windowManager.ValidationLayout : ValidationLayoutEnum.Bottom;
            bool touch = layout == ValidationLayoutEnum.TouchScreen || layout == ValidationLayoutEnum.TouchScreenOkCancel || manager.UseTouchScreenExtension;

            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            KeyPreview = true;
            Size size = windowManager != null ? windowManager.Size : Size.Empty;
            ClientSize = (size.Width > 0 && size.Height > 0) ? size : new Size(640, 480);

            Control view = control;
            if (view == null && windowManager != null)
            {
                view = windowManager.CreateView();
            }
            if (view != null)
            {
                view.Dock = DockStyle.Fill;
                Controls.Add(view);
            }
            if (windowManager != null && !(view is WindowManagerView))
            {
                WindowManagerView header = new WindowManagerView(windowManager);
                header.Dock = DockStyle.Top;
                Controls.Add(header);
            }

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Height = touch ? 64 : 40;
            Size buttonSize = touch ? new Size(120, 52) : new Size(88, 28);
            if (layout != ValidationLayoutEnum.Minimal)
            {
                Button cancel = new Button();
                cancel.Name = "CancelButton";
                cancel.Text = "Cancel";
                cancel.Size = buttonSize;
                cancel.Click += delegate { _host.Close(DialogResult.Cancel); };
                buttons.Controls.Add(cancel);
                CancelButton = cancel;
            }
            Button ok = new Button();
            ok.Name = "OkButton";
            ok.Text = "OK";
            ok.Size = buttonSize;
            // Taking the focus first makes the field being typed in commit its text (views write on Leave),
            // also when OK comes from the Enter key.
            ok.Click += delegate { ok.Focus(); _host.Close(DialogResult.OK); };
            buttons.Controls.Add(ok);
            Controls.Add(buttons);

            _host = WindowHost.Attach(this, manager);
            if (windowManager != null)
            {
                KeyPress += delegate(object sender, KeyPressEventArgs e) { windowManager.ProcessKeyPress(e); };
            }
            if (manager.UseTouchScreenExtension)
            {
                TouchScreenExtension.Add(this);
            }
        }

        /// <summary>
        /// Shows the window of e (e.Control, or the manager's CreateView()) modally over owner
        /// (the active form when null). The answer is the manager's DialogResult.
        /// </summary>
        public static DialogResult ShowModal(IWin32Window owner, SecondaryWindowEventArgs e)
        {
            if (e == null || e.WindowManager == null)
            {
                return DialogResult.None;
            }
            if (owner == null)
            {
                owner = Form.ActiveForm;
            }
            Control control = e.Control;
            using (SecondaryWindowForm form = new SecondaryWindowForm(e.WindowManager, control))
            {
                try
                {
                    WindowHost.ShowDialog(form, owner);
                }
                finally
                {
                    // The control handed in belongs to the caller, who disposes it.
                    if (control != null && form.Controls.Contains(control))
                    {
                        form.Controls.Remove(control);
                    }
                }
            }
            return e.WindowManager.DialogResult;
        }
    }

    /// <summary>
    /// Top-level name of the validation layouts (ShiftHistoryWindowManager names them without the
    /// SecondaryWindowForm prefix).
    /// </summary>
    public static class ValidationLayoutEnum
    {
        public const SecondaryWindowForm.ValidationLayoutEnum Bottom = SecondaryWindowForm.ValidationLayoutEnum.Bottom;
        public const SecondaryWindowForm.ValidationLayoutEnum Minimal = SecondaryWindowForm.ValidationLayoutEnum.Minimal;
        public const SecondaryWindowForm.ValidationLayoutEnum AllowValidateAndOptionalReject = SecondaryWindowForm.ValidationLayoutEnum.AllowValidateAndOptionalReject;
    }
}
