using MvvmHelper;
using System;
using System.Threading;
using MvvmDialogs.ViewModels;
using System.ComponentModel;
using System.Windows.Threading;
using QualaLix.Model;
using System.Collections.Generic;
using System.Windows;
using QualaLix.ViewModel;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// Progress dialog for the serial port scan. It reads progress and messages from the shared
    /// model and closes itself once the model reports that the ports were updated.
    /// </summary>
    public class PortCheckerViewModel : ObservableObject, IUserDialogViewModel, IDialogViewModel
    {
        DispatcherTimer startChecksTimer = new DispatcherTimer(); //Used to give some time for the progress bar to update

        public PortCheckerViewModel(bool isModal = true)
        {
            IsModal = isModal;

            // The handler is attached to the singleton model and detached in Close, so the model
            // lets go of this instance once the dialog closes.
            TopLevelModel.Instance.PropertyChanged += Instance_PropertyChanged;

            startChecksTimer.Tick += StartChecksTimer_Tick;
            // One second lets the dialog and progress bar render before the scan begins.
            startChecksTimer.Interval = new TimeSpan(0, 0, 1);
            startChecksTimer.Start();
        }

        private void Instance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {

                case "CheckPortsMessages":
                    // Model notifications are relayed under this view model's own property names
                    // so the bindings on Progress and Messages refresh.
                    RaisePropertyChanged("Messages");
                    break;

                case "CheckPortsProgress":
                    RaisePropertyChanged("Progress");
                    break;

                case "FlagPortsUpdated":
                    // The notification may arrive on the scan thread, so Close is marshalled to
                    // the UI thread; Invoke blocks the raising thread until Close completes.
                    Application.Current.Dispatcher.Invoke(() => { 
                        Close();
                    });
                    break;
            }
        }

        /// <summary>
        /// Starts the continuous checking of the ports
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void StartChecksTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first so the scan is started exactly once.
            startChecksTimer.Stop();
            CheckPorts();
        }

        public Action<PortCheckerViewModel> OnCloseRequest { get; set; }

        public int Progress
        {
            get { return TopLevelModel.Instance.CheckPortsProgress; }
        }

        public string Messages
        {
            get { return TopLevelModel.Instance.CheckPortsMessages; }
        }

        /// <summary>
        /// Closes the dialog.
        /// </summary>
        public void Close()
        {
            TopLevelModel.Instance.PropertyChanged -= Instance_PropertyChanged;
            //Raise the close event
            if (this.DialogClosing != null)
            {
                this.DialogClosing(this, new EventArgs());
            }
        }

        /// <summary>
        /// A shortcut method to add this IDialogViewModel instance to the specified collection.
        /// </summary>
        public void Show(IList<IDialogViewModel> collection)
        {
            collection.Add(this);
        }

        /// <summary>
        /// Starts the check to see which instruments are on the possible serial ports.
        /// Do it on a seperate thread so that the interface stays updated
        /// </summary>
        public void CheckPorts()
        {
            // The scan runs on a foreground thread, so an unfinished scan keeps the process alive
            // until it ends.
            Thread checkThread = new Thread(delegate()
            {
                MainViewModel.Instance.CheckPortsOnStartUp();
            });

            checkThread.Start();
        }

        #region IUserDialogViewModel
        //
        // Summary:
        //     Gets a value indicating whether a dialog will be shown modally or modeless.
        public bool IsModal
        {
            get;
            private set;
        }

        //
        // Summary:
        //     This method will be called when a user request to close the dialog. Current
        //     view model is expected to specify whether the dialog can be closed.
        public virtual void RequestClose()
        {
            if (OnCloseRequest != null)
            {
                OnCloseRequest(this);
            }
            else
            {
                Close();
            }
        }

        //
        // Summary:
        //     This event has to be triggered when you want to close an user dialog.
        public event EventHandler DialogClosing;
        #endregion
    }
}
