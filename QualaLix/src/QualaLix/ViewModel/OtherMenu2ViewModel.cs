using System;
using System.Windows.Input;
using Instrument;
using MvvmHelper;
using QualaLix.Model;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// Soft-key menu dialog with help, used when the instrument's definition sets ShowHelp. Besides
    /// the soft keys it lists each key's examples (SelectedSoftKey.ExampleList), and a chosen
    /// example can be sent as written.
    /// </summary>
    public class OtherMenu2ViewModel : OtherMenuViewModelBase
    {
        private Example selectedExample;

        public OtherMenu2ViewModel(InstrumentBase instrumentBase, ShowControls showControls, bool isModal = true)
            : base(instrumentBase, showControls, isModal)
        {
        }

        public Action<OtherMenu2ViewModel> OnCloseRequest { get; set; }

        public Example SelectedExample
        {
            get { return selectedExample; }
            set
            {
                selectedExample = value;
                RaisePropertyChanged("SelectedExample");
            }
        }

        public ICommand SendExample
        {
            get { return new RelayCommand(SendExampleExecute, CanSendExampleExecute); }
        }

        /// <summary>
        /// An example that ends with "?" is a query, and its reply is shown.
        /// </summary>
        private void SendExampleExecute()
        {
            string command = SelectedExample.Command.Trim();
            Send(command, command.EndsWith("?"));
        }

        private bool CanSendExampleExecute()
        {
            return SelectedExample != null && !string.IsNullOrEmpty(SelectedExample.Command) && instrumentBase.Connected;
        }

        /// <summary>
        /// Uses OnCloseRequest when it is set; otherwise the dialog closes itself.
        /// </summary>
        public override void RequestClose()
        {
            if (OnCloseRequest != null)
                OnCloseRequest(this);
            else
                Close();
        }
    }
}
