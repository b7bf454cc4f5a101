using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// One sequence pane: instrument, channel and parameter choice, its steps and its graph (SequenceViewModel).
    /// </summary>
    public partial class SequenceView : UserControl
    {
        public SequenceView()
        {
            InitializeComponent();
        }
    }
}
