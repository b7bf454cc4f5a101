using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Start-up port scan with the instruments found (ConnectedInstrumentsViewModel).
    /// </summary>
    public partial class ConnectedInstrumentsView : UserControl
    {
        public ConnectedInstrumentsView()
        {
            InitializeComponent();
        }
    }
}
