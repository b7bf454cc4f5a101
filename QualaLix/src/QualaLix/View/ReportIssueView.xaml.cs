using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Describe an issue and write the report (ReportIssueViewModel).
    /// </summary>
    public partial class ReportIssueView : UserControl
    {
        public ReportIssueView()
        {
            InitializeComponent();
        }
    }
}
