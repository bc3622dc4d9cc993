// Stand-in for the gateway device, which is not here. It is written from what
// Communication.Network/src/Linker.cs and TransmitBase/src/SerialPortHelper.cs send and
// expect back: it keeps a memory image and configuration blocks per port index, stores what is
// downloaded and hands the same bytes back on upload or read.
// Start: dotnet run --project stubs/DeviceStub.csproj -- tcp 9527
//        dotnet run --project stubs/DeviceStub.csproj -- serial /tmp/ttyA
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStub
{
    public class DeviceStandIn
    {
        /// <summary>
        /// The memory image spans the 32-bit address space; bytes never written read as 0.
        /// </summary>
        public const long MemorySize = 0x100000000;
        /// <summary>
        /// Status answered to RequestDevStatus: 1 is the normal state that the callers require.
        /// </summary>
        public const byte Status = 1;
        /// <summary>
        /// Highest trace level that TraceOn accepts.
        /// </summary>
        public const byte MaxTraceLevel = 3;

        private readonly Dictionary<uint, byte> memory = new Dictionary<uint, byte>();
        // Blocks in the order they were first written, as UploadInfo lists them.
        private readonly List<KeyValuePair<ushort, List<byte>>> blocks = new List<KeyValuePair<ushort, List<byte>>>();
        private bool configuring;
        private readonly object sync = new object();

        public string Name { get; set; } = "GatewayStandIn";
        public byte[] Version { get; set; } = { 1, 0, 0, 0 };

        public static void Main(string[] args)
        {
            var device = new DeviceStandIn();
            if (args.Length > 0 && args[0] == "serial")
            {
                var port = new SerialPort(args[1], 115200, Parity.None, 8, StopBits.One);
                port.Open();
                Console.WriteLine("device stand-in on " + args[1]);
                device.ServeSerial(port);
            }
            else
            {
                int number = args.Length > 1 ? int.Parse(args[1]) : 9527;
                var listener = device.StartTcp(number);
                Console.WriteLine("device stand-in on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0 picks a free one) and serves every client on its own thread.
        /// </summary>
        public TcpListener StartTcp(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        // Stopped: the listener no longer accepts.
                        return;
                    }
                    new Thread(() => ServeTcp(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private void ServeTcp(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var header = ReadExactly(stream, 2);
                        if (header == null)
                        {
                            return;
                        }
                        var request = ReadExactly(stream, (header[0] << 8) | header[1]);
                        if (request == null)
                        {
                            return;
                        }
                        byte[] reply;
                        lock (sync)
                        {
                            reply = Handle(request);
                        }
                        stream.Write(new[] { (byte)(reply.Length >> 8), (byte)reply.Length }.Concat(reply).ToArray());
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int size)
        {
            return ReadExactly(stream.Read, size);
        }

        private static byte[] ReadExactly(Func<byte[], int, int, int> read, int size)
        {
            var buffer = new byte[size];
            int received = 0;
            while (received < size)
            {
                int r = read(buffer, received, size - received);
                if (r == 0)
                {
                    return null;
                }
                received += r;
            }
            return buffer;
        }

        /// <summary>
        /// One TCP request body in, one reply body out, of the length Linker reads.
        /// </summary>
        public byte[] Handle(byte[] request)
        {
            var reply = (byte[])request.Clone();
            switch (request[0])
            {
                case 0x07: // ReadInfo: echo, 16-byte name, 16-byte version
                    reply = new byte[33];
                    reply[0] = 0x07;
                    var name = Encoding.ASCII.GetBytes(Name);
                    Array.Copy(name, 0, reply, 1, Math.Min(16, name.Length));
                    Array.Copy(Version, 0, reply, 17, Math.Min(16, Version.Length));
                    return reply;
                case 10: // RequestDevStatus
                    return new byte[] { 10, Status };
                case 0x01: // Erase
                    memory.Clear();
                    return reply;
                case 0x02: // DownloadBin: offset, data
                    {
                        uint offset = ToUInt32(request, 1);
                        if (!Inside(offset, request.Length - 5))
                        {
                            reply[0] |= 0x80;
                            return reply;
                        }
                        WriteMemory(offset, request, 5, request.Length - 5);
                        return reply;
                    }
                case 0x04: // ReadRam: address, count; 7-byte echo then the bytes
                    {
                        uint address = ToUInt32(request, 1);
                        int count = (request[5] << 8) | request[6];
                        reply = new byte[7];
                        Array.Copy(request, reply, 7);
                        if (!Inside(address, count))
                        {
                            // A refused read answers with the 7-byte header alone.
                            reply[0] |= 0x80;
                            return reply;
                        }
                        return reply.Concat(ReadMemory(address, count)).ToArray();
                    }
                case 0x06: // TraceOn 06 FF 00 level, TraceOff 06 00 FF
                    if (request.Length == 4 && request[3] > MaxTraceLevel)
                    {
                        reply[0] |= 0x80;
                    }
                    return reply;
                case 0x0C: // DownloadConfigStart: a new configuration replaces the stored one
                    blocks.Clear();
                    configuring = true;
                    return reply;
                case 0x0D: // DownloadConfig: port index, address, data
                    {
                        if (!configuring)
                        {
                            reply[0] |= 0x80;
                            return reply;
                        }
                        ushort port = (ushort)((request[1] << 8) | request[2]);
                        uint address = ToUInt32(request, 3);
                        var block = Block(port, true);
                        while (block.Count < address + request.Length - 7)
                        {
                            block.Add(0);
                        }
                        for (int i = 7; i < request.Length; i++)
                        {
                            block[(int)address + i - 7] = request[i];
                        }
                        return reply;
                    }
                case 0x0E: // DownloadConfigEnd
                    configuring = false;
                    return reply;
                case 0x0F: // UploadInfo: status, count, (ID, size) per block
                    {
                        var list = new List<byte> { 0x0F, (byte)(blocks.Count >> 8), (byte)blocks.Count };
                        foreach (var block in blocks)
                        {
                            list.AddRange(new[] { (byte)(block.Key >> 8), (byte)block.Key, (byte)(block.Value.Count >> 8), (byte)block.Value.Count });
                        }
                        return list.ToArray();
                    }
                case 0x10: // UploadData: port, address, size; 9-byte echo then the stored bytes
                    {
                        ushort port = (ushort)((request[1] << 8) | request[2]);
                        int address = (int)ToUInt32(request, 3);
                        int size = (request[7] << 8) | request[8];
                        var block = Block(port, false) ?? new List<byte>();
                        int count = Math.Max(0, Math.Min(size, block.Count - address));
                        return request.Concat(block.Skip(address).Take(count)).ToArray();
                    }
                default: // Boot 09 AA, Reset 08, DownloadBinEnd 0B 55: echoed
                    return reply;
            }
        }

        private List<byte> Block(ushort port, bool create)
        {
            foreach (var block in blocks)
            {
                if (block.Key == port)
                {
                    return block.Value;
                }
            }
            if (!create)
            {
                return null;
            }
            var added = new List<byte>();
            blocks.Add(new KeyValuePair<ushort, List<byte>>(port, added));
            return added;
        }

        private void WriteMemory(uint address, byte[] data, int index, int count)
        {
            for (int i = 0; i < count; i++)
            {
                memory[address + (uint)i] = data[index + i];
            }
        }

        private byte[] ReadMemory(uint address, int count)
        {
            var data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                memory.TryGetValue(address + (uint)i, out data[i]);
            }
            return data;
        }

        private static bool Inside(uint address, int count)
        {
            return (long)address + count <= MemorySize;
        }

        private static uint ToUInt32(byte[] data, int index)
        {
            return (uint)((data[index] << 24) | (data[index + 1] << 16) | (data[index + 2] << 8) | data[index + 3]);
        }

        /// <summary>
        /// Serves SerialPortHelper's frames (0x68 0x10, function code, ..., low-byte sum) until the
        /// port closes: ERom, Program and End are echoed, Read is answered with a read frame.
        /// </summary>
        public void ServeSerial(SerialPort port)
        {
            port.ReadTimeout = SerialPort.InfiniteTimeout;
            try
            {
                while (port.IsOpen)
                {
                    if (port.ReadByte() != 0x68 || port.ReadByte() != 0x10)
                    {
                        continue;
                    }
                    int code = port.ReadByte();
                    int size = code == 0x01 ? 2 : code == 0x05 ? 3 : code == 0x03 ? 6 : code == 0x02 ? 5 : 0;
                    var frame = new List<byte> { 0x68, 0x10, (byte)code };
                    frame.AddRange(ReadExactly(port.Read, size));
                    if (code == 0x02)
                    {
                        frame.AddRange(ReadExactly(port.Read, frame[7] + 1));
                    }
                    var reply = frame.ToArray();
                    lock (sync)
                    {
                        if (code == 0x01)
                        {
                            memory.Clear();
                        }
                        else if (code == 0x02)
                        {
                            WriteMemory(ToUInt32(reply, 3), reply, 8, reply[7]);
                        }
                        else if (code == 0x03)
                        {
                            var data = ReadMemory(ToUInt32(reply, 3), reply[7]);
                            reply = reply.Take(8).Concat(data).Concat(new byte[1]).ToArray();
                            reply[reply.Length - 1] = (byte)reply.Take(reply.Length - 1).Sum(b => b);
                        }
                    }
                    port.Write(reply, 0, reply.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is OperationCanceledException)
            {
            }
        }
    }
}
