/*
 * Drives a byte-oriented serial protocol in which GetPackage builds each request, SendData writes
 * it and ReceiveData reads the reply. Every frame starts with 0x68 0x10, then a FuncCode byte and
 * a payload, and ends with a checksum byte equal to the low eight bits of the sum of all preceding
 * bytes. Erase, program and end replies must match the sent frame byte for byte (Validate), while
 * a read reply is parsed by ValidatePackage. The caller opens the port returned by InitSerialPort
 * before sending requests.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.IO;

namespace TransmitBase
{
    public static class SerialPortHelper
    {
        private static int SendData(SerialPort port, byte[] data, int startIndex, int count, int writeTimeout = 300)
        {
            try
            {
                port.Write(data, startIndex, count);
            }
            catch
            {
                throw;
            }

            return count;
        }

        /// <summary>
        /// Loops because one Read may return fewer bytes than asked; a gap longer than readTimeout
        /// milliseconds makes SerialPort.Read throw a TimeoutException, which propagates, so a
        /// returned count always equals needBytes.
        /// </summary>
        private static int ReceiveData(SerialPort port, out byte[] data, int needBytes, int readTimeout = 300)
        {
            data = new byte[needBytes];
            int readedBytes = 0;
            int totalReaded = 0;

            port.ReadTimeout = readTimeout;

            while (totalReaded < needBytes)
            {
                try
                {
                    readedBytes = port.Read(data, totalReaded, needBytes - totalReaded);
                    totalReaded += readedBytes;
                }
                catch
                {
                    throw;
                }
            }

            return needBytes;
        }

        /// <summary>
        /// checkByte is an int running sum whose low byte becomes the checksum, e.g. ERom with
        /// sector 3 gives 0x68+0x10+0x01+0x03 = 0x7C; offset and toReadBytes matter only for
        /// Program and Read.
        /// </summary>
        private static byte[] GetPackage(byte[] data, FuncCode fc, ref int offset, uint address, int sectorIndex, int toReadBytes = 0)
        {
            MemoryStream packageStream = new MemoryStream();

            packageStream.WriteByte(0x68);
            packageStream.WriteByte(0x10);

            int checkByte = 0x68 + 0x10;

            checkByte += (byte)fc;
            packageStream.WriteByte((byte)fc);

            if (fc == FuncCode.ERom)
            {
                packageStream.WriteByte((byte)sectorIndex);

                checkByte += (byte)sectorIndex;
                packageStream.WriteByte((byte)checkByte);
            }
            else if (fc == FuncCode.End)
            {
                // End carries the fixed payload 0xFF 0x00, so its checksum is the low byte of
                // 0x68+0x10+0x05+0xFF = 0x17C, which is 0x7C.
                packageStream.WriteByte(0xff);
                packageStream.WriteByte(0x00);

                checkByte += 0xff;
                packageStream.WriteByte((byte)checkByte);
            }
            else if (fc == FuncCode.Program)
            {
                // The target address advances with offset, so each chunk lands right after the
                // previous one; ToArray writes it as four big-endian bytes.
                byte[] address_Bytes = ((int)(offset + address)).ToArray();
                packageStream.Write(address_Bytes, 0, address_Bytes.Length);

                for (int i = 0; i < address_Bytes.Length; i++)
                {
                    checkByte += address_Bytes[i];
                }

                // At most 0x89 (137) data bytes fit in one frame, so 300 bytes go out as 137, 137
                // and 26 at address, address+137 and address+274.
                int toWriteBytes = data.Length - offset;
                if (toWriteBytes > 0x89)
                {
                    toWriteBytes = 0x89;
                }

                packageStream.WriteByte((byte)toWriteBytes);
                checkByte += (byte)toWriteBytes;

                for (int i = 0; i < toWriteBytes; i++)
                {
                    checkByte += data[i + offset];
                }

                packageStream.Write(data, offset, toWriteBytes);

                packageStream.WriteByte((byte)checkByte);

                // Advancing offset through the ref parameter moves DownloadProgram's loop forward
                // and ends it once offset reaches data.Length.
                offset = offset + toWriteBytes;
            }
            else if (fc == FuncCode.Read)
            {
                byte[] address_Bytes = ((int)(offset + address)).ToArray();
                packageStream.Write(address_Bytes, 0, address_Bytes.Length);

                for (int i = 0; i < address_Bytes.Length; i++)
                {
                    checkByte += address_Bytes[i];
                }

                // A Read request is 9 bytes: header, function code, four address bytes, the
                // requested count and the checksum.
                packageStream.WriteByte((byte)toReadBytes);

                checkByte += (byte)toReadBytes;
                packageStream.WriteByte((byte)checkByte);
            }

            return packageStream.ToArray();
        }

        /// <summary>
        /// True only when both counts match, neither array is null and the first sended bytes
        /// agree.
        /// </summary>
        private static bool Validate(int sended, int received, byte[] sendedData, byte[] receivedData)
        {
            if (sended == received && sendedData != null && receivedData != null)
            {
                for (int i = 0; i < sended; i++)
                {
                    if (sendedData[i] != receivedData[i])
                    {
                        return false;
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        public static bool ERom(SerialPort port, int sectorIndex = 3, int timeout = 300)
        {
            int offset = 0;
            byte[] package = GetPackage(null, FuncCode.ERom, ref offset, 0, sectorIndex);

            int sended = SendData(port, package, 0, package.Length, timeout);

            byte[] retValue = null;
            int received = ReceiveData(port, out retValue, sended, timeout);

            return Validate(sended, received, package, retValue);
        }

        public static bool End(SerialPort port, int timeout = 300)
        {
            int offset = 0;
            byte[] package = GetPackage(null, FuncCode.End, ref offset, 0, 3);

            int sended = SendData(port, package, 0, package.Length, timeout);

            byte[] retValue = null;
            int received = ReceiveData(port, out retValue, sended, timeout);

            return Validate(sended, received, package, retValue);
        }

        public static bool DownloadProgram(SerialPort port, byte[] data, uint address, int timeout = 300)
        {
            int offset = 0;
            bool valid = true;
            // Stops after the first chunk whose reply does not match and returns false; an empty
            // data array sends nothing and returns true.
            while ((offset < data.Length) & valid)
            {
                byte[] package = GetPackage(data, FuncCode.Program, ref offset, address, 3);

                int sended = SendData(port, package, 0, package.Length, timeout);

                byte[] retValue = null;
                int received = ReceiveData(port, out retValue, sended, timeout);

                valid = Validate(sended, received, package, retValue);
            }

            return valid;
        }

        public static byte[] Read(SerialPort port, uint address, int toReadBytes, int timeout = 300)
        {
            int offset = 0;
            byte[] package = GetPackage(null, FuncCode.Read, ref offset, address, 3, toReadBytes);

            int sended = SendData(port, package, 0, package.Length, timeout);

            byte[] retValue = null;
            // Waits for the requested data plus the 9 framing bytes, e.g. 16 data bytes mean 25
            // bytes to read.
            int received = ReceiveData(port, out retValue, toReadBytes + package.Length, timeout);

            int resultOffset = 0;
            int resultLength = 0;

            if (ValidatePackage(retValue, 0, retValue.Length, out resultOffset, out resultLength))
            {
                byte[] result = new byte[resultLength];
                Array.Copy(retValue, resultOffset, result, 0, resultLength);
                return result;
            }

            return null;
        }

        public static SerialPort InitSerialPort(string comPortName)
        {
            SerialPort aSerialPort = null;
            try
            {
                // Uses 115200 baud, no parity, 8 data bits and one stop bit.
                aSerialPort = new SerialPort(comPortName, 115200, Parity.None, 8, StopBits.One);
            }
            catch
            {
                throw;
            }

            return aSerialPort;
        }

        /// <summary>
        /// Expects the request layout with data inserted before the checksum: bytes 3 to 6 are
        /// skipped as the address, byte 7 gives the data count and data starts at byte 8. An index
        /// past the array end is caught and reported as false.
        /// </summary>
        private static bool ValidatePackage(byte[] data, int startIndex, int length, out int dataOffset, out int dataLength)
        {
            bool retValue = false;
            dataOffset = 0;
            dataLength = 0;

            try
            {
                if (data[startIndex] == 0x68 && data[startIndex + 1] == 0x10)
                {
                    int i = 2;
                    if (data[startIndex + i++] == (byte)FuncCode.Read)
                    {
                        byte check = 0x00;
                        // Sums every byte except the last into a byte, which wraps like the
                        // sender's cast, then compares the result with the final checksum byte.
                        for (int j = startIndex; j < startIndex + length - 1; j++)
                        {
                            check += data[j];
                        }

                        if (check != data[startIndex + length - 1])
                        {
                            retValue = false;
                        }
                        else
                        {
                            i = i + 4;
                            byte bytesCount = data[startIndex + i++];

                            dataOffset = startIndex + i;
                            dataLength = bytesCount;

                            retValue = true;
                        }
                    }
                }
                else
                {
                    retValue = false;
                }
            }
            catch
            {
                retValue = false;
            }

            return retValue;
        }
    }
}
