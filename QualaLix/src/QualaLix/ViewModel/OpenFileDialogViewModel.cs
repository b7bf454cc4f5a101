/*
 * Holds the settings and results of an open-file dialog as plain properties, and Show hands the
 * object to a dialog collection and returns Result.
 */
using System.Collections.Generic;
using MvvmDialogs.ViewModels;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// Carries open file dialog settings with no change notification.
    /// </summary>
    public class OpenFileDialogViewModel : IDialogViewModel
    {
        public bool Multiselect {get; set;}

        public bool ReadOnlyChecked {get; set;}

        public bool ShowReadOnly {get; set;}

        public string FileName {get; set;}

        public string[] FileNames {get; set;}

        public string Filter {get; set;}

        public string InitialDirectory {get; set;}

        public bool RestoreDirectory {get; set;}

        public string SafeFileName {get; set;}

        public string[] SafeFileNames {get; set;}

        public string Title {get; set;}

        public bool ValidateNames {get; set;}

        public bool Result {get; set;}

        public bool Show(IList<IDialogViewModel> collection)
        {
            collection.Add(this);
            // Result is read only after Add returns, so the caller gets whatever Result holds at
            // that moment.
            return Result;
        }
    }
}
