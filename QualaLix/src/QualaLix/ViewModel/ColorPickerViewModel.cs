/*
 * Backs a colour choice dialog with OK and Cancel commands and a SelectedColour that raises change
 * notification on every set. Ok, Cancel and RequestClose each call their own callback when one is
 * set and otherwise fall back to Close, which raises DialogClosing. Show only adds the view model
 * to the dialog collection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using MvvmDialogs.ViewModels;
using MvvmHelper;

namespace QualaLix.ViewModel
{
    public class ColorPickerViewModel : ObservableObject, IUserDialogViewModel
    {
        public ColorPickerViewModel(bool isModal = true)
        {
            IsModal = isModal;
        }

        public RelayCommand OkCommand
        {
            get { return new RelayCommand(Ok); }
        }

        public Action<ColorPickerViewModel> OnOk { get; set; }

        public RelayCommand CancelCommand
        {
            get { return new RelayCommand(Cancel); }
        }

        public Action<ColorPickerViewModel> OnCancel { get; set; }

        public Action<ColorPickerViewModel> OnCloseRequest { get; set; }

        /// <summary>
        /// Starts as opaque black until the view or caller sets another colour.
        /// </summary>
        private Color selectedColour = Color.FromRgb(0, 0, 0);
        public Color SelectedColour { 
            get { return selectedColour; } 
            // Notifies even when the new colour equals the old one.
            set { selectedColour = value; RaisePropertyChanged("SelectedColour"); }
        }

        protected virtual void Ok()
        {
            if (OnOk != null)
                OnOk(this);
            else
                Close();
        }

        /// <summary>
        /// The caller reads SelectedColour in OnOk; OnCancel gets the same instance, so nothing
        /// here undoes a changed colour.
        /// </summary>
        protected virtual void Cancel()
        {
            if (OnCancel != null)
                OnCancel(this);
            else
                Close();
        }

        public void Close()
        {
            if (DialogClosing != null)
                DialogClosing(this, new EventArgs());
        }

        public void Show(IList<IDialogViewModel> collection)
        {
            collection.Add(this);
        }

        public bool IsModal { get; private set; }

        public virtual void RequestClose()
        {
            if (OnCloseRequest != null)
                OnCloseRequest(this);
            else
                Close();
        }

        public event EventHandler DialogClosing;
    }
}
