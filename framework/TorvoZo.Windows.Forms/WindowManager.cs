using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TorvoZo.Windows.Forms
{
    public delegate void SecondaryWindowEventHandler(object sender, SecondaryWindowEventArgs e);

    /// <summary>
    /// What a form needs from the manager it shows (see WindowHost).
    /// </summary>
    public interface IWindowManager : INotifyPropertyChanged, IDisposable
    {
        string TitleText { get; set; }
        Icon TitleIcon { get; set; }
        DialogResult DialogResult { get; set; }
        Cursor Cursor { get; set; }
        bool UseTouchScreenExtension { get; set; }
        event SecondaryWindowEventHandler SecondaryWindowRequired;
        event StandardMessageBoxEventHandler StandardMessageBoxRequired;
        event EventHandler CloseWindowRequired;
    }

    /// <summary>
    /// Base of every window manager: the state a window shows, the requests it makes to its host
    /// form, and the closing rule (the host calls FinishProcess before the window closes).
    /// </summary>
    public class WindowManager : IWindowManager
    {
        private string _titleText = string.Empty;
        private Icon _titleIcon;
        private string _definitionText = string.Empty;
        private Image _definitionImage;
        private string _controlHeader = string.Empty;
        private DialogResult _dialogResult = DialogResult.None;
        private Cursor _cursor = Cursors.Default;
        private Size _size = new Size(640, 480);
        private bool _useTouchScreenExtension;
        private SecondaryWindowForm.ValidationLayoutEnum _validationLayout = SecondaryWindowForm.ValidationLayoutEnum.Bottom;

        public event PropertyChangedEventHandler PropertyChanged;
        public event SecondaryWindowEventHandler SecondaryWindowRequired;
        public event StandardMessageBoxEventHandler StandardMessageBoxRequired;
        public event EventHandler CloseWindowRequired;

        /// <summary>
        /// Sets a property's field and raises PropertyChanged when the value changes.
        /// </summary>
        protected void Set<T>(ref T field, T value, string name)
        {
            if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(new PropertyChangedEventArgs(name));
            }
        }

        public virtual string TitleText
        {
            get { return _titleText; }
            set { _titleText = value; OnPropertyChanged(new PropertyChangedEventArgs("TitleText")); }
        }

        public virtual Icon TitleIcon
        {
            get { return _titleIcon; }
            set { _titleIcon = value; OnPropertyChanged(new PropertyChangedEventArgs("TitleIcon")); }
        }

        public virtual string DefinitionText
        {
            get { return _definitionText; }
            set { _definitionText = value; OnPropertyChanged(new PropertyChangedEventArgs("DefinitionText")); }
        }

        public virtual Image DefinitionImage
        {
            get { return _definitionImage; }
            set { _definitionImage = value; OnPropertyChanged(new PropertyChangedEventArgs("DefinitionImage")); }
        }

        public virtual string ControlHeader
        {
            get { return _controlHeader; }
            set { _controlHeader = value; OnPropertyChanged(new PropertyChangedEventArgs("ControlHeader")); }
        }

        /// <summary>
        /// The answer of the window. Setting OK asks the host to close the window (FinishProcess
        /// still decides); other values are only recorded.
        /// </summary>
        public virtual DialogResult DialogResult
        {
            get { return _dialogResult; }
            set
            {
                bool changed = _dialogResult != value;
                _dialogResult = value;
                if (changed)
                {
                    OnPropertyChanged(new PropertyChangedEventArgs("DialogResult"));
                }
            }
        }

        public virtual Cursor Cursor
        {
            get { return _cursor; }
            set
            {
                _cursor = value ?? Cursors.Default;
                OnPropertyChanged(new PropertyChangedEventArgs("Cursor"));
            }
        }

        public virtual Size Size
        {
            get { return _size; }
            set { _size = value; OnPropertyChanged(new PropertyChangedEventArgs("Size")); }
        }

        public virtual bool UseTouchScreenExtension
        {
            get { return _useTouchScreenExtension; }
            set { _useTouchScreenExtension = value; OnPropertyChanged(new PropertyChangedEventArgs("UseTouchScreenExtension")); }
        }

        public virtual SecondaryWindowForm.ValidationLayoutEnum ValidationLayout
        {
            get { return _validationLayout; }
            set { _validationLayout = value; OnPropertyChanged(new PropertyChangedEventArgs("ValidationLayout")); }
        }

        public bool Disposed { get; private set; }

        /// <summary>
        /// The plainest view of this manager. The default shows the definition image and text
        /// and the control header; managers with a window of their own override it.
        /// </summary>
        public virtual Control CreateView()
        {
            return new WindowManagerView(this);
        }

        /// <summary>
        /// Called by the host before the window closes (OK, Cancel, close request or the close box).
        /// Returning false keeps the window open.
        /// </summary>
        public virtual bool FinishProcess()
        {
            return true;
        }

        /// <summary>
        /// A key typed in the window (or sent by a KeyPress action). The default does nothing.
        /// </summary>
        public virtual void ProcessKeyPress(KeyPressEventArgs e)
        {
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnSecondaryWindowRequired(SecondaryWindowEventArgs e)
        {
            SecondaryWindowEventHandler handler = SecondaryWindowRequired;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnStandardMessageBoxRequired(StandardMessageBoxEventArgs e)
        {
            StandardMessageBoxEventHandler handler = StandardMessageBoxRequired;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnCloseWindowRequired(EventArgs e)
        {
            EventHandler handler = CloseWindowRequired;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public void Dispose()
        {
            if (!Disposed)
            {
                Dispose(true);
                Disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// A window manager without a view of its own: the secondary window shows the control handed
    /// in with SecondaryWindowEventArgs under its title, definition and header.
    /// </summary>
    public class SecondaryWindowManager : WindowManager
    {
    }

    public class SecondaryWindowEventArgs : EventArgs
    {
        public SecondaryWindowEventArgs(IWindowManager windowManager)
            : this(windowManager, null)
        {
        }

        public SecondaryWindowEventArgs(IWindowManager windowManager, Control control)
        {
            WindowManager = windowManager;
            Control = control;
        }

        public IWindowManager WindowManager { get; private set; }

        public Control Control { get; private set; }
    }
}
