/*
 * Holds the trace level being edited in a window and shows it as a single row bound to TraceLevel.
 * The constructor seeds the level from the given configuration. Each real change of the level
 * raises a property change under its name.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Torvozo.CashDeskServices;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>The trace configuration: how much the program writes to its trace.</summary>
    public class TraceConfigurationWindowManager : SecondaryWindowManager
    {
        private TraceLevelEnum _traceLevel;

        public TraceConfigurationWindowManager(TraceConfigurationView traceConfiguration)
        {
            TitleText = "Trace configuration";
            Size = new System.Drawing.Size(380, 200);
            Torvozo.Services.ValidationView touchRight = Torvozo.Services.TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
            // Touch-screen extension stays on unless the service returns a right whose Value is
            // false; a null right counts as allowed.
            UseTouchScreenExtension = touchRight == null || touchRight.Value;
            // With a null configuration the level keeps its enum default.
            if (traceConfiguration != null)
            {
                _traceLevel = traceConfiguration.TraceLevel;
            }
            // The result stays Cancel until something sets another.
            DialogResult = DialogResult.Cancel;
        }

        public TraceLevelEnum TraceLevel
        {
            get { return _traceLevel; }
            set
            {
                if (_traceLevel != value)
                {
                    _traceLevel = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("TraceLevel"));
                }
            }
        }

        public override Control CreateView()
        {
            PropertyRowsView view = new PropertyRowsView(this);
            view.Add("Trace level", "TraceLevel");
            return view;
        }
    }
}
