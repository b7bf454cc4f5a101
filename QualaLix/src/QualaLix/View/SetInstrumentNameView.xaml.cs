using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Rename an instrument (SetInstrumentNameViewModel).
    /// </summary>
    public partial class SetInstrumentNameView : UserControl
    {
        public SetInstrumentNameView()
        {
            InitializeComponent();
        }
    }
}
