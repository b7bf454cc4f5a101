using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Enter a graph title (TitleSettingViewModel).
    /// </summary>
    public partial class TitleSettingView : UserControl
    {
        public TitleSettingView()
        {
            InitializeComponent();
        }
    }
}
