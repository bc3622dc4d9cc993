using NLog;

namespace CONF
{
    /// <summary>
    /// 访问权限
    /// </summary>
    public enum Accesses
    {
        /// <summary>
        /// 无效
        /// </summary>
        None = 0,
        /// <summary>
        /// 只允许读
        /// </summary>
        Readable = 1,
        /// <summary>
        /// 允许读写
        /// </summary>
        Writable = 2

    }
}
