/*
 * Declares the main window's custom routed commands as static instances, each with display text, a
 * name and MainCommands as its owner type. A RoutedUICommand holds no logic of its own: executing
 * one raises routed events up the element tree, and whichever CommandBinding handles them supplies
 * the action and the CanExecute rule.
 */
using System.Windows.Input;

namespace CONF
{
    /// <summary>
    /// 主窗口的自定义命令(其余使用ApplicationCommands)
    /// </summary>
    public static class MainCommands
    {
        /// <summary>
        /// Arguments are the user-visible text, the command name, and the owner type the command is
        /// registered under.
        /// </summary>
        public static readonly RoutedUICommand Insert = new RoutedUICommand("插入", "Insert", typeof(MainCommands));
        public static readonly RoutedUICommand MoveUp = new RoutedUICommand("上移", "MoveUp", typeof(MainCommands));
        public static readonly RoutedUICommand MoveDown = new RoutedUICommand("下移", "MoveDown", typeof(MainCommands));
        public static readonly RoutedUICommand ComSetup = new RoutedUICommand("通讯设置", "ComSetup", typeof(MainCommands));
        public static readonly RoutedUICommand Download = new RoutedUICommand("下载", "Download", typeof(MainCommands));
        public static readonly RoutedUICommand Upload = new RoutedUICommand("上传", "Upload", typeof(MainCommands));
        public static readonly RoutedUICommand Check = new RoutedUICommand("冲突检测", "Check", typeof(MainCommands));
        public static readonly RoutedUICommand Alloc = new RoutedUICommand("自动分配地址", "Alloc", typeof(MainCommands));
        public static readonly RoutedUICommand Password = new RoutedUICommand("密码", "Password", typeof(MainCommands));
        public static readonly RoutedUICommand PermissionSetting = new RoutedUICommand("权限设置", "PermissionSetting", typeof(MainCommands));
        public static readonly RoutedUICommand Import = new RoutedUICommand("导入", "Import", typeof(MainCommands));
        public static readonly RoutedUICommand Export = new RoutedUICommand("导出", "Export", typeof(MainCommands));
        public static readonly RoutedUICommand About = new RoutedUICommand("关于", "About", typeof(MainCommands));
    }
}
