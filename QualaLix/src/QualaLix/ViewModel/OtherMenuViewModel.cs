using System;
using QualaLix.Model;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// Soft-key menu dialog, used when the instrument's definition does not ask for help
    /// (ShowHelp false).
    /// </summary>
    public class OtherMenuViewModel : OtherMenuViewModelBase
    {
        public OtherMenuViewModel(InstrumentBase instrumentBase, ShowControls showControls, bool isModal = true)
            : base(instrumentBase, showControls, isModal)
        {
        }

        public Action<OtherMenuViewModel> OnCloseRequest { get; set; }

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
