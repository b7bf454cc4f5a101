using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace UtilityClasses
{
    /// <summary>
    /// Helpers for the state of the user interface.
    /// </summary>
    public static class UIServices
    {
        /// <summary>
        /// Shows the wait cursor until the UI thread is idle again, that is until the work the
        /// caller is doing on it has finished.
        /// </summary>
        public static void SetBusyState()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => Mouse.OverrideCursor = null));
        }
    }
}
