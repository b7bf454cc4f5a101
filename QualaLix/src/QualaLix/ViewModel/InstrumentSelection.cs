using MvvmHelper;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// The tick box of one instrument slot in the sequence run panel: whether the sequences of
    /// that instrument take part in Run, Pause and Stop.
    /// </summary>
    public class InstrumentSelection : ObservableObject
    {
        private bool isChecked;

        public InstrumentSelection(InstrumentHolderViewModel holder)
        {
            Holder = holder;
        }

        /// <summary>
        /// The slot's holder, for its Name and Connected state.
        /// </summary>
        public InstrumentHolderViewModel Holder { get; private set; }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }
    }
}
