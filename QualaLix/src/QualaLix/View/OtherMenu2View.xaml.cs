using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// The soft-key menu with each key's examples (OtherMenu2ViewModel).
    /// </summary>
    public partial class OtherMenu2View : UserControl
    {
        public OtherMenu2View()
        {
            InitializeComponent();
        }
    }
}
