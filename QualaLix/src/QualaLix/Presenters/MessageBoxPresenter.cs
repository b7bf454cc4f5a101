using MvvmDialogs.Presenters;
using System.Windows;
using QualaLix.ViewModel;

namespace QualaLix.Presenters
{
    public class MessageBoxPresenter : IDialogBoxPresenter<MessageBoxViewModel>
    {
        /// <summary>
        /// Opens the appropriate popup message box based on the view model
        /// that is passed in.
        /// </summary>
        /// <param name="vm">Message box dialog view model</param>
        public void Show(MessageBoxViewModel vm)
        {
            // Blocks until the user dismisses the box; the pressed button is stored in Result for
            // the caller to read afterwards.
            vm.Result = MessageBox.Show(vm.Message, vm.Caption, vm.Buttons, vm.Image);
        }
    }
}
