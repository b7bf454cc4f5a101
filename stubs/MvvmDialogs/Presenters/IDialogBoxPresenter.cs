// Stand-in for the outside MVVM dialog library: shows a dialog view model of one type.
namespace MvvmDialogs.Presenters
{
    /// <summary>
    /// Shows a dialog box for a view model of type T. Registered in the application resources
    /// keyed by the view model type; Show runs synchronously and stores the outcome on the model.
    /// </summary>
    public interface IDialogBoxPresenter<T>
    {
        void Show(T vm);
    }
}
