using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Progress of the serial port scan (PortCheckerViewModel).
    /// </summary>
    public partial class PortCheckerView : UserControl
    {
        public PortCheckerView()
        {
            InitializeComponent();
        }
    }
}
