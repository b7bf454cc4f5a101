using System.Windows.Controls;
using MvvmDialogs.Presenters;
using QualaLix.ViewModel;
using Microsoft.Win32;

namespace QualaLix.Presenters
{
    public class OpenFileDialogPresenter : IDialogBoxPresenter<OpenFileDialogViewModel>
    {
        public void Show(OpenFileDialogViewModel vm)
        {
            // Settings are copied from the view model before showing and copied back afterwards,
            // so the view model always ends up holding the dialog's final state, whether the user
            // confirmed or cancelled.
            var dialogBox = new OpenFileDialog
            {
                // Dialog Parameters
                Multiselect = vm.Multiselect,
                ReadOnlyChecked = vm.ReadOnlyChecked,
                ShowReadOnly = vm.ShowReadOnly,

                // FileDialog properties
                FileName = vm.FileName,
                Filter = vm.Filter,
                InitialDirectory = vm.InitialDirectory,
                RestoreDirectory = vm.RestoreDirectory,
                Title = vm.Title,
                ValidateNames = vm.ValidateNames,
            };

            // True if user clicked OK, false if anything else
            bool? result = dialogBox.ShowDialog();

            // Result is nullable, so check for true, not just IsTrue
            vm.Result = result.HasValue && result.Value;

            // Update all properties on the ViewModel with data from the dialog,
            // as it may have been changed by the user.
            vm.Multiselect = dialogBox.Multiselect;
            vm.ReadOnlyChecked = dialogBox.ReadOnlyChecked;
            vm.ShowReadOnly = dialogBox.ShowReadOnly;
            vm.FileName = dialogBox.FileName;
            // FileNames and SafeFileNames are only read back, never set from the view model. With
            // Multiselect off they hold at most one entry.
            vm.FileNames = dialogBox.FileNames;
            vm.Filter = dialogBox.Filter;
            vm.InitialDirectory = dialogBox.InitialDirectory;
            vm.RestoreDirectory = dialogBox.RestoreDirectory;
            // SafeFileName is the name without its directory part.
            vm.SafeFileName = dialogBox.SafeFileName;
            vm.SafeFileNames = dialogBox.SafeFileNames;
            vm.Title = dialogBox.Title;
            vm.ValidateNames = dialogBox.ValidateNames;
        }
    }
}
