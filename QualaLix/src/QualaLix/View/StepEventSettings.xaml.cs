using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// The event fields and buttons shared by the step dialogs; its DataContext is the step dialog's view model.
    /// </summary>
    public partial class StepEventSettings : UserControl
    {
        public StepEventSettings()
        {
            InitializeComponent();
        }
    }
}
