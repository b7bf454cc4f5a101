using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Settings of a sine segment (SineSettingViewModel).
    /// </summary>
    public partial class SineSettingView : UserControl
    {
        public SineSettingView()
        {
            InitializeComponent();
        }
    }
}
