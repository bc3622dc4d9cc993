/*
 * Raises a bubbling DataChanged routed event on the application's main window, with the window as
 * its source; the event is registered on DataChangeObject.
 */
using System;
using System.Windows;

namespace AnybusConfig.Services
{
    public static class DataChangeService
    {
        public static void RaiseDataChanged()
        {
            // Invoke runs the raise on the UI thread and blocks the caller until it finishes.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var win = Application.Current.MainWindow;
                RoutedEventArgs args = new RoutedEventArgs(DataChangeObject.DataChangedEvent, win);
                win.RaiseEvent(args);
            }));
        }
    }

    public sealed class DataChangeObject : DependencyObject
    {
        public static readonly RoutedEvent DataChangedEvent = EventManager.RegisterRoutedEvent(
       "DataChanged",
       RoutingStrategy.Bubble,
       typeof(RoutedEventHandler),
       typeof(DataChangeObject));
    }
}
