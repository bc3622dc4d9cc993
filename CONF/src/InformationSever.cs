/*
 * Shows a status message in the main window from any thread by calling its DisplayInformation
 * synchronously on the window's dispatcher; MainWindow must be set first, and any failure is
 * swallowed.
 */
namespace CONF
{
    using System;

    internal static class InformationSever
    {
        public static MainWindow MainWindow { get; set; }

        public static void DisplayMessage(string msg, int timeout = 2, bool error = false)
        {
            try
            {
                MainWindow.Dispatcher.Invoke(new Action(() => MainWindow.DisplayInformation(msg, timeout, error)), new object[0]);
            }
            catch
            {
            }
        }
    }
}
