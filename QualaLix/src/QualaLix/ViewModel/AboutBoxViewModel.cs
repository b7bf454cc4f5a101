/*
 * Backs an About dialog that shows the entry assembly's version and the desktop platform, with an
 * OK action and a report action. NewAboutBox fills in both values, wires callbacks that close the
 * dialog or open the issue report dialog, and adds the view model to the main view model's dialog
 * collection. Ok and RequestClose use their callbacks when set and fall back to Close, which
 * raises DialogClosing for whoever listens.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using MvvmDialogs.ViewModels;
using MvvmHelper;
using QualaLix.ReportLogHelpers;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// "About" box
    /// </summary>
    public class AboutBoxViewModel : ObservableObject, IUserDialogViewModel
    {
        public AboutBoxViewModel(bool isModal = true)
        {
            IsModal = isModal;
        }
        private string version;
        public string Version { get { return version; } set { { version = value; RaisePropertyChanged("Version"); } } }

        private string platform;
        public string Platform { get { return platform; } set { { platform = value; RaisePropertyChanged("Platform"); } } }

        /// <summary>
        /// Each read builds a new RelayCommand bound to Ok, as GenerateReportCommand does for
        /// GenerateReport.
        /// </summary>
        public RelayCommand OkCommand { get { return new RelayCommand(this.Ok); } }

        public RelayCommand GenerateReportCommand { get { return new RelayCommand(this.GenerateReport); } }

        public Action<AboutBoxViewModel> OnOk { get; set; }

        public Action<AboutBoxViewModel> OnCloseRequest { get; set; }

        public Action<AboutBoxViewModel> OnGenerateReport { get; set; }

        public string GenerateReportTitle { get { return "Generate Report"; } } 

        public static void NewAboutBox(MainViewModel mainVM)
        {
            string v = "";
            try
            {
                // Any failure while reading the version, such as a null entry assembly, is caught
                // below and replaced with a fixed message, so the dialog still opens.
                Version aboutVersion = Assembly.GetEntryAssembly().GetName().Version;
                
                v = String.Format("{0}.{1}.{2}", aboutVersion.Major, aboutVersion.Minor, aboutVersion.Build);
            }
            catch
            {
                v = "Can't read assembly";
            }
            // get the desktop platform
            string p = MainViewModel.Instance.Platform;
            // create and display the dialog
            new AboutBoxViewModel(true)
            {
                IsModal = true,
                Version = v,
                Platform = p,
                OnOk = sender =>
                {
                     sender.Close();
                },
                OnCloseRequest = sender =>
                {
                    sender.Close();
                },
                OnGenerateReport = sender =>
                {
                    // The report dialog is added to the same dialog collection, and the About box
                    // stays open behind it.
                    ReportIssueViewModel.ReportIssue(mainVM.Dialogs);
                }
            }
            .Show(mainVM.Dialogs);
        }

        protected virtual void Ok()
        {
            if (OnOk != null)
                OnOk(this);
            else
                Close();
        }

        /// <summary>
        /// With no OnGenerateReport callback this does nothing, unlike Ok and RequestClose, which
        /// fall back to Close.
        /// </summary>
        protected virtual void GenerateReport()
        {
            if (OnGenerateReport != null)
                OnGenerateReport(this);
        }

        public void Close()
        {
            if (DialogClosing != null)
                DialogClosing(this, new EventArgs());
        }

        /// <summary>
        /// Showing is only adding to the collection; the dialog host bound to that list displays
        /// it.
        /// </summary>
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
