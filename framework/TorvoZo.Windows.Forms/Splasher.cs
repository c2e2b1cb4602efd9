/*
 * Shows a start-up splash window on the calling thread and updates it step by step while that
 * thread does the start-up work. SplashScreenManager holds what to show. Start builds the window
 * when needed and copies the manager's values into it, ReportProgress moves the bar and the
 * message, and Stop closes and disposes the window. Every change ends in Repaint, which paints at
 * once and handles pending window messages, because the thread is busy between calls. Splasher is
 * reached through MyInstance and keeps one window in _form until Stop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Torvozo.Helpers.Generics;

namespace TorvoZo.Windows.Forms
{
    /// <summary>
    /// ProgressBar makes the splash window show its bar; None hides it.
    /// </summary>
    public enum DisplayedWaitingControlEnum
    {
        None,
        ProgressBar
    }

    /// <summary>
    /// What the splash window shows. The icons and the logo belong to the caller; Dispose only
    /// forgets them.
    /// </summary>
    public class SplashScreenManager : IDisposable
    {
        public DisplayedWaitingControlEnum WaitingControl { get; set; }
        public string SplashTitle { get; set; }
        public Icon SplashIcon { get; set; }
        public string ApplicationName { get; set; }
        public Icon ApplicationIcon { get; set; }
        public Image ApplicationLogo { get; set; }
        public string ApplicationVersion { get; set; }
        public string ApplicationCopyright { get; set; }
        public string CopyrightText { get; set; }

        public void Dispose()
        {
            // Drops the references without disposing the icons and the logo, so the caller can
            // keep using them.
            SplashIcon = null;
            ApplicationIcon = null;
            ApplicationLogo = null;
        }
    }

    /// <summary>
    /// The splash window of the start: title, icon, logo, name, version, copyright and a progress
    /// bar with the current step. It lives on the calling (UI) thread and is repainted at once on
    /// every change, because the start does its work between the calls.
    /// </summary>
    public sealed class Splasher : IDisposable
    {
        private SplashForm _form;

        /// <summary>
        /// Private, so instances come only through MyInstance.
        /// </summary>
        private Splasher()
        {
        }

        public static Splasher MyInstance
        {
            // Passes Singleton<Splasher> a factory that calls the private constructor.
            get { return Singleton<Splasher>.GetInstance(() => new Splasher()); }
        }

        /// <summary>Shows the splash window of manager (or refreshes it when it is shown).</summary>
        public void Start(SplashScreenManager manager)
        {
            if (manager == null)
            {
                return;
            }
            // A window closed by the user or by Stop is disposed, so a new one is built instead of
            // reusing it.
            if (_form == null || _form.IsDisposed)
            {
                _form = new SplashForm();
            }
            _form.ShowManager(manager);
            // Calling Start again with the window open only refreshes its contents.
            if (!_form.Visible)
            {
                _form.Show();
            }
            _form.Repaint();
        }

        /// <summary>Moves the progress bar to percent (0-100) and shows message.</summary>
        public void ReportProgress(int percent, string message)
        {
            if (_form == null || _form.IsDisposed)
            {
                return;
            }
            // Clamped to the bar's 0-100 range: 120 shows as 100 and -5 as 0; a null message shows
            // as empty.
            _form.ShowProgress(Math.Max(0, Math.Min(100, percent)), message ?? string.Empty);
            _form.Repaint();
        }

        /// <summary>Closes the splash window (Start shows it again).</summary>
        public void Stop()
        {
            if (_form != null)
            {
                if (!_form.IsDisposed)
                {
                    // Closed, then disposed; clearing _form lets the next Start build a new
                    // window.
                    _form.Close();
                    _form.Dispose();
                }
                _form = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private sealed class SplashForm : Form
        {
            private readonly PictureBox _logo = new PictureBox();
            private readonly Label _name = new Label();
            private readonly Label _version = new Label();
            private readonly Label _copyright = new Label();
            private readonly Label _message = new Label();
            private readonly ProgressBar _progress = new ProgressBar();

            public SplashForm()
            {
                FormBorderStyle = FormBorderStyle.FixedSingle;
                ControlBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(480, 300);
                BackColor = Color.White;
                // Stays above the other windows while start-up opens them.
                TopMost = true;

                _logo.Dock = DockStyle.Top;
                _logo.Height = 110;
                _logo.SizeMode = PictureBoxSizeMode.Zoom;
                _name.Dock = DockStyle.Top;
                _name.Height = 34;
                _name.TextAlign = ContentAlignment.MiddleCenter;
                // The name uses a bold 14-point font of the form's own family.
                _name.Font = new Font(Font.FontFamily, 14f, FontStyle.Bold);
                _version.Dock = DockStyle.Top;
                _version.Height = 22;
                _version.TextAlign = ContentAlignment.MiddleCenter;
                _message.Dock = DockStyle.Top;
                _message.Height = 44;
                _message.TextAlign = ContentAlignment.MiddleCenter;
                _progress.Dock = DockStyle.Top;
                _progress.Height = 18;
                _copyright.Dock = DockStyle.Bottom;
                _copyright.Height = 36;
                _copyright.TextAlign = ContentAlignment.MiddleCenter;
                _copyright.Font = new Font(Font.FontFamily, 7.5f);

                Controls.Add(_progress);
                Controls.Add(_message);
                Controls.Add(_version);
                Controls.Add(_name);
                Controls.Add(_logo);
                Controls.Add(_copyright);
            }

            public void ShowManager(SplashScreenManager manager)
            {
                Text = manager.SplashTitle ?? string.Empty;
                // The splash icon, or the application icon when none is given.
                Icon icon = manager.SplashIcon ?? manager.ApplicationIcon;
                if (icon != null)
                {
                    try
                    {
                        Icon = icon;
                    }
                    catch (Exception)
                    {
                        // An icon the platform cannot show leaves the default one.
                    }
                }
                _logo.Image = manager.ApplicationLogo;
                // Hidden without a logo, so the name moves up.
                _logo.Visible = manager.ApplicationLogo != null;
                _name.Text = manager.ApplicationName ?? string.Empty;
                _version.Text = manager.ApplicationVersion ?? string.Empty;
                _copyright.Text = !string.IsNullOrEmpty(manager.CopyrightText) ? manager.CopyrightText : (manager.ApplicationCopyright ?? string.Empty);
                _progress.Visible = manager.WaitingControl == DisplayedWaitingControlEnum.ProgressBar;
            }

            public void ShowProgress(int percent, string message)
            {
                // Expects 0-100; ReportProgress clamps the value before calling.
                _progress.Value = percent;
                _message.Text = message;
            }

            public void Repaint()
            {
                Refresh();
                // DoEvents handles the pending messages, so the window paints and stays responsive
                // while the caller keeps the thread busy.
                System.Windows.Forms.Application.DoEvents();
            }
        }
    }
}
