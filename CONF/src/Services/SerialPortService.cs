/*
 * Builds a SerialPort for the named port at 115200 baud, 8 data bits, no parity and one stop bit,
 * with 100 ms read and write timeouts. The port is not opened, and any construction error returns
 * null.
 */
namespace CONF.Services
{
    using System;
    using System.IO.Ports;

    public class SerialPortService
    {
        public static readonly int ReadTimeOut = 100;
        public static readonly int WriteTimeOut = 100;

        public static SerialPort InitSerialPort(string comPortName)
        {
            SerialPort port = null;
            try
            {
                port = new SerialPort(comPortName, 115200, Parity.None, 8, StopBits.One);
                port.ReadTimeout = ReadTimeOut;
                port.WriteTimeout = WriteTimeOut;
            }
            catch (Exception)
            {
                port = null;
            }
            return port;
        }
    }
}
