using System.ComponentModel;

namespace com.daldator.eqall.windows.ViewModel
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the bound views.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
