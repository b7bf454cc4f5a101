using System.Windows.Controls;
using MvvmDialogs.Presenters;
using QualaLix.ViewModel;
using Microsoft.Win32;

namespace QualaLix.Presenters
{
    public class SaveFileDialogPresenter : IDialogBoxPresenter<SaveFileDialogViewModel>
    {
        public void Show(SaveFileDialogViewModel vm)
        {
            // Same round trip as the open dialog: values go in before ShowDialog and every
            // property is copied back after, regardless of the result.
            var dialogBox = new SaveFileDialog
            {
                // FileDialog properties
                FileName = vm.FileName,
                Filter = vm.Filter,
                InitialDirectory = vm.InitialDirectory,
                RestoreDirectory = vm.RestoreDirectory,
                Title = vm.Title,
                ValidateNames = vm.ValidateNames,

                // SaveFileDialog properties
                CheckFileExists = vm.CheckFileExists,
                DefaultExt = vm.DefaultExt,
            };

            // True if user clicked OK, false if anything else
            bool? result = dialogBox.ShowDialog();


            // Result is nullable, so check for true, not just IsTrue
            vm.Result = result.HasValue && result.Value;

            // Update all properties on the ViewModel with data from the dialog,
            // as it may have been changed by the user.
            vm.FileName = dialogBox.FileName;
            // FileNames and SafeFileNames are read back here too, so the view model exposes the
            // same output shape as the open dialog.
            vm.FileNames = dialogBox.FileNames;
            vm.Filter = dialogBox.Filter;
            vm.InitialDirectory = dialogBox.InitialDirectory;
            vm.RestoreDirectory = dialogBox.RestoreDirectory;
            vm.SafeFileName = dialogBox.SafeFileName;
            vm.SafeFileNames = dialogBox.SafeFileNames;
            vm.Title = dialogBox.Title;
            vm.ValidateNames = dialogBox.ValidateNames;

            // SaveFileDialog-specific properties
            vm.CheckFileExists = dialogBox.CheckFileExists;
        }
    }
}
