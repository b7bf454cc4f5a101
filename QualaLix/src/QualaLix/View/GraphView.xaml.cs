using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// A readings graph with its X-axis mode and tools (GraphViewModel).
    /// </summary>
    public partial class GraphView : UserControl
    {
        public GraphView()
        {
            InitializeComponent();
        }
    }
}
