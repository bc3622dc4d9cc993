/*
 * Function codes that SerialPortHelper writes as the third byte of each serial frame.
 */
namespace TransmitBase
{
    internal enum FuncCode : byte
    {
        ERom = 0x01,
        Program = 0x02,
        Read = 0x03,
        Write = 0x04,
        End = 0x05
    }
}
