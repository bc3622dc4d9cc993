/*
 * Modal dialog that shows a message with button captions chosen by the caller. Each static Show
 * method builds an instance, sets owner, title and text, labels the buttons, blocks in ShowDialog,
 * and then reads the result field that the click handlers set.
 */
using System.Windows;

namespace GCSP.Dialogs
{
    /// <summary>
    /// Message box with own button texts. The result is true for Yes/OK, false for No and null for
    /// Cancel or closing the window.
    /// </summary>
    public partial class MessageDialog : Window
    {
        /// <summary>
        /// Stays null unless a Yes or No click sets it, so any other way of closing returns null.
        /// </summary>
        bool? result;

        MessageDialog(Window owner, string message, string title)
        {
            InitializeComponent();
            Owner = owner;
            Title = title;
            messageText.Text = message;
        }

        public static bool? ShowYNC(Window owner, string message, string title, string yes, string no, string cancel)
        {
            var dlg = new MessageDialog(owner, message, title);
            dlg.yesBtn.Content = yes;
            dlg.noBtn.Content = no;
            dlg.cancelBtn.Content = cancel;
            dlg.ShowDialog();
            return dlg.result;
        }

        public static bool? ShowOC(Window owner, string message, string title, string ok, string cancel)
        {
            var dlg = new MessageDialog(owner, message, title);
            dlg.yesBtn.Content = ok;
            // With No collapsed, this dialog can only return true or null.
            dlg.noBtn.Visibility = Visibility.Collapsed;
            dlg.cancelBtn.Content = cancel;
            dlg.ShowDialog();
            return dlg.result;
        }

        void Yes_Click(object sender, RoutedEventArgs e)
        {
            result = true;
            Close();
        }

        void No_Click(object sender, RoutedEventArgs e)
        {
            result = false;
            Close();
        }
    }
}
