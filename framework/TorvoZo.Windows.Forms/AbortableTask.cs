/*
 * Runs a caller's delegate on a background thread while a modal waiting window is shown on the
 * calling thread, and returns whether the wait ended by abort. DoAbortableWork publishes the
 * window in _form under _lock, starts the thread only once the window is shown, and clears _form
 * after the dialog returns. UpdateWaitingForm and the worker's finally block read _form under the
 * same lock, so calls from either thread reach the window only while it is open. The worker ends
 * the dialog with OK through WorkDone, while the Abort button or the timer end it with Cancel, and
 * the form's _done flag lets whichever comes first win. An exception from the worker is carried
 * back and rethrown on the calling thread.
 */
using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace TorvoZo.Windows.Forms
{
    /// <summary>
    /// Runs a worker on a background thread while a modal waiting window (icon, caption, message,
    /// progress bar, optional Abort button) is shown; the window closes when the worker returns.
    /// </summary>
    public class AbortableTask
    {
        public delegate void Worker();

        /// <summary>
        /// Guards _form and the stored message and percent, which the UI thread and the worker
        /// thread both touch.
        /// </summary>
        private readonly object _lock = new object();
        private WaitingForm _form;
        private string _waitingFormMessage = string.Empty;
        /// <summary>
        /// Last progress, already clamped to 0-100, kept so a window opened later starts with it.
        /// </summary>
        private int _percent;

        public Icon WaitingFormIcon { get; set; }

        public string WaitingFormCaption { get; set; }

        public string WaitingFormMessage
        {
            get { return _waitingFormMessage; }
            // Setting the message keeps the current percent and goes through the same locked path
            // as UpdateWaitingForm.
            set { UpdateWaitingForm(value, _percent); }
        }

        /// <summary>
        /// Changes the message and the progress (0-100) of the waiting window; any thread may call it.
        /// </summary>
        public void UpdateWaitingForm(string message, int percent)
        {
            WaitingForm form;
            lock (_lock)
            {
                _waitingFormMessage = message ?? string.Empty;
                // Clamped to 0-100 so the progress bar, whose range stays at its default, accepts
                // it: 140 becomes 100 and -3 becomes 0.
                _percent = Math.Max(0, Math.Min(100, percent));
                // The form is copied out under the lock and used outside it, so the lock is never
                // held while the window is updated; with no window open only the stored values
                // change.
                form = _form;
            }
            if (form != null)
            {
                form.ShowState(_waitingFormMessage, _percent);
            }
        }

        /// <summary>
        /// Runs worker and waits, showing the waiting window. timeout (milliseconds, 0 = none) ends
        /// the wait like an abort. showProgress shows the progress of UpdateWaitingForm instead of a
        /// running bar; canBeAborted shows the Abort button. Returns true when the work was aborted
        /// (by the user or the timeout); the worker thread is then stopped.
        /// </summary>
        public bool DoAbortableWork(Worker worker, int timeout, bool showProgress, bool canBeAborted)
        {
            // A null worker shows no window and counts as not aborted.
            if (worker == null)
            {
                return false;
            }
            // Both locals are captured by the worker's closure; the calling thread reads them once
            // the dialog has returned.
            Exception failure = null;
            bool finished = false;
            Thread thread = new Thread(delegate()
            {
                try
                {
                    worker();
                }
                catch (ThreadAbortException)
                {
                    // An abort requested by the calling thread is reset here, so the thread leaves
                    // the catch normally and runs the finally block instead of the abort being
                    // raised again at the end of the catch.
                    Thread.ResetAbort();
                }
                catch (Exception exception)
                {
                    // Any other exception is kept so DoAbortableWork can rethrow it on the calling
                    // thread.
                    failure = exception;
                }
                finally
                {
                    // Set before the window is told, so the caller sees finished as true whenever
                    // WorkDone ended the dialog.
                    finished = true;
                    WaitingForm form;
                    lock (_lock)
                    {
                        form = _form;
                    }
                    if (form != null)
                    {
                        form.WorkDone();
                    }
                }
            });
            // A background thread does not keep the process alive if it is still running when the
            // application exits.
            thread.IsBackground = true;
            // The worker uses the caller's culture, so its formatting and resource lookups match
            // the UI thread.
            thread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            thread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;

            bool aborted;
            using (WaitingForm form = new WaitingForm(this, showProgress, canBeAborted, timeout))
            {
                lock (_lock)
                {
                    // Published before the thread exists, so a worker that calls UpdateWaitingForm
                    // right away already finds the window.
                    _form = form;
                }
                // Shows the message and percent that were set before this call.
                form.ShowState(_waitingFormMessage, _percent);
                // Starting on Shown means the window handle already exists when the worker
                // finishes, so WorkDone has a window to post its close to.
                form.Shown += delegate { thread.Start(); };
                // The currently active form is passed as the owner of the waiting window.
                WindowHost.ShowDialog(form, Form.ActiveForm);
                // Cleared after the dialog returns, so late calls from the worker no longer reach
                // the window that is about to be disposed.
                lock (_lock)
                {
                    _form = null;
                }
                // If the worker finished at the same moment as the abort, finished wins: finished
                // true and Aborted true give false, so the call reports no abort.
                aborted = !finished && form.Aborted;
            }
            if (aborted)
            {
                try
                {
                    // Where the runtime has no thread abort, Abort throws
                    // PlatformNotSupportedException, which is swallowed; the call still returns
                    // true and the background thread runs on until the worker returns.
                    thread.Abort();
                }
                catch (PlatformNotSupportedException)
                {
                }
            }
            else if (!finished)
            {
                // The dialog ended without an abort but before the finally block ran, so wait for
                // the worker before reading failure.
                thread.Join();
            }
            if (failure != null)
            {
                // Rethrows on the calling thread while keeping the worker's original stack trace.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
            return aborted;
        }

        /// <summary>
        /// Modal window of one DoAbortableWork call; _done lets only the first of WorkDone, the
        /// Abort button and the timer set the DialogResult, and Aborted records whether it was an
        /// abort.
        /// </summary>
        private sealed class WaitingForm : Form
        {
            private readonly Label _message = new Label();
            private readonly ProgressBar _progress = new ProgressBar();
            private readonly bool _showProgress;
            private bool _done;

            public WaitingForm(AbortableTask task, bool showProgress, bool canBeAborted, int timeout)
            {
                _showProgress = showProgress;
                Text = task.WaitingFormCaption ?? string.Empty;
                if (task.WaitingFormIcon != null)
                {
                    Icon = task.WaitingFormIcon;
                }
                FormBorderStyle = FormBorderStyle.FixedDialog;
                ControlBox = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                // Taller when the Abort button needs a row under the bar: 130 instead of 90
                // pixels.
                ClientSize = new Size(380, canBeAborted ? 130 : 90);

                _message.Dock = DockStyle.Top;
                _message.Height = 44;
                _message.Padding = new Padding(8);
                _progress.Dock = DockStyle.Top;
                _progress.Height = 22;
                _progress.Style = showProgress ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
                Controls.Add(_progress);
                // Added after the bar, so with both docked to the top the message sits above the
                // progress bar.
                Controls.Add(_message);
                if (canBeAborted)
                {
                    Button abort = new Button();
                    abort.Name = "AbortButton";
                    abort.Text = "Abort";
                    abort.Size = new Size(88, 28);
                    // Placed from the client size: with 380 by 130 its corner is at 280, 92, and
                    // the bottom-right anchor keeps that distance to the edges.
                    abort.Location = new Point(ClientSize.Width - 100, ClientSize.Height - 38);
                    abort.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                    abort.Click += delegate { Abort(); };
                    Controls.Add(abort);
                    // Escape presses the Abort button.
                    CancelButton = abort;
                }
                if (timeout > 0)
                {
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                    timer.Interval = timeout;
                    // Stopped before aborting, so it fires only once; a timeout of 5000 ends the
                    // wait 5 seconds after the window appears.
                    timer.Tick += delegate { timer.Stop(); Abort(); };
                    Shown += delegate { timer.Start(); };
                    // The timer is disposed together with the window.
                    FormClosed += delegate { timer.Dispose(); };
                }
            }

            public bool Aborted { get; private set; }

            private void Abort()
            {
                // Ignored once the work has already ended the dialog, so a late click or tick
                // cannot turn a finished run into an abort.
                if (!_done)
                {
                    Aborted = true;
                    _done = true;
                    // Ended through its result, as WindowHost ends a modal window (Mono's Close leaves it open while
                    // another modal window counts as the active one).
                    DialogResult = DialogResult.Cancel;
                }
            }

            public void ShowState(string message, int percent)
            {
                // May be called from any thread, also after the window is gone.
                if (IsDisposed)
                {
                    return;
                }
                // From another thread the update is posted to the window's thread; before the
                // handle exists the controls are set directly, and a post that throws
                // InvalidOperationException drops the update.
                if (IsHandleCreated && InvokeRequired)
                {
                    try
                    {
                        BeginInvoke(new MethodInvoker(delegate { ShowState(message, percent); }));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    return;
                }
                _message.Text = message;
                // In marquee mode the percent is not shown, only the message.
                if (_showProgress)
                {
                    _progress.Value = percent;
                }
            }

            public void WorkDone()
            {
                // Called on the worker thread; the close is posted to the window's thread, and
                // without a live handle the call returns at once.
                if (IsDisposed || !IsHandleCreated)
                {
                    return;
                }
                try
                {
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        if (!_done)
                        {
                            _done = true;
                            DialogResult = DialogResult.OK;
                        }
                    }));
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }

    /// <summary>
    /// A window manager's request to run a worker behind the waiting window of an AbortableTask;
    /// the host runs DoAbortableWork(Worker, Timeout, ShowProgress, CanBeAborted) and sets
    /// CancelledByUser to its result.
    /// </summary>
    public class WaitingFormEventArgs : EventArgs
    {
        /// <summary>
        /// This overload always shows the Abort button.
        /// </summary>
        public WaitingFormEventArgs(AbortableTask abortableTask, AbortableTask.Worker worker, int timeout, bool showProgress)
            : this(abortableTask, worker, timeout, showProgress, true)
        {
        }

        public WaitingFormEventArgs(AbortableTask abortableTask, AbortableTask.Worker worker, int timeout, bool showProgress, bool canBeAborted)
        {
            AbortableTask = abortableTask;
            Worker = worker;
            Timeout = timeout;
            ShowProgress = showProgress;
            CanBeAborted = canBeAborted;
        }

        public AbortableTask AbortableTask { get; private set; }

        public AbortableTask.Worker Worker { get; private set; }

        public int Timeout { get; private set; }

        public bool ShowProgress { get; private set; }

        public bool CanBeAborted { get; private set; }

        public bool CancelledByUser { get; set; }

        /// <summary>Runs the work as asked and records whether it was cancelled.</summary>
        public bool Run()
        {
            // With no AbortableTask nothing runs and CancelledByUser becomes false.
            CancelledByUser = AbortableTask != null && AbortableTask.DoAbortableWork(Worker, Timeout, ShowProgress, CanBeAborted);
            return CancelledByUser;
        }
    }
}
