/*
 * Base for view models that raise PropertyChanged. NotifyPropertyChanged takes the calling
 * property's name automatically, while NotifyDependentPropertyChanged needs the affected
 * property's name passed in.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DalbeTra.Ui.ViewModels
{
    public abstract class BaseViewModel: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void NotifyDependentPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
