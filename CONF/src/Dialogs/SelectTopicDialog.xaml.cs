/*
 * A modal picker over template topics: the caller assigns ItemsSource, shows the dialog, and reads
 * SelectedTopic once it returns true.
 */
using System.Collections;
using System.Windows;

namespace CONF.Dialogs
{
    /// <summary>
    /// 从模板中选择主题
    /// </summary>
    public partial class SelectTopicDialog : Window
    {
        public SelectTopicDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 模板主题列表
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
        /// 选中的主题
        /// </summary>
        public topic SelectedTopic { get { return listBox.SelectedItem as topic; } }

        private void OKClick(object sender, RoutedEventArgs e)
        {
            // With nothing selected, or a selected item that is not a topic, the dialog stays
            // open.
            if (SelectedTopic != null)
            {
                this.DialogResult = true;
            }
        }
    }
}
