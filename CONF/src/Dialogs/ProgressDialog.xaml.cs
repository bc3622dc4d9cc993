/*
 * A window with no code behavior beyond loading its XAML content.
 */
using System.Windows;

namespace CONF.Dialogs
{
    /// <summary>
    /// 传输进度对话框
    /// </summary>
    public partial class ProgressDialog : Window
    {
        public ProgressDialog()
        {
            InitializeComponent();
        }
    }
}
