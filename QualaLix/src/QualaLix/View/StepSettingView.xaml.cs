using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Settings of a step segment (StepSettingViewModel).
    /// </summary>
    public partial class StepSettingView : UserControl
    {
        public StepSettingView()
        {
            InitializeComponent();
        }
    }
}
