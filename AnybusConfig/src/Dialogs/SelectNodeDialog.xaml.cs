using System.Collections;
using System.Windows;

namespace AnybusConfig.Dialogs
{
    /// <summary>
    /// Lets the user pick one template from List; SelectedItem is the pick after OK.
    /// </summary>
    public partial class SelectNodeDialog : Window
    {
        public SelectNodeDialog()
        {
            InitializeComponent();
        }

        public IEnumerable List
        {
            get { return listBox.ItemsSource; }
            set { listBox.ItemsSource = value; }
        }

        public object SelectedItem
        {
            get { return listBox.SelectedItem; }
        }

        void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
