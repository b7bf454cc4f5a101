// TEMPORARY compile stubs (throw null) for issue 7 (dialogs); the owner of that work replaces them with real code and deletes this file.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Instrument;
using MvvmDialogs.ViewModels;
using QualaLix.Model;

namespace MvvmDialogs.ViewModels
{
    public interface IDialogViewModel { }
    // Members below are not called through the interface; every implementer provides them and
    // ReportIssue.cs:338-366 repeats their library doc comments.
    public interface IUserDialogViewModel : IDialogViewModel
    {
        bool IsModal { get; }
        void RequestClose();
        event EventHandler DialogClosing;
    }
}

namespace MvvmDialogs.Presenters
{
    // Show(T) is not called through the interface; all three presenters implement 'public void Show(XxxViewModel vm)'.
    public interface IDialogBoxPresenter<T>
    {
        void Show(T vm);
    }
}

namespace OxyPlot.Wpf
{
    internal static class _Placeholder { }
}


namespace QualaLix.ViewModel
{
    public class OpenFileDialogViewModel : IDialogViewModel
    {
        public bool Multiselect { get; set; }
        public bool ReadOnlyChecked { get; set; }
        public bool ShowReadOnly { get; set; }
        public string FileName { get; set; }
        public string[] FileNames { get; set; }
        public string Filter { get; set; }
        public string InitialDirectory { get; set; }
        public bool RestoreDirectory { get; set; }
        public string SafeFileName { get; set; }
        public string[] SafeFileNames { get; set; }
        public string Title { get; set; }
        public bool ValidateNames { get; set; }
        public bool Result { get; set; }
        public bool Show(IList<IDialogViewModel> collection) { throw null; }
    }

}
