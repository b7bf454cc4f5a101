/*
 * Code-behind for the main window: it binds the window to the MainViewModel singleton and asks for
 * confirmation before closing, running the view model's close command only when the user agrees.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QualaLix.Model;
using QualaLix.ViewModel;

namespace QualaLix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Writes opening tags to the debug trace; the matching closing tags are written at the
            // end of the constructor.
            DebugFileWrite.DebugWrite("<MainWindow>\n\t<Step>Start MainWindow</Step>");
            InitializeComponent();

            DataContext = MainViewModel.Instance;
            // The start-up port scan is shown once the window is on screen.
            Loaded += (sender, e) => MainViewModel.Instance.ShowPortChecker();

            DebugFileWrite.DebugWrite("\t<Step>MainWindow: End</Step>\n</MainWindow>");
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancel is the default button, so pressing Enter keeps the window open.
            if (MessageBoxResult.OK == MessageBox.Show("Exit Test Bridge?", "Test Bridge", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel))
            {
                var viewmodel = this.DataContext as MainViewModel;
                viewmodel.CloseHandler.Execute(null);
            }
            else
            {
                e.Cancel = true;
            }
        }

        private void MenuItemExit_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Closing, so exiting from the menu goes through the same confirmation.
            this.Close();
        }
        
        private void Button_EngMode(object sender, MouseButtonEventArgs e)
        {
            var viewmodel = this.DataContext as MainViewModel;
        }

        /// <summary>
        /// Selects the ListBoxItem that raised the focus event, so moving keyboard focus into a
        /// list entry also makes it the selected one; the sender must be a ListBoxItem.
        /// </summary>
        protected void SelectCurrentItem(object sender, KeyboardFocusChangedEventArgs e)
        {
            (sender as ListBoxItem).IsSelected = true;
        }
    }
}
