namespace CONF
{
    /// <summary>
    /// 设备状态(RequestDevStatus)
    /// </summary>
    public enum DevStatus
    {
        /// <summary>
        /// 正常
        /// </summary>
        Normal = 1
    }
}
