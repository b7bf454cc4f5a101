using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Set-point entry for a soft key (NumericInputViewModel).
    /// </summary>
    public partial class NumericInputView : UserControl
    {
        public NumericInputView()
        {
            InitializeComponent();
        }
    }
}
