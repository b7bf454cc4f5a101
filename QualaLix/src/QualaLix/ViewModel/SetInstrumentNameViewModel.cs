/*
 * Backs a dialog that edits an instrument name, with a label text and a full name held alongside
 * it as plain fields. The OK and Cancel commands each hand the view model to their callback when
 * one is set, and otherwise raise DialogClosing through Close. Show adds the instance to a dialog
 * collection, and RequestClose follows the same callback-or-close pattern with OnCloseRequest.
 */
using MvvmDialogs.ViewModels;
using MvvmHelper;
using System;
using System.Collections.Generic;

namespace QualaLix.ViewModel
{
    public class SetInstrumentNameViewModel : ObservableObject, IUserDialogViewModel
    {
        string newName;
        string labelText;
        string fullName;

        public SetInstrumentNameViewModel(bool isModal = true)
        {
            IsModal = isModal;
        }

        /// <summary>
        /// A new RelayCommand is built on every read, so binding gets a fresh instance each time
        /// the property is fetched.
        /// </summary>
        public MvvmHelper.RelayCommand OkCommand
        {
            get => new MvvmHelper.RelayCommand(Ok);
        }

        public MvvmHelper.RelayCommand CancelCommand
        {
            get => new MvvmHelper.RelayCommand(Cancel);
        }

        /// <summary>
        /// NewName is backed by the newName field. Neither setter raises change notifications, so
        /// values should be set before the view binds.
        /// </summary>
        public string NewName
        {
            get => newName;
            set =>  this.newName = value;
        }

        public string LabelText
        {
            get => labelText;
            set => labelText = value;
        }
        public string Fullname
        {
            get => fullName;
            set => fullName = value;
        }


        #region actions
        /// <summary>
        /// When OnOk is set, closing is left to that callback; only the fallback path raises
        /// DialogClosing.
        /// </summary>
        protected virtual void Ok()
        {
            if (OnOk != null)
            {
                OnOk(this);
            } else
            {
                Close();
            }
        }

        protected virtual void Cancel()
        {
            if (OnCancel != null)
            {
                OnCancel(this);
            } else
            {
                Close();
            }
        }

        public Action<SetInstrumentNameViewModel> OnOk { get; set; }
        public Action<SetInstrumentNameViewModel> OnCancel { get; set; }

        public Action<SetInstrumentNameViewModel> OnCloseRequest { get; set; }
        #endregion actions

        public void Close()
        {
            DialogClosing?.Invoke(this, new EventArgs());
        }

        public void Show(IList<IDialogViewModel> collection)
        {
            collection.Add(this);
        }

        /// <summary>
        /// Fixed at construction from the constructor argument, which defaults to true.
        /// </summary>
        public bool IsModal { get; private set; }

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


        public event EventHandler DialogClosing;
    }
}
