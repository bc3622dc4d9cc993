/*
 * Implements a request/reply device protocol: Linker turns each IProtocol call into a command byte
 * plus big-endian fields, writes it, reads one reply and checks its length and, for some commands,
 * an echo of the request or a failure flag in bit 7 of the first byte. NetworkLinker frames every
 * message with a 2-byte big-endian length, and TcpLinker binds its raw reads and writes to a
 * TcpClient stream. Malformed replies throw, while device-reported failures come back as State 1
 * or Value false.
 */
using System.Collections.Generic;
using System.Linq;

namespace Communication.Network
{
    /// <summary>
    /// Command set that Linker implements; each call except DownloadPortConfig is one request
    /// followed by one reply on the shared stream.
    /// </summary>
    public interface IProtocol
    {
        /// <summary>
        /// 请求设备名称及版本信息，配置下发前认为确定下位机正确性
        /// </summary>
        /// <returns></returns>
        Result<DeviceInfo> ReadInfo();
        
        /// <summary>
        /// 请求设备通讯状态
        /// </summary>
        /// <returns>0 ... 正常 1 ... 烧录状态</returns>
        Result<int> RequestDevStatus();
        /// <summary>
        /// 跳转到
        /// </summary>
        /// <returns></returns>
        Result<bool> Boot();

        Result<bool> DownloadBin(uint offset, byte[] data);
        Result<bool> DownloadBinEnd();
        Result<bool> Reset();
        Result<bool> Erase();
        Result<byte[]> ReadRam(uint address, ushort count);
        /// <summary>
        /// 设置串口打印级别
        /// </summary>
        /// <param name="level">级别</param>
        /// <returns>是否设置成功</returns>
        Result<bool> TraceOn(byte level);
        Result<bool> TraceOff();
        /// <summary>
        /// Config session order is DownloadConfigStart, then DownloadConfig blocks (directly or
        /// through DownloadPortConfig), then DownloadConfigEnd, as DemoCode does.
        /// </summary>
        Result<bool> DownloadConfigStart(byte portNum);
        Result<bool> DownloadConfig(ushort portIndex, uint address, byte[] data);
        Result<bool> DownloadConfigEnd();


        /// <summary>
        /// 配置使用说明
        /// </summary>
        /// <returns></returns>
        Result<List<UploadInfo>> UploadInfo();

        /// <summary>
        /// 读取配置内容
        /// </summary>
        /// <param name="port">头文件给出的配置对应的index</param>
        /// <param name="address">读取配置的起始位置</param>
        /// <param name="size">读取的大小</param>
        /// <returns></returns>
        Result<byte[]> UploadData(ushort port, uint address, ushort size);
        
        Result<bool> DownloadPortConfig(ushort portIndex, byte[] data);
    } 

    /// <summary>
    /// Maps commands onto the abstract Read/Write pair; subclasses own framing and transport.
    /// UploadInfo and UploadData call Read with the default -1 and check the length themselves.
    /// </summary>
    public abstract class Linker: IProtocol
    {
        protected abstract byte[] Read(int size = -1);
        protected abstract int Write(byte[] data);

        private byte[] Pack(byte[] data)
        {
            return ((ushort)data.Length).ToArray().Concat(data);
        }
        public Result<DeviceInfo> ReadInfo()
        {
            this.Write(new byte[] {0x07});
            // Expected reply is 33 bytes: one leading byte, 16 bytes of zero-padded ASCII name,
            // then 16 bytes used for Version.
            var result = this.Read(1 + 16 + 16);
            if (result == null || result.Length != (1 + 16 + 16))
            {
                throw new System.Exception("unexpected response data");
            }
            var devInfo = new DeviceInfo();
            // TrimEnd strips the zero padding, so a 4-character name gives a 4-character string.
            devInfo.Name = System.Text.Encoding.ASCII.GetString(result, 1, 16).TrimEnd((char) 0);
            devInfo.Version = System.BitConverter.ToString(result, 1 + 16, 16).TrimEnd((char) 0);
            return new Result<DeviceInfo>(devInfo);
        }

