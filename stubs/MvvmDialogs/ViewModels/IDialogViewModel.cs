// Stand-in for the outside MVVM dialog library: the marker every dialog view model carries.
namespace MvvmDialogs.ViewModels
{
    /// <summary>
    /// A view model that is shown as a dialog by adding it to a collection bound with
    /// <see cref="DialogBehavior"/>.
    /// </summary>
    public interface IDialogViewModel
    {
    }
}
