using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Choose a colour (ColorPickerViewModel).
    /// </summary>
    public partial class ColorPickerView : UserControl
    {
        public ColorPickerView()
        {
            InitializeComponent();
        }
    }
}
