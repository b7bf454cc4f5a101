/*
 * Holds the top-level model for a channel picker, using the shared instance by default or the one
 * passed to the constructor.
 */
using MvvmHelper;
using QualaLix.Model;

namespace QualaLix.ViewModel
{
    public class ChannelPickerViewModel : ObservableObject
    {
        private TopLevelModel mainModel;

        public ChannelPickerViewModel() : this(TopLevelModel.Instance)
        {
        }

        public ChannelPickerViewModel(TopLevelModel pMainModel)
        {
            mainModel = pMainModel;
        }
    }
}
