using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Instrument;
using MvvmDialogs.ViewModels;
using MvvmHelper;
using QualaLix.Model;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// Shared base of the two soft-key menu dialogs. It lists the Menu or Settings section of the
    /// instrument's definition as a tree of submenus and soft keys. A chosen soft key sends its
    /// command, with the channel and the parameter when it takes them, and a query shows the
    /// instrument's reply.
    /// </summary>
    public abstract class OtherMenuViewModelBase : ObservableObject, IUserDialogViewModel
    {
        #region Private Members
        protected readonly InstrumentBase instrumentBase;
        private readonly ShowControls showControls;
        private ISettingsItem selectedItem;
        private int selectedChannel;
        private string parameter = "";
        private string reply = "";
        #endregion

        #region Constructor
        /// <param name="instrumentBase">The instrument the commands go to.</param>
        /// <param name="showControls">Which section of the definition is listed.</param>
        /// <param name="isModal">Whether the dialog is shown modally.</param>
        protected OtherMenuViewModelBase(InstrumentBase instrumentBase, ShowControls showControls, bool isModal)
        {
            this.instrumentBase = instrumentBase;
            this.showControls = showControls;
            IsModal = isModal;
            // The channel starts as the one selected in the instrument holder.
            selectedChannel = (int)instrumentBase.SelectedChannel;
        }
        #endregion

        #region Commands
        public ICommand SendCommand
        {
            get { return new RelayCommand(SendExecute, CanSendExecute); }
        }
        public ICommand CloseCommand
        {
            get { return new RelayCommand(RequestClose); }
        }

        /// <summary>
        /// With SendChannel the command's format takes the channel as {0} and the parameter as
        /// {1}; otherwise the parameter is {0}. Trailing spaces left by an empty parameter are
        /// trimmed.
        /// </summary>
        private void SendExecute()
        {
            SoftKey softKey = SelectedSoftKey;
            string command;
            if (softKey.SendChannel)
                command = string.Format(softKey.Command, SelectedChannel, Parameter);
            else
                command = string.Format(softKey.Command, Parameter);
            Send(command.Trim(), softKey.Query);
        }

        private bool CanSendExecute()
        {
            return SelectedSoftKey != null && SelectedSoftKey.CanExecute && instrumentBase.Connected;
        }
        #endregion

        #region Properties
        public string Title
        {
            get { return $"{instrumentBase.Name} {showControls}"; }
        }

        /// <summary>
        /// The top-level submenus of the section; each lists its Children, submenus before soft keys.
        /// </summary>
        public IEnumerable<ISettingsItem> Items
        {
            get { return showControls == ShowControls.Menu ? instrumentBase.InstrumentSettings.Menu : instrumentBase.InstrumentSettings.Settings; }
        }

        /// <summary>
        /// The item picked in the tree. Only a soft key can be sent.
        /// </summary>
        public ISettingsItem SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                Reply = "";
                RaisePropertyChanged("SelectedItem");
                RaisePropertyChanged("SelectedSoftKey");
                RaisePropertyChanged("HasChannel");
                RaisePropertyChanged("HasParameter");
                RaisePropertyChanged("Options");
            }
        }

        public SoftKey SelectedSoftKey
        {
            get { return selectedItem as SoftKey; }
        }

        public bool HasChannel
        {
            get { return SelectedSoftKey != null && SelectedSoftKey.SendChannel; }
        }

        public bool HasParameter
        {
            get { return SelectedSoftKey != null && SelectedSoftKey.NumParams > 0; }
        }

        /// <summary>
        /// The values a list parameter can take.
        /// </summary>
        public List<string> Options
        {
            get { return SelectedSoftKey?.Options; }
        }

        public List<int> ChannelNumbers
        {
            get { return instrumentBase.Channels.Select(p => p.Number).ToList(); }
        }

        public int SelectedChannel
        {
            get { return selectedChannel; }
            set
            {
                selectedChannel = value;
                RaisePropertyChanged("SelectedChannel");
            }
        }

        public string Parameter
        {
            get { return parameter; }
            set
            {
                parameter = value;
                RaisePropertyChanged("Parameter");
            }
        }

        /// <summary>
        /// The reply to the last query, or the error if sending failed.
        /// </summary>
        public string Reply
        {
            get { return reply; }
            set
            {
                reply = value;
                RaisePropertyChanged("Reply");
            }
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Sends a command, or a query whose reply is shown.
        /// </summary>
        protected void Send(string command, bool query)
        {
            try
            {
                if (query)
                {
                    Reply = instrumentBase.SendQueryLocked(command);
                }
                else
                {
                    instrumentBase.SendCommand(command);
                    Reply = "";
                }
            }
            catch (Exception ex)
            {
                Reply = ex.Message;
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

        public abstract void RequestClose();

        public event EventHandler DialogClosing;
        #endregion
    }
}
