using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// The About box (AboutBoxViewModel).
    /// </summary>
    public partial class AboutBoxView : UserControl
    {
        public AboutBoxView()
        {
            InitializeComponent();
        }
    }
}
