using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Settings of a square segment (SquareSettingViewModel).
    /// </summary>
    public partial class SquareSettingView : UserControl
    {
        public SquareSettingView()
        {
            InitializeComponent();
        }
    }
}
