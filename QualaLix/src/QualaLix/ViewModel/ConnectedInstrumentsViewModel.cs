/*
 * Shows progress while the application checks its ports for connected instruments. The constructor
 * resets the shared model's progress and messages, subscribes to its PropertyChanged, and starts a
 * one-second timer; the first tick stops the timer and runs
 * MainViewModel.Instance.CheckPortsOnStartUp on a new thread. Model changes to CheckPortsMessages
 * and CheckPortsProgress are relayed as Messages and Progress, and FlagPortsUpdated clears
 * Checking. The reset and subscription always use TopLevelModel.Instance, while PortNames reads
 * the model passed in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using MvvmDialogs.ViewModels;
using MvvmHelper;

namespace QualaLix.ViewModel
{
    public class ConnectedInstrumentsViewModel : ObservableObject, IUserDialogViewModel
    {

        public ConnectedInstrumentsViewModel(bool isModal = true) : this(Model.TopLevelModel.Instance)
        {
            IsModal = isModal;
        }

        /// <summary>
        /// Starts true and becomes false only on FlagPortsUpdated; nothing sets it back.
        /// </summary>
        private bool checking = true;

        private Model.TopLevelModel mainModel;

        /// <summary>
        /// A DispatcherTimer ticks on the dispatcher thread that created it.
        /// </summary>
        private readonly DispatcherTimer startChecksTimer = new DispatcherTimer();

        public ConnectedInstrumentsViewModel(Model.TopLevelModel pMainModel)
        {
            Model.TopLevelModel.Instance.CheckPortsProgress = 0;
            Model.TopLevelModel.Instance.CheckPortsMessages = "";
            mainModel = pMainModel;
            Model.TopLevelModel.Instance.PropertyChanged += Instance_PropertyChanged;
            startChecksTimer.Tick += StartChecksTimer_Tick;
            startChecksTimer.Interval = new TimeSpan(0, 0, 1);
            startChecksTimer.Start();
        }

        private void Instance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "CheckPortsMessages":
                    RaisePropertyChanged(nameof(Messages));
                    break;
                case "CheckPortsProgress":
                    RaisePropertyChanged(nameof(Progress));
                    break;
                case "FlagPortsUpdated":
                    checking = false;
                    RaisePropertyChanged(nameof(Checking));
                    break;
                default:
                    // Not required
                    break;
            }
        }

        /// <summary>
        /// Stopping first makes the check start once, not every second.
        /// </summary>
        private void StartChecksTimer_Tick(object sender, EventArgs e)
        {
            startChecksTimer.Stop();
            CheckPorts();
        }

        public RelayCommand CancelCommand
        {
            get { return new RelayCommand(CancelExecute, CanCancelExecute); }
        }

        public Action<ConnectedInstrumentsViewModel> OnCloseRequest { get; set; }

        public ObservableCollection<Model.PortInterfaceBase> PortNames
        {
            get { return mainModel.ComPortsAll; }
        }

        /// <summary>
        /// Reads straight from the shared model; the value changes only through the model, and this
        /// view model relays the notification.
        /// </summary>
        public int Progress
        {
            get { return Model.TopLevelModel.Instance.CheckPortsProgress; }
        }

        public string Messages
        {
            get { return Model.TopLevelModel.Instance.CheckPortsMessages; }
        }

        public bool Checking
        {
            get { return checking; }
        }

        private void CancelExecute()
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

        private bool CanCancelExecute()
        {
            return true;
        }

        public void Close()
        {
            // A closed dialog no longer follows the shared model.
            Model.TopLevelModel.Instance.PropertyChanged -= Instance_PropertyChanged;
            if (DialogClosing != null)
            {
                DialogClosing(this, new EventArgs());
            }
        }

        public void Show(IList<IDialogViewModel> collection)
        {
            collection.Add(this);
        }

        /// <summary>
        /// The thread is not marked as background, so it keeps the process alive until the check
        /// finishes; nothing waits for it here.
        /// </summary>
        public void CheckPorts()
        {
            var thread = new System.Threading.Thread(() =>
           {
               MainViewModel.Instance.CheckPortsOnStartUp();
           });
            thread.Start();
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
