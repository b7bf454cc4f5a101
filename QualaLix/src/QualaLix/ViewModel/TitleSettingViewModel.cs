/*
 * Backs a dialog that asks for a new title. Apply passes the view model to OnApply when set, and
 * otherwise closes the dialog by raising DialogClosing; both Cancel and RequestClose defer to
 * OnCloseRequest in the same way. Whether Apply is enabled depends on the title and on the flag
 * given to the constructor.
 */
using MvvmDialogs.ViewModels;
using MvvmHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Windows.Input;

namespace QualaLix.ViewModel
{
    public class TitleSettingViewModel : ObservableObject, IUserDialogViewModel 
    {
        /// <summary>
        /// A new RelayCommand is built on each read, so its can-execute check sees the current
        /// NewTitle.
        /// </summary>
        public ICommand ApplyTitle
        {
            get => new RelayCommand(ApplyTitleExecute, CanApplyTitleExecute);
        }
        public ICommand CancelTitle
        {
            get => new RelayCommand(CancelExecute, CanCancelExecute);
        }

        #region Model

        public Action<TitleSettingViewModel> OnApply { get; set; }
        public Action<TitleSettingViewModel> OnCloseRequest { get; set; }

        string newTitle;
        public string NewTitle 
        { 
            get => newTitle;
            // Plain field-backed value with no change notification.
            set => newTitle = value;
        }

        #endregion


        #region Executes

        private void ApplyTitleExecute()
        {
            if (OnApply != null)
            {
                // When OnApply is set, applying and closing are left to it.
                OnApply(this);
            }
            else
            {
                this.Close();
            }
        }

        /// <summary>
        /// Only the empty string disables Apply, unless an empty title was allowed. A null title,
        /// the starting value, leaves Apply enabled, and so does whitespace.
        /// </summary>
        private bool CanApplyTitleExecute()
        {
            return this.nullTitleIsOK || this.newTitle != string.Empty;
        }

        private void CancelExecute()
        {
            // Cancel takes the same path as RequestClose, so one OnCloseRequest handler serves
            // both.
            if (OnCloseRequest != null)
            {
                OnCloseRequest(this);
            }
            else
            {
                this.Close();
            }
        }

        private bool CanCancelExecute()
        {
            return true;
        }

        #endregion

        #region interface implementations

        /// <summary>
        /// Set once by the constructor; when true, Apply stays enabled even for an empty title.
        /// </summary>
        private readonly bool nullTitleIsOK;

        public TitleSettingViewModel(bool isModal = true, bool nullTitleIsOK = false) 
        {
            IsModal = isModal;
            this.nullTitleIsOK = nullTitleIsOK;
        }
        #region IUserDialogViewModel implementation

        public void Close()
        {
            DialogClosing?.Invoke(this, new EventArgs());
        }

        public void Show(IList<IDialogViewModel> collection) 
        {
            collection.Add(this);
        }

        public bool IsModal { get; private set; }
        #endregion IDialogViewModel

        public virtual void RequestClose()
        {
            if (OnCloseRequest != null)
            {
                OnCloseRequest(this);
            } else
            {
                this.Close();
            }
        }

        #region event handling

        public event EventHandler DialogClosing;

        #endregion

        #endregion

    }
}
