using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.PresentationLayer
{
    /// <summary>
    /// The actions of the additional-data wizard that are offered at the moment.
    /// </summary>
    [Flags]
    public enum EnabledActions4AdditionalDataWindowEnum
    {
        None = 0,
        GoToNextEnabled = 1,
        GoToPreviousEnabled = 2,
        CancelEnabled = 4,
        ApplyToAllEnabled = 8,
        AcceptEnabled = 16,
        FinishAllEnabled = 32,
        SkipEnabled = 64,
        NextCaptureEnabled = 128,
        FinishEnabled = 256,
        RawInputEnabled = 512
    }

    /// <summary>
    /// A step-by-step capture of additional data, one control per step.
    /// </summary>
    public interface IAdditionalDataWindowManager : IWindowManager
    {
        Control AdditionalDataControl { get; }

        EnabledActions4AdditionalDataWindowEnum EnabledActions { get; }

        bool ApplyToAll { get; set; }

        void GoToNext(bool withSkip);

        void GoToBack();

        bool FinishProcess(bool withSkip);

        void CancelProcess();
    }

    /// <summary>
    /// Base of the additional-data wizard: the hosted control of the current step and the
    /// actions next, back, skip, apply to all, finish and cancel. The subclass decides what each
    /// step is; the base runs the window (Finish closes with OK when the subclass's
    /// FinishProcess succeeds, Cancel rolls back through CancelProcess and closes).
    /// </summary>
    public class AdditionalDataWindowManager : WindowManager, IAdditionalDataWindowManager
    {
        private bool _applyToAll;
        private bool _processEnded;

        public AdditionalDataWindowManager()
        {
            Size = PresentationLayerHelper.cSecondaryWindowBigSize;
            ValidationLayout = SecondaryWindowForm.ValidationLayoutEnum.Minimal;
        }

        /// <summary>
        /// The control of the current step (null: nothing to capture at this step).
        /// </summary>
        public virtual Control AdditionalDataControl
        {
            get { return null; }
        }

        public virtual EnabledActions4AdditionalDataWindowEnum EnabledActions
        {
            get { return EnabledActions4AdditionalDataWindowEnum.CancelEnabled | EnabledActions4AdditionalDataWindowEnum.FinishEnabled; }
        }

        public virtual bool ApplyToAll
        {
            get { return _applyToAll; }
            set
            {
                _applyToAll = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ApplyToAll"));
            }
        }

        public virtual void GoToNext(bool withSkip)
        {
        }

        public virtual void GoToBack()
        {
        }

        /// <summary>
        /// Saves what was captured; true when the window may close with OK.
        /// </summary>
        public virtual bool FinishProcess(bool withSkip)
        {
            DialogResult = DialogResult.OK;
            return true;
        }

        /// <summary>
        /// Rolls back what the steps changed.
        /// </summary>
        public virtual void CancelProcess()
        {
        }

        /// <summary>
        /// Finishes from the window (Finish, Finish all, Accept on the last step): closes with OK
        /// when the capture is saved or its save has failed, stays open when a step is not valid.
        /// </summary>
        public void Finish(bool withSkip)
        {
            if (_processEnded)
            {
                return;
            }
            bool finished = FinishProcess(withSkip);
            if (finished)
            {
                _processEnded = true;
                DialogResult = DialogResult.OK;
                OnCloseWindowRequired(EventArgs.Empty);
            }
            else if (DialogResult == DialogResult.OK)
            {
                // A save that failed after setting OK has ended the process (its steps are
                // released): the window closes, as every path past that point does.
                _processEnded = true;
                OnCloseWindowRequired(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Cancels from the window: rolls back and closes with Cancel.
        /// </summary>
        public void Cancel()
        {
            if (!_processEnded)
            {
                CancelProcess();
                _processEnded = true;
            }
            DialogResult = DialogResult.Cancel;
            OnCloseWindowRequired(EventArgs.Empty);
        }

        /// <summary>
        /// Called by the host on every close: OK saves (once), anything else rolls back.
        /// </summary>
        public override bool FinishProcess()
        {
            if (_processEnded)
            {
                return true;
            }
            if (DialogResult == DialogResult.OK)
            {
                if (FinishProcess(false))
                {
                    _processEnded = true;
                    return true;
                }
                return false;
            }
            CancelProcess();
            _processEnded = true;
            return true;
        }

        public override Control CreateView()
        {
            return new AdditionalDataView(this);
        }

        private class AdditionalDataView : UserControl
        {
            private readonly AdditionalDataWindowManager _manager;
            private readonly Panel _controlPanel = new Panel();
            private readonly FlowLayoutPanel _buttons = new FlowLayoutPanel();
            private readonly CheckBox _applyToAll = new CheckBox();
            private readonly Button _back;
            private readonly Button _skip;
            private readonly Button _next;
            private readonly Button _accept;
            private readonly Button _finish;
            private readonly Button _finishAll;
            private readonly Button _cancel;
            private Control _shownControl;
            private bool _refreshing;

            public AdditionalDataView(AdditionalDataWindowManager manager)
            {
                _manager = manager;
                _controlPanel.Dock = DockStyle.Fill;
                _buttons.Dock = DockStyle.Bottom;
                // The strip grows to show every button and the "apply to all" box, also when they wrap.
                _buttons.AutoSize = true;
                _buttons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                _applyToAll.Text = Properties.Resources.ApplyToAll;
                _applyToAll.AutoSize = true;
                _applyToAll.CheckedChanged += delegate
                {
                    if (!_refreshing)
                    {
                        _manager.ApplyToAll = _applyToAll.Checked;
                    }
                };
                _back = AddButton(Properties.Resources.Back, delegate { _manager.GoToBack(); });
                _skip = AddButton(Properties.Resources.Skip, delegate { _manager.GoToNext(true); });
                _next = AddButton(Properties.Resources.Next, delegate { _manager.GoToNext(false); });
                _accept = AddButton(Properties.Resources.Accept, delegate
                {
                    if ((_manager.EnabledActions & EnabledActions4AdditionalDataWindowEnum.GoToNextEnabled) != 0)
                    {
                        _manager.GoToNext(false);
                    }
                    else
                    {
                        _manager.Finish(false);
                    }
                });
                _finish = AddButton(Properties.Resources.Finish, delegate { _manager.Finish(false); });
                _finishAll = AddButton(Properties.Resources.FinishAll, delegate { FinishAll(); });
                _cancel = AddButton(Properties.Resources.Cancel, delegate { _manager.Cancel(); });
                _buttons.Controls.Add(_applyToAll);
                Controls.Add(_controlPanel);
                Controls.Add(_buttons);
                RefreshFromManager();
                _manager.PropertyChanged += ManagerPropertyChanged;
            }

            /// <summary>
            /// Finish all: takes the remaining steps as they stand, as Next does, and finishes; a step that
            /// is refused (e.g. a mandatory answer missing) stays shown for the user to answer.
            /// </summary>
            private void FinishAll()
            {
                while ((_manager.EnabledActions & EnabledActions4AdditionalDataWindowEnum.GoToNextEnabled) != 0)
                {
                    Control step = _manager.AdditionalDataControl;
                    _manager.GoToNext(false);
                    if (ReferenceEquals(step, _manager.AdditionalDataControl))
                    {
                        return;
                    }
                }
                _manager.Finish(false);
            }

            private Button AddButton(string text, EventHandler click)
            {
                Button button = new Button();
                button.Text = text;
                button.AutoSize = true;
                button.Click += delegate(object sender, EventArgs e)
                {
                    Cursor previous = Cursor.Current;
                    try
                    {
                        click(sender, e);
                    }
                    finally
                    {
                        Cursor.Current = previous;
                    }
                    if (!IsDisposed)
                    {
                        RefreshFromManager();
                    }
                };
                _buttons.Controls.Add(button);
                return button;
            }

            private void ManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (!IsDisposed && e.PropertyName != "Cursor")
                {
                    RefreshFromManager();
                }
            }

            private void RefreshFromManager()
            {
                if (_refreshing)
                {
                    return;
                }
                _refreshing = true;
                try
                {
                    Control control = _manager.AdditionalDataControl;
                    if (!ReferenceEquals(control, _shownControl))
                    {
                        if (_shownControl != null && _controlPanel.Controls.Contains(_shownControl))
                        {
                            _controlPanel.Controls.Remove(_shownControl);
                        }
                        _shownControl = control;
                        if (control != null && !control.IsDisposed)
                        {
                            control.Dock = DockStyle.Fill;
                            _controlPanel.Controls.Add(control);
                            control.Focus();
                        }
                    }
                    EnabledActions4AdditionalDataWindowEnum actions = _manager.EnabledActions;
                    _back.Enabled = (actions & EnabledActions4AdditionalDataWindowEnum.GoToPreviousEnabled) != 0;
                    _skip.Enabled = (actions & EnabledActions4AdditionalDataWindowEnum.SkipEnabled) != 0;
                    _next.Enabled = (actions & (EnabledActions4AdditionalDataWindowEnum.GoToNextEnabled | EnabledActions4AdditionalDataWindowEnum.NextCaptureEnabled)) != 0
                        && (actions & EnabledActions4AdditionalDataWindowEnum.FinishEnabled) == 0;
                    _accept.Enabled = (actions & EnabledActions4AdditionalDataWindowEnum.AcceptEnabled) != 0;
                    _finish.Enabled = (actions & EnabledActions4AdditionalDataWindowEnum.FinishEnabled) != 0;
                    _finishAll.Enabled = (actions & EnabledActions4AdditionalDataWindowEnum.FinishAllEnabled) != 0;
                    _cancel.Enabled = (actions & EnabledActions4AdditionalDataWindowEnum.CancelEnabled) != 0;
                    _applyToAll.Enabled = (actions & EnabledActions4AdditionalDataWindowEnum.ApplyToAllEnabled) != 0;
                    _applyToAll.Checked = _manager.ApplyToAll;
                }
                finally
                {
                    _refreshing = false;
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _manager.PropertyChanged -= ManagerPropertyChanged;
                    // The step controls belong to the manager, which disposes them.
                    if (_shownControl != null && _controlPanel.Controls.Contains(_shownControl))
                    {
                        _controlPanel.Controls.Remove(_shownControl);
                    }
                }
                base.Dispose(disposing);
            }
        }
    }
}