        public Result<int> RequestDevStatus()
        {
            this.Write(new byte[] {10});
            // Only the second reply byte becomes the status; the first byte is not checked.
            var response = this.Read(2);
            if (response == null || response.Length != 2)
            {
                throw new System.Exception("unexpected response data");
            }
            return new Result<int>(response[1]);
        }

        public Result<bool> Boot()
        {
            // Any 2-byte reply counts as success; its content is not checked.
            this.Write(new byte[] {9, 0xAA});
            var response = this.Read(2);
            if (response == null || response.Length != 2)
            {
                throw new System.Exception("unexpected response data");
            }
            return new Result<bool>(true);
        }

        public Result<bool> DownloadBin(uint offset, byte[] data)
        {
            // Request is 0x02, the 4-byte big-endian offset, then data; e.g. offset 0x100 with 3
            // bytes gives {02, 00, 00, 01, 00, d0, d1, d2}, and the reply must be 8 bytes too.
            var buff = (new byte[] { 0x02 }).Concat(offset.ToArray()).Concat(data);
            this.Write(buff);
            var response = this.Read(5 + data.Length);
            if (response == null || response.Length != (5 + data.Length))
            {
                throw new System.Exception("unexpected response data");
            }
            // The reply must repeat every request byte, so any mismatch in offset or data throws.
            for (int i = 0; i < buff.Length; i++)
            {
                if (response[i] != buff[i])
                {
                    throw new System.Exception("unexpected response data");
                }
            }
            return new Result<bool>(true);
        }

        public Result<bool> Reset()
        {
            this.Write(new byte[] { 8 });
            var response = this.Read(1);
            if (response == null || response.Length != 1)
            {
                throw new System.Exception("unexpected response data");
            }
            return new Result<bool>(true);
        }

        public Result<bool> DownloadBinEnd()
        {
            this.Write(new byte[] { 0x0b, 0X55 });
            var response = this.Read(2);
            // Both DownloadBinEnd and Erase require the reply to echo the two request bytes
            // exactly.
            if (response == null || response.Length != 2 || response[0] != 0x0b || response[1] != 0X55)
            {
                throw new System.Exception("unexpected response data");
            }
            return new Result<bool>(true);
        }

        public Result<bool> Erase()
        {
            this.Write(new byte[] { 0x01, 0xA5 });
            var response = this.Read(2);
            if (response == null || response.Length != 2 || response[0] != 0x01 || response[1] != 0xA5)
            {
                throw new System.Exception("unexpected response data");
            }
            return new Result<bool>(true);
        }

        public Result<byte[]> ReadRam(uint address, ushort count)
        {
            // Request is 0x04, a 4-byte address and a 2-byte count, all big-endian; a success
            // reply is a 7-byte header plus count bytes.
            this.Write(new byte[] {0x04}.Concat(address.ToArray()).Concat(count.ToArray()));
            var response = this.Read(7 + count);
            // A failure reply (see below) holds the 7-byte header alone.
            if (response == null || (response.Length != (count + 7) && !(response.Length == 7 && (response[0] & 0x80) == 0x80)))
            {
                throw new System.Exception("unexpected response data");
            }
            // response的第一个byte的bit-8为1 表示操作失败
            // 此时response.Length为7,  最后两个字节（错误代码）无用
            if ((response[0] & 0x80) == 0x80)
            {
                return new Result<byte[]>() { State = 1 };
            }
            // Drops the 7-byte header, leaving exactly count bytes.
            return new Result<byte[]>(response.ToArray(7));
        }

        public Result<bool> TraceOn(byte level)
        {
            this.Write(new byte[] { 0x06, 0xFF, 0x00, level });
            var response = this.Read(4);
            if (response == null || response.Length != 4)
            {
                throw new System.Exception("unexpected response data");
            }
            // A rejected level becomes State 1 with a message rather than an exception.
            if ((response[0] & 0x80) == 0x80)
            {
                return new Result<bool>() { State = 1, Message = "unsupport level" };
            }
            return new Result<bool>(true);
        }

