/*
 * A modal password prompt: OKClick sets DialogResult to true, which closes the window and makes
 * ShowDialog return true, after which the caller reads Password.
 */
using System.Windows;

namespace CONF.Dialogs
{
    /// <summary>
    /// 密码输入对话框
    /// </summary>
    public partial class PasswordDialog : Window
    {
        public PasswordDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 输入的密码(明文)
        /// </summary>
        public string Password { get { return passwordBox.Password; } }

        private void OKClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
