/*
 * A modal picker over template commands: the caller assigns ItemsSource, shows the dialog, and
 * reads SelectedCmd once it returns true.
 */
using System.Collections;
using System.Windows;

namespace CONF.Dialogs
{
    /// <summary>
    /// 从模板中选择指令
    /// </summary>
    public partial class SelectCmdDialog : Window
    {
        public SelectCmdDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 模板指令列表
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return listBox.ItemsSource; }
            set
            {
                listBox.ItemsSource = value;
                // Preselecting index 0 lets OK succeed at once on a non-empty list; an empty list
                // leaves nothing selected.
                listBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// 选中的指令
        /// </summary>
        public Command SelectedCmd { get { return listBox.SelectedItem as Command; } }

        private void OKClick(object sender, RoutedEventArgs e)
        {
            // With nothing selected, or a selected item that is not a Command, the dialog stays
            // open.
            if (SelectedCmd != null)
            {
                this.DialogResult = true;
            }
        }
    }
}
