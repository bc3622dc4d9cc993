/*
 * Collects a new password twice and, in Change mode, the current one, and closes with a true
 * dialog result only when every check passes. Callers put the stored password value in Password
 * and read NewPassword after the dialog closes. The old-password check passes only when Password
 * equals what Utils.ComputeMd5 returns for the typed text, so Password must hold that form rather
 * than plain text.
 */
using CONF.Services;
using System.Windows;
using System.Windows.Controls;

namespace CONF.Dialogs
{
    /// <summary>
    /// 权限更改对话框
    /// </summary>
    public partial class PasswordChangeDialog : Window
    {
        /// <summary>
        /// Starts as Change, so the old-password box stays enabled until Mode is set to New.
        /// </summary>
        private PermissionSettingMode mode = PermissionSettingMode.Change;
        /// <summary>
        /// 对话框构造函数
        /// </summary>
        public PasswordChangeDialog()
        {
            InitializeComponent();
        }
        /// <summary>
        /// 权限更改状态
        /// </summary>
        public PermissionSettingMode Mode
        {
            get
            {
                return mode;
            }
            set
            {
                // Only a real change toggles the box, so setting Change on a new dialog does
                // nothing because mode already holds Change.
                if (this.mode != value)
                {
                    mode = value;
                    switch (mode)
                    {
                        case PermissionSettingMode.New:
                            textBoxOld.IsEnabled = false;
                            break;
                        case PermissionSettingMode.Change:
                            textBoxOld.IsEnabled = true;
                            break;
                        default:
                            break;
                    }

                }
            }
        }
        /// <summary>
        /// 现用密码
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// 新密码
        /// </summary>
        public string NewPassword { get { return textBoxNew.Password; } }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure with a message, leaving the
        /// dialog open: empty old password (Change only), empty new password, mismatch, then wrong
        /// old password, so the hash is computed only after the cheap checks pass.
        /// </summary>
        private void OKClick(object sender, RoutedEventArgs e)
        {
            //检测输入项是否有空项
            string password_new = textBoxNew.Password;
            string password_valid = textBoxValid.Password;
            //密码是否为空
            if (mode == PermissionSettingMode.Change && string.IsNullOrEmpty(textBoxOld.Password))
            {
                MessageBox.Show("现用密码不能为空");
                return;
            }
            //密码是否为空
            if (string.IsNullOrEmpty(password_new))
            {
                MessageBox.Show("新密码不能为空");
                return;
            }
            //是否匹配
            if (password_new!=password_valid)
            {
                MessageBox.Show("新密码输入不匹配，请重新输入");
                return;
            }
            //检查用户密码是否正确
            if (mode == PermissionSettingMode.Change && this.Password != Utils.ComputeMd5(textBoxOld.Password))
            {
                MessageBox.Show("现用密码不正确，请重新输入");
                return;
            }

            this.DialogResult = true;
            this.Close();
        }
    }
}
