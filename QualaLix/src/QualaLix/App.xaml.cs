/*
 * Starts the WPF application as a single instance under a fixed en-GB culture and turns unhandled
 * exceptions into a text report on the desktop. Main sets the culture, checks for an earlier
 * instance, and only then hooks domain-wide exceptions, builds App and runs it. Both exception
 * handlers format the exception and its first inner exception, and each takes a fresh snapshot of
 * debug queue data with RecordStatusData. They then pass everything to WriteData, which adds
 * version, OS, .NET and assembly details, writes the file and shows a message box through the main
 * view model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Shell;
using QualaLix.Model;
using QualaLix.ViewModel;
using Utility;


namespace QualaLix
{	
	/// <summary>
	/// StatusData is static state shared by the two public calls, so RecordStatusData must run
	/// before WriteData; otherwise the report carries an empty or older snapshot.
	/// </summary>
	internal static class ReportLogGeneration
	{
		static string StatusData = string.Empty;

		public static void RecordStatusData() {
			StatusData = GetStatusData();
		}

		public static void WriteData(DateTime currentTime, string extraData = null, string exception = null, string innerExpection = null, string stack = null) {

			// Underscores stand in for colons, which Windows file names cannot contain, and the
			// timestamp resolves to whole seconds.
			string reportFileName = "QualaLix Report " + currentTime.ToString("yyyy_MM_dd HH_mm_ss") + ".txt";

            // Write un-handled exception report log
            StringBuilder builder = new StringBuilder();
            
            // The version comes from the entry assembly and is cut to Major.Minor.Build, dropping
            // the revision part.
            var version = Assembly.GetEntryAssembly().GetName().Version;
            builder.AppendLine("Test Bridge Version: " + $"{version.Major}.{version.Minor}.{version.Build}");
            builder.AppendLine("Date: " + currentTime.ToString("dd MMM yyyy HH:mm:ss"));
            builder.AppendLine("OS: " + HardwareDetails.OS());
            builder.AppendLine(".Net Versions");
            builder.AppendLine(HardwareDetails.GetVersionFromRegistry());
            // Optional sections are added only when their text is non-empty, each wrapped in start
            // and end markers and followed by a blank line.
            if(extraData != null && extraData.Length > 0) {
                builder.AppendLine("--User Entry Data Start--");
                builder.AppendLine(extraData);
                builder.AppendLine("--User Entry Data End--");
                builder.AppendLine();
            }

            if(exception != null && exception.Length > 0)
            {
                builder.AppendLine("--Exception Data Start--");
                builder.AppendLine(exception);
                builder.AppendLine("--Exception Data End--");
                builder.AppendLine();
            }

            if(innerExpection != null && innerExpection.Length > 0)
            {
                builder.AppendLine("--Inner Exception Data Start--");
                builder.AppendLine(innerExpection);
                builder.AppendLine("--Inner Exception Data End--");
                builder.AppendLine();
            }
            
            // The stack is tested only for null, so an empty stack string still produces an empty
            // marked section.
            if(stack != null)
            {
                builder.AppendLine("--Stack Data Start--");
                builder.AppendLine(stack);
                builder.AppendLine("--Stack Data End--");
                builder.AppendLine();
            }

            builder.AppendLine(GetAssemblyInformation());
            builder.AppendLine();
            builder.AppendLine(StatusData);
            builder.AppendLine();

            // FileMode.Create overwrites a report with the same name, so of two reports written
            // within the same second only the later one survives.
            using (var fs = new System.IO.FileStream(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\" + reportFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                using (var sw = new System.IO.StreamWriter(fs))
                {
                    sw.WriteLine(builder.ToString());
                }
            }

            var showErrDlg = "Written report log to the desktop with a filename of" + Environment.NewLine + reportFileName + Environment.NewLine + Environment.NewLine + "Please provide the file to Contoso Instruments";
            var messageBoxVM = new MessageBoxViewModel("", "") { Message = showErrDlg, Caption = "Report log written", Buttons = MessageBoxButton.OK, Image = MessageBoxImage.Information };
            // The message box relies on MainViewModel.Instance and its Dialogs, and it appears
            // only after the file has been written, so a failed write shows no message.
            messageBoxVM.Show(MainViewModel.Instance.Dialogs);
        }

        /// <summary>
        /// Lists the IDN entries and then the sequencer entries from the DebugQueue singleton, one
        /// ToString line each, between start and end markers.
        /// </summary>
        private static string GetStatusData()
        {
            StringBuilder data = new StringBuilder();
            data.AppendLine("--System IDNs Start--");
            
            foreach (var item in DebugQueue.Instance.GetIDNData())
            {
                data.AppendLine(item.ToString());    
            }

            data.AppendLine("--System IDNs End--");

            data.AppendLine("--System Sequencer Start--");
            foreach (var item in DebugQueue.Instance.GetData())
            {                
                data.AppendLine(item.ToString());
            }
            data.AppendLine("--System Sequencer End--");
 
            return data.ToString();
        }

        /// <summary>
        /// Reports the executing assembly's own version, then the name and version of every
        /// assembly recorded as referenced in its metadata.
        /// </summary>
        private static string GetAssemblyInformation()
        {
            StringBuilder data = new StringBuilder();
            data.AppendLine("--Executable Assembly Information Start--");
            data.AppendLine("GUI Version - " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);

            foreach (var item in System.Reflection.Assembly.GetExecutingAssembly().GetReferencedAssemblies())
            {
                data.AppendLine(string.Format("Name: {0} Ver: {1}", item.Name, item.Version));
            }

            data.AppendLine("--Executable Assembly Information End--");
            return data.ToString();
        }
	}

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        /// <summary>
        /// Identifier passed to SingleInstance to decide whether this launch is the first running
        /// instance.
        /// </summary>
        private const string Unique = "Global\\QualaLix";


        /// <summary>
        /// Primary App class that determines behaviour of the GUI after starting
        /// Checks if the application is already running, ensures other instances in start up will non-fatal close
        /// Forces cultural information to English - GB (only need to worry about english language conventions du jour)
        /// Allows tooltips to be shown on disabled controls
        /// Adds an active manual exception handler to this (main) thread - Writes an exception report on abort
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Core fix bug that appears if the installed Operating systems default language Culture.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CreateSpecificCulture("en-GB");
            // The default cultures cover threads created later; the current thread is set
            // separately because the defaults do not change a thread that already exists.
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CreateSpecificCulture("en-GB");
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-GB");
            Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("en-GB");

            // A later launch gets false here and Main simply returns, so no window or exception
            // handler is set up for it.
            if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
            {
                // Ensure disabled controls still show tooltips
                ToolTipService.ShowOnDisabledProperty.OverrideMetadata(
                         typeof(Control), new FrameworkPropertyMetadata(true));

                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-GB");

                // This is hooked before Run, so exceptions from any thread during the whole
                // application lifetime reach the report writer.
                AppDomain.CurrentDomain.UnhandledException += currentDomain_UnhandledException;

                var application = new App();
                application.InitializeComponent();
                // Run blocks until the application shuts down, and the SingleInstance cleanup runs
                // only after that.
                application.Run();

                // Allow single instance code to perform cleanup operations
                SingleInstance<App>.Cleanup();
            }
        }

        #region ISingleInstanceApp Members

        /// <summary>
        /// The incoming arguments are not read: the call only restores the main window from
        /// minimized, brings it to the front, and returns true.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            if (MainWindow.WindowState == WindowState.Minimized)
            {
				MainWindow.WindowState = WindowState.Normal;
            }

			MainWindow.Activate();
			return true;
        }

        #endregion

        /// <summary>
        /// Holds the TopLevelModel singleton fetched in OnStartup.
        /// </summary>
        private TopLevelModel mainModel;

        /// <summary>
        /// Catches exceptions on Main 'Thread'
        /// </summary>
        /// <param name="sender">Hive code call</param>
        /// <param name="e">Exception information</param>
        private static void currentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // With a debugger attached no report is written, and the exception is left to the
            // debugger.
            if (Debugger.IsAttached) return;

            var exception = (Exception)e.ExceptionObject;

            var builder = new StringBuilder();
            builder.AppendLine("Ex Target: " + exception.TargetSite?.ToString());
            builder.AppendLine("Ex Message: " + exception.Message);
            builder.AppendLine("Ex Source: " + exception.Source);

            var exceptionData = builder.ToString();
            string innerException = null;

            // Only the first level of inner exception is reported, and the builder is cleared and
            // reused for it.
            if(exception.InnerException != null)
            {
                builder.Clear();
                builder.AppendLine("InnerEx Target: " + exception.InnerException.TargetSite?.ToString());
                builder.AppendLine("InnerEx Message: " + exception.InnerException.Message);
                builder.AppendLine("InnerEx Source: " + exception.InnerException.Source);

                innerException = builder.ToString();
            }

            string stack = exception.StackTrace;
            
            // A fresh snapshot is recorded just before writing, so the report shows queue data
            // from the moment of failure.
            ReportLogGeneration.RecordStatusData();
            // No extra user data is passed, so the user-entry section is left out.
            ReportLogGeneration.WriteData(DateTime.Now, null, exceptionData, innerException, stack);
        }

        /// <summary>
        /// Catches exceptions raised on the dispatcher
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached) return;

            var builder = new StringBuilder();
            builder.AppendLine("Ex Target: " + e.Exception.TargetSite?.ToString());
            builder.AppendLine("Ex Message: " + e.Exception.Message);
            builder.AppendLine("Ex Source: " + e.Exception.Source);

            var exceptionData = builder.ToString();
            string innerException = null;

            // The text is built the same way as in currentDomain_UnhandledException, so both kinds
            // of failure produce reports in the same format.
            if(e.Exception.InnerException != null)
            {
                builder.Clear();
                builder.AppendLine("InnerEx Target: " + e.Exception.InnerException.TargetSite?.ToString());
                builder.AppendLine("InnerEx Message: " + e.Exception.InnerException.Message);
                builder.AppendLine("InnerEx Source: " + e.Exception.InnerException.Source);

                innerException = builder.ToString();
            }

            string stack = e.Exception.StackTrace;
            
            ReportLogGeneration.RecordStatusData();
            // e.Handled is left unchanged here, so WPF's usual handling of the exception continues
            // after the report is written.
            ReportLogGeneration.WriteData(DateTime.Now, null,  exceptionData, innerException, stack);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // An implicit style keyed by typeof(Window) does not reach subclasses such as
            // MainWindow, so making it the default Style for Window applies it to every window
            // type. FindResource throws if no such resource exists.
            FrameworkElement.StyleProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata { DefaultValue = FindResource(typeof(Window)) });
            this.mainModel = TopLevelModel.Instance;
        }
    }
}
