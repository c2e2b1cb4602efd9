/*
 * Shows a read-only, scrollable copy of the manager's InformationText; the view fills itself once
 * on creation and again whenever the manager reports a change.
 */
using System.ComponentModel;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>Shows the whole text of an information area of the main window.</summary>
    public class InformationDataWindowManager : SecondaryWindowManager
    {
        private string _informationText = string.Empty;

        public InformationDataWindowManager()
        {
            TitleText = "Information";
            ValidationLayout = SecondaryWindowForm.ValidationLayoutEnum.Minimal;
        }

        public string InformationText
        {
            get { return _informationText; }
            set
            {
                // Null becomes empty so the view's Replace calls never see null.
                _informationText = value ?? string.Empty;
                OnPropertyChanged(new PropertyChangedEventArgs("InformationText"));
            }
        }

        public override Control CreateView()
        {
            return new InformationView(this);
        }

        private sealed class InformationView : SaleViewBase
        {
            private readonly InformationDataWindowManager _manager;
            private readonly TextBox _text = new TextBox();

            public InformationView(InformationDataWindowManager manager)
                : base(manager)
            {
                _manager = manager;
                _text.Multiline = true;
                _text.ReadOnly = true;
                _text.ScrollBars = ScrollBars.Vertical;
                AddRow(null, _text);
                FillLastRow();
                RefreshView(null);
            }

            protected override void UpdateFromManager(string propertyName)
            {
                // Line ends are first reduced to '\n' and then all turned into '\r\n', which the
                // TextBox needs to break lines, so 'a\nb\r\nc' becomes 'a\r\nb\r\nc'. Without the
                // first step, '\r\n' would turn into '\r\r\n'.
                _text.Text = _manager.InformationText.Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
        }
    }
}
