using MvvmDialogs.ViewModels;
using MvvmHelper;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using QualaLix;

namespace QualaLix.ReportLogHelpers
{
    public static class IssueManager
    {
        public static void ReportIssue(System.Collections.ObjectModel.ObservableCollection<IDialogViewModel> dialogs)
        {
            ReportIssueViewModel.ReportIssue(dialogs);
        }
    }

    /// <summary>
    /// View model for the report dialog. Closing is signalled only by raising DialogClosing; the
    /// hosting dialog collection reacts to that event.
    /// </summary>
    public class ReportIssueViewModel : ObservableObject, IUserDialogViewModel, IDialogViewModel
    {
        private string userMessage;
        public ReportIssueViewModel(bool isModal = true)
        {
            IsModal = isModal;
        }

        public RelayCommand GenerateReportCommand
        {
            // A new command instance is built on every read of the property.
            get { return new RelayCommand(GenerateReport); }
        }

        public RelayCommand CancelCommand
        {
            get { return new RelayCommand(Close); }
        }

        public Action<ReportIssueViewModel> OnCloseRequest { get; set; }

        public Action<ReportIssueViewModel> OnGenerateReport { get; set; }

        public string GenerateReportTitle
        {
            get { return "Generate Report"; }
        }

        public string UserMessage 
        {   get { return userMessage; }
            set { userMessage = value; RaisePropertyChanged( "UserMessage"); }
        }

        /// <summary>
        /// Records the current status data and shows a dialog for reporting an issue.
        /// </summary>
        public static void ReportIssue(System.Collections.ObjectModel.ObservableCollection<IDialogViewModel> dialogs)
        {

            // The time is taken before the dialog opens, so the saved report carries the moment
            // the status snapshot was recorded rather than when the user submitted the note.
            DateTime now = DateTime.Now;
            // The status snapshot is recorded now, while the state being reported is still
            // current; the user's note is joined to it later in WriteData.
            ReportLogGeneration.RecordStatusData();

            var report_issue = new ReportIssueViewModel(true)
            {
                OnGenerateReport = new Action<ReportIssueViewModel>((sender) =>
                {
                    // Only the capture time and the user's note are supplied; the remaining three
                    // arguments are passed as null.
                    ReportLogGeneration.WriteData(now, sender.UserMessage, null, null, null);
                    sender.Close();
                }),

                OnCloseRequest = new Action<ReportIssueViewModel>((sender) => sender.Close()),
            };
            // Adding to the collection is what makes the dialog appear; this call returns at once
            // without waiting for the user.
            report_issue.Show(dialogs);
        }

        protected virtual void GenerateReport()
        {
            if (OnGenerateReport != null)
            {
                OnGenerateReport(this);
            }

            Close();
        }

        protected virtual void Cancel()
        {
            if (OnCloseRequest != null)
            {
                OnCloseRequest(this);
            }

            Close();
        }

        /// <summary> 
        /// Closes the dialog.
        /// </summary> 
        public void Close()
        {
            //Raise the close event
            if (DialogClosing != null)
            {
                // With no subscribers this does nothing, so calling Close before the dialog is
                // shown has no effect.
                DialogClosing(this, new EventArgs());
            }
        }

        /// <summary> 
        /// A shortcut method to add this IDialogViewModel instance to the specified collection. 
        /// </summary> 
        public void Show(IList<IDialogViewModel> collection)
        {
            collection.Add(this);
        }

        #region IUserDialogViewModel
        //
        // Summary:
        //     Gets a value indicating whether a dialog will be shown modally or modeless.
        public bool IsModal { get; private set; }

        //
        // Summary:
        //     This method will be called when a user request to close the dialog. Current
        //     view model is expected to specify whether the dialog can be closed.
        public virtual void RequestClose()
        {
            // When OnCloseRequest is set, it decides whether the dialog closes; otherwise the
            // dialog closes immediately.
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
