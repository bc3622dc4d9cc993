/*
 * Generic ICommand that passes CanExecute and Execute on to delegates given at construction,
 * casting the object parameter to T, and reports changes of a bindable Visibility through
 * INotifyPropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace DelegateCommand
{
    /// <summary>
    /// CanExecuteChanged is raised only by RaiseCanExecuteChanged. The visibility is kept as a plain
    /// int so that the classes holding commands load without WPF's assemblies.
    /// </summary>
    public class DelegateCommand<T> : ICommand, INotifyPropertyChanged
    {
        private readonly Action<T> execute;
        private readonly Func<T, bool> canExecute;
        private int visibility;

        public event EventHandler CanExecuteChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public string Text { get; set; }

        public Visibility Visibility
        {
            // A new command holds 0, which casts to Visibility.Visible.
            get { return (Visibility)visibility; }
            set
            {
                // Setting the same value again raises nothing.
                if (visibility != (int)value)
                {
                    visibility = (int)value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Visibility"));
                }
            }
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate this is always true; a parameter that is not a T makes the cast
            // throw, and so does null when T is a value type.
            return canExecute == null || canExecute((T)parameter);
        }

        public void Execute(object parameter)
        {
            execute((T)parameter);
        }
    }
}