        public Result<bool> TraceOff()
        {
            this.Write(new byte[] { 0x06, 0x00, 0xFF });
            var response = this.Read(3);
            if (response == null || response.Length != 3)
            {
                throw new System.Exception("unexpected response data");
            }
            return new Result<bool>(true);
        }

        public Result<bool> DownloadConfig(ushort portIndex, uint address, byte[] data)
        {
            if (data == null)
            {
                throw new System.ArgumentNullException("data");
            }
            // The 1024-byte limit equals DownloadPortConfig's BlockSize, so its blocks always pass
            // this check.
            if (data.Length > 1024)
            {
                throw new System.ArgumentOutOfRangeException("data's size must be in (0, 1024]");
            }
            // Request is 0x0D, a 2-byte port index, a 4-byte address, then data; the reply must be
            // 7 bytes plus the data length, e.g. 1031 bytes for a full block.
            this.Write(new byte[]{0x0D}.Concat(portIndex.ToArray()).Concat(address.ToArray()).Concat(data));
            var response = this.Read(7 + data.Length);
            if (response == null || response.Length != (7 + data.Length))
            {
                throw new System.Exception("unexpected response data");
            }
            // A flagged failure returns Value false with State 0, which makes DownloadPortConfig
            // stop.
            if ((response[0] & 0x80) == 0x80)
            {
                return new Result<bool>(false);
            }
            return new Result<bool>(true);
        }

        public Result<bool> DownloadConfigEnd()
        {
            this.Write(new byte[] { 0x0E, 0x55 });
            var response = this.Read(2);
            if (response == null || response.Length != 2)
            {
                throw new System.Exception("unexpected response data");
            }
            return new Result<bool>(true);
        }

        public Result<bool> DownloadConfigStart(byte portNum)
        {
            this.Write(new byte[] { 0x0C, portNum});
            var response = this.Read(2);
            if (response == null || response.Length != 2)
            {
                throw new System.Exception("unexpected response data");
            }
            // Bit 7 of the first reply byte marks a refusal, returned as Value false rather than
            // thrown.
            if ((response[0] & 0x80) == 0x80)
            {
                return new Result<bool>(false);
            }
            return new Result<bool>(true);
        }

        public Result<List<UploadInfo>> UploadInfo()
        {
            this.Write(new byte[] {0x0F,0x12});
            // After the first byte the reply holds a 2-byte big-endian value n, and at least n
            // four-byte entries must follow it.
            var response = this.Read();
            if (response == null)
            {
                throw new System.Exception("unexpected response data");
            }
            if ((response[0] & 0x80) == 0x80)
            {
                return new Result<List<UploadInfo>>(null) {State = 1};
            }
            List<UploadInfo> result = new List<UploadInfo>();
            var index = 1;
            var size = response.ToUInt16(index);
            index += 2;
            // E.g. n = 2 needs at least 3 + 8 = 11 bytes; a shorter reply yields State 1 with a
            // null list.
            if (index + size*4> response.Length)
            {
                return new Result<List<UploadInfo>>(null) {State = 1}; 
            }
            // Entries are read until fewer than 4 bytes remain, so the list length follows the
            // reply length rather than n; each entry is a big-endian ID then Size.
            while (index + 3 < response.Length)
            {
                result.Add(new UploadInfo() { ID = response.ToUInt16(index), Size = response.ToUInt16(index + 2) });
                index += 4;
            }
            return new Result<List<UploadInfo>>(result);
        }

