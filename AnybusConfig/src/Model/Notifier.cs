/*
 * Base class that lets derived models raise PropertyChanged for a named property, doing nothing
 * while no handler is attached.
 */
using System.ComponentModel;

namespace AnybusConfig.Model
{
    public class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
