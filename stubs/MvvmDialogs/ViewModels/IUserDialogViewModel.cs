// Stand-in for the outside MVVM dialog library: a dialog shown in a window of its own.
using System;

namespace MvvmDialogs.ViewModels
{
    /// <summary>
    /// A dialog view model shown in a window whose content is the view for the view model's type.
    /// </summary>
    public interface IUserDialogViewModel : IDialogViewModel
    {
        /// <summary>
        /// Gets a value indicating whether a dialog will be shown modally or modeless.
        /// </summary>
        bool IsModal { get; }

        /// <summary>
        /// This method will be called when a user request to close the dialog. Current view model
        /// is expected to specify whether the dialog can be closed.
        /// </summary>
        void RequestClose();

        /// <summary>
        /// This event has to be triggered when you want to close an user dialog.
        /// </summary>
        event EventHandler DialogClosing;
    }
}