        /// <summary>
        /// 读取配置内容
        /// </summary>
        /// <param name="port">头文件给出的配置对应的index</param>
        /// <param name="address">配置起始地址</param>
        /// <param name="size">读取数据大小</param>
        /// <returns></returns>
        public Result<byte[]> UploadData(ushort port, uint address, ushort size)
        {
            // Request is 0x10, a 2-byte port, a 4-byte address and a 2-byte size, all big-endian.
            var buffer = new List<byte>();
            buffer.Add(0x10);
            buffer.AddRange(port.ToArray());
            buffer.AddRange(address.ToArray());
            buffer.AddRange(size.ToArray());
            this.Write(buffer.ToArray());
            var response = this.Read();
            // The reply needs at least its 9-byte header; everything after it is returned, so the
            // data length comes from the framed reply rather than from size.
            if (response == null || response.Length < 9)
            {
                throw new System.Exception("unexpected response data");
            }
            return new Result<byte[]>(response.ToArray(9));
        }

        public Result<bool> DownloadPortConfig(ushort portIndex, byte[] data)
        {
            const uint BlockSize = 1024;
            // Sends data in 1024-byte blocks at addresses 0, 1024, 2048 and on; e.g. 2500 bytes
            // gives blocks of 1024, 1024 and 452.
            for (uint i = 0; i < data.Length; i += BlockSize)
            {
                uint size = BlockSize;
                // Only the last block shrinks; i is below data.Length here, so the subtraction
                // cannot wrap.
                if (size + i > data.Length)
                {
                    size = (uint)data.Length - i;
                }
                var block = new byte[size];
                System.Array.Copy(data, i, block, 0, size);
                var result = this.DownloadConfig(portIndex, i, block);
                // Returns the first failing block's result, and no later block is sent.
                if (result.State != 0 || !result.Value)
                {
                    return result;
                }
            }
            // Empty data sends nothing and still reports success.
            return new Result<bool>(true);
        }
    }

    /// <summary>
    /// Every message in both directions is a 2-byte big-endian body length followed by the body.
    /// </summary>
    public abstract class NetworkLinker : Linker
    {
        protected abstract int OnRead(byte[] buff, int offset, int size);
        protected abstract int OnWrite(byte[] data);

        /// <summary>
        /// The size argument is ignored; the reply length comes from the prefix, which is why
        /// Linker rechecks lengths.
        /// </summary>
        protected sealed override byte[] Read(int size = -1)
        {
            byte[] header = new byte[2];
            int offset = 0;
            // A peer that closes before the whole header has come throws, as in the body loop below.
            do
            {
                int r = OnRead(header, offset, 2 - offset);
                if (r == 0)
                {
                    throw new System.Exception("remote peer has closed");
                }
                offset += r;
            } while (offset < 2);
            // size and code
            var bodySize = header.ToUInt16(0);// 分开写是为了便于调试
            byte[] body = new byte[bodySize];
            int received = 0;
            // OnRead may return fewer bytes than asked, so reading repeats until the whole body is
            // in; a return of 0 means the peer closed.
            while (received < bodySize)
            {
                int r = OnRead(body, received, bodySize - received);
                if (r == 0)
                {
                    throw new System.Exception("remote peer has closed");
                }
                received += r;
            }
            return body;
        }
        protected sealed override int Write(byte[] data)
        {
            // E.g. the one-byte request {0x0A} goes out as {0x00, 0x01, 0x0A}.
            data = ((ushort)data.Length).ToArray().Concat(data);
            return OnWrite(data);
        }
    }

    /// <summary>
    /// Client must be set and connected before any call; the linker neither opens nor closes it.
    /// </summary>
    public class TcpLinker : NetworkLinker
    {
        public System.Net.Sockets.TcpClient Client { get; set; }
        protected override int OnRead(byte[] buff, int offset, int size)
        {
            // Stream.Read returns 0 only when the remote side has closed, which NetworkLinker.Read
            // turns into an exception.
            return Client.GetStream().Read(buff, offset, size);
        }

        protected override int OnWrite(byte[] data)
        {
            Client.GetStream().Write(data, 0, data.Length);
            // Returns the framed length, two more than the body handed to Write.
            return data.Length;
        }
    }

}
