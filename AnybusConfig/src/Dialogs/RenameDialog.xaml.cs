/*
 * Dialog that edits a name in a text box; OK sets DialogResult to true, which makes WPF close the
 * window.
 */
using System.Windows;

namespace ZALREVO.Dialogs
{
    public partial class RenameDialog : Window
    {
        public RenameDialog()
        {
            InitializeComponent();
        }

        public string Rename
        {
            get { return renameBox.Text; }
            set { renameBox.Text = value; }
        }

        void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
