/*
 * Holds one value of type T for binding. The Value setter checks with the static object Equals
 * before it stores and notifies under the name "Value". Access is stored alongside and never
 * raises an event.
 */
using System;
using System.ComponentModel;

namespace CONF
{
    /// <summary>
    /// A value wrapper that raises PropertyChanged only when the value actually changes.
    /// </summary>
    public class NotifiableValue<T> : INotifyPropertyChanged
    {
        T t_Value;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public Accesses Access { get; set; }

        public T Value
        {
            get { return t_Value; }
            set
            {
                // Two nulls count as equal, so assigning null over null raises no event.
                if (!Equals(t_Value, value))
                {
                    t_Value = value;
                    this.RaisePropertyChanged("Value");
                }
            }
        }
    }
}
