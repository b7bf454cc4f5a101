using System;
using System.Collections.Generic;
using System.Windows.Input;
using MvvmDialogs.ViewModels;
using MvvmHelper;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// Set-point entry for the selected channel of an instrument holder, opened by its soft keys.
    /// The value is sent back through the holder's Vset (primary) or Iset (secondary), and the
    /// increment steps it up or down.
    /// </summary>
    public class NumericInputViewModel : ObservableObject, IUserDialogViewModel
    {
        #region Private Members
        private readonly InstrumentHolderViewModel owner;
        private readonly bool primary;
        private string labelText;
        private double setPoint;
        private double increment;
        #endregion

        #region Constructor
        /// <param name="owner">The holder whose set point is edited.</param>
        /// <param name="primary">True for the primary set point (Vset), false for the secondary one (Iset).</param>
        /// <param name="isModal">Whether the dialog is shown modally.</param>
        public NumericInputViewModel(InstrumentHolderViewModel owner, bool primary, bool isModal = true)
        {
            this.owner = owner;
            this.primary = primary;
            IsModal = isModal;
        }
        #endregion

        #region Commands
        public ICommand IncreaseCommand
        {
            get { return new RelayCommand(IncreaseExecute); }
        }
        public ICommand DecreaseCommand
        {
            get { return new RelayCommand(DecreaseExecute); }
        }
        public ICommand ApplyCommand
        {
            get { return new RelayCommand(ApplyExecute); }
        }
        public ICommand OkCommand
        {
            get { return new RelayCommand(OkExecute); }
        }
        public ICommand CancelCommand
        {
            get { return new RelayCommand(RequestClose); }
        }

        private void IncreaseExecute()
        {
            SetPoint = SetPoint + Increment;
        }

        private void DecreaseExecute()
        {
            SetPoint = SetPoint - Increment;
        }

        /// <summary>
        /// Sends the set point to the instrument, then shows the value the instrument holds.
        /// </summary>
        private void ApplyExecute()
        {
            if (primary)
            {
                owner.Vset = SetPoint;
                SetPoint = owner.Vset;
            }
            else
            {
                owner.Iset = SetPoint;
                SetPoint = owner.Iset;
            }
        }

        /// <summary>
        /// Sends the set point and hands over to OnClose; without OnClose the dialog just closes.
        /// </summary>
        private void OkExecute()
        {
            ApplyExecute();
            if (OnClose != null)
                OnClose(this);
            else
                Close();
        }
        #endregion

        #region Properties
        public Action<NumericInputViewModel> OnClose { get; set; }

        public Action<NumericInputViewModel> OnCloseRequest { get; set; }

        public string LabelText
        {
            get { return labelText; }
            set
            {
                labelText = value;
                RaisePropertyChanged("LabelText");
            }
        }

        /// <summary>
        /// The units shown beside the value, from the soft key that opened the dialog.
        /// </summary>
        public string Units
        {
            get { return primary ? owner.SoftKey1Unit : owner.SoftKey2Unit; }
        }

        public double SetPoint
        {
            get { return setPoint; }
            set
            {
                setPoint = value;
                RaisePropertyChanged("SetPoint");
            }
        }

        public double Increment
        {
            get { return increment; }
            set
            {
                increment = value;
                RaisePropertyChanged("Increment");
            }
        }
        #endregion

        #region IUserDialogViewModel
        public void Close()
        {
            DialogClosing?.Invoke(this, new EventArgs());
        }

        public void Show(IList<IDialogViewModel> collection)
        {
            collection.Add(this);
        }

        public bool IsModal { get; private set; }

        /// <summary>
        /// Uses OnCloseRequest when it is set; otherwise the dialog closes itself.
        /// </summary>
        public virtual void RequestClose()
        {
            if (OnCloseRequest != null)
                OnCloseRequest(this);
            else
                Close();
        }

        public event EventHandler DialogClosing;
        #endregion
    }
}
