using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Settings of a saw segment (SawSettingViewModel).
    /// </summary>
    public partial class SawSettingView : UserControl
    {
        public SawSettingView()
        {
            InitializeComponent();
        }
    }
}
