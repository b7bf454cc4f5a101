using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Four octet boxes for an IPv4 address. Its DataContext is its own IpAddressViewModel, set
    /// here so the hosting view can subscribe to AddressChanged right after InitializeComponent.
    /// </summary>
    public partial class IpAddressControl : UserControl
    {
        public IpAddressControl()
        {
            InitializeComponent();
            DataContext = new IpAddressViewModel();
        }

        /// <summary>
        /// Puts the keyboard focus in the first octet box.
        /// </summary>
        public void SetPart1Focus()
        {
            part1.Focus();
        }
    }
}
