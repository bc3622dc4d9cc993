/*
 * Numbers the value kinds a pX field can hold, from 0 to 5.
 */
namespace CONF
{
    /// <summary>
    /// pX字段的类型
    /// </summary>
    public enum px_type
    {
        STRING = 0,
        UNSIGNED_CHAR = 1,
        UNSIGNED_SHORT = 2,
        UNSIGNED_INT = 3,
        IP = 4,
        SELECTION = 5
    }
}
