using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Settings of a ramp segment (RampSettingViewModel).
    /// </summary>
    public partial class RampSettingView : UserControl
    {
        public RampSettingView()
        {
            InitializeComponent();
        }
    }
}
