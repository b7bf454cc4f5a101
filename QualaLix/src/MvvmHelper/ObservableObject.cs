using System.ComponentModel;

namespace MvvmHelper
{
    /// <summary>
    /// Base of the models and view models: raises PropertyChanged for a named property. It may be
    /// raised from any thread; WPF binding marshals the change to the UI thread itself.
    /// </summary>
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
