/*
 * Base for view models: OnPropertyChanged tells bound views, if any subscribe, to reread the named
 * property.
 */
using System.ComponentModel;

namespace ObveRio.ViewModel
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
