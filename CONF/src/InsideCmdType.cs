/*
 * Gives each command kind a fixed number from 0 to 7; Compairator sorts commands by this number.
 */
namespace CONF
{
    /// <summary>
    /// 指令类型(cmd.type)
    /// </summary>
    public enum InsideCmdType
    {
        ReadBits = 0,
        WriteMultiBits = 1,
        ReadRegs = 2,
        WriteMultiRegs = 3,
        ReadBit = 4,
        ReadReg = 5,
        ReadHeartBit = 6,
        WriteRegs = 7
    }
}
