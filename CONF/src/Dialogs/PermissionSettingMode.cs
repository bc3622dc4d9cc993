namespace CONF.Dialogs
{
    /// <summary>
    /// 权限设置模式
    /// </summary>
    public enum PermissionSettingMode
    {
        /// <summary>
        /// 新建密码
        /// </summary>
        New = 0,
        /// <summary>
        /// 修改密码
        /// </summary>
        Change = 1
    }
}
