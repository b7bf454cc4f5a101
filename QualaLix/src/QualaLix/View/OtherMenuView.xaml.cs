using System.Windows;
using System.Windows.Controls;
using Instrument;
using QualaLix.ViewModel;

namespace QualaLix.View
{
    /// <summary>
    /// The instrument's soft-key menu or settings tree (OtherMenuViewModel, and the upper part of
    /// OtherMenu2View).
    /// </summary>
    public partial class OtherMenuView : UserControl
    {
        public OtherMenuView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A TreeView's SelectedItem cannot be bound, so the pick is handed to the view model here.
        /// </summary>
        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ((OtherMenuViewModelBase)DataContext).SelectedItem = e.NewValue as ISettingsItem;
        }
    }
}
