/*
 * Validate returns whether a value passes and gives a message through msg.
 */
namespace CONF
{
    /// <summary>
    /// 数据校验接口
    /// </summary>
    public interface IDataValidation
    {
        bool Validate(object value, out string msg);
    }
}
