/*
 * Copies the address typed into the embedded IP address control into the view's own view model
 * each time the control reports a change.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Interaction logic for ConfigureConnectionView.xaml
    /// </summary>
    public partial class ConfigureConnectionView : UserControl
    {
        public ConfigureConnectionView()
        {
            InitializeComponent();
            (IpAddress.DataContext as IpAddressViewModel).AddressChanged += ConfigureConnectionView_AddressChanged;
            IpAddress.SetPart1Focus();
        }

        /// <summary>
        /// Both DataContexts must already hold the expected view models when this runs, or the
        /// as-casts yield null and the assignment throws.
        /// </summary>
        private void ConfigureConnectionView_AddressChanged(object sender, EventArgs e)
        {
            (this.DataContext as ViewModel.ConfigureConnectionViewModel).AddressText = (IpAddress.DataContext as IpAddressViewModel).AddressText;
        }
    }
}
