/*
 * Describes a node in a tree of change monitors, each holding its parent and root; SetChanged
 * takes the reporting child, or null.
 */
namespace CONF
{
    public interface IChangeStateMonitor
    {
        /// <summary>
        /// 获取或设置顶级父窗口
        /// </summary>
        IChangeStateMonitor Root { get; set; }
        /// <summary>
        /// 获取或设置父窗口的改变状态监视
        /// </summary>
        IChangeStateMonitor MonitorParent { get; set; }

        /// <summary>
        /// 表示改变被通知
        /// </summary>
        /// <param name="child">改变通知的发送者</param>
        void SetChanged(IChangeStateMonitor child = null);
    }
}
