/*
 * Event data reporting, through IsValid, whether a view-model UI validation passed.
 */
using System;

namespace QualaLix.ViewModel
{
    public class ViewModelUIValidationEventArgs : EventArgs
    {
        public bool IsValid { get; set; }

        public ViewModelUIValidationEventArgs(Boolean valid)
        {
            IsValid = valid;
        }
    }
}
