namespace CONF
{
    /// <summary>
    /// 提示文字接口
    /// </summary>
    interface IDescriptionalObject
    {
		/// <summary>
		/// 提示消息
		/// </summary>
        string Description { get; }
    }
}
