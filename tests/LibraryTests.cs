using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Communication.Network;
using DeviceStub;
using TransmitBase;
using Xunit;

namespace Tests
{
    public class TcpLinkerTests : IDisposable
    {
        private readonly TcpListener listener;
        private readonly TcpClient client = new TcpClient();
        private readonly IProtocol linker;

        public TcpLinkerTests()
        {
            // Port 0 lets the system choose a free port, which is then read back from
            // LocalEndpoint.
            listener = new DeviceStandIn().StartTcp(0);
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            // The linker is handed the client that is already connected.
            linker = new TcpLinker { Client = client };
        }

        public void Dispose()
        {
            client.Close();
            listener.Stop();
        }

        [Fact]
        public void StatusAndInfo()
        {
            Assert.Equal(1, linker.RequestDevStatus().Value);
            var info = linker.ReadInfo().Value;
            Assert.Equal("GatewayStandIn", info.Name);
            Assert.StartsWith("01-00-00-00-00", info.Version);
        }

        [Fact]
        public void FirmwareStepsStoreTheImage()
        {
            // The 600 bytes go out in 256-byte blocks (256, 256 and 88) at 0x2000, 0x2100 and
            // 0x2200.
            var image = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();
            Assert.True(linker.Boot().Value);
            Assert.True(linker.Erase().Value);
            for (int i = 0; i < image.Length; i += 256)
            {
                var block = image.Skip(i).Take(256).ToArray();
                Assert.True(linker.DownloadBin((uint)(0x2000 + i), block).Value);
            }
            Assert.True(linker.DownloadBinEnd().Value);
            // A single 600-byte ReadRam returns the whole stored image.
            Assert.Equal(image, linker.ReadRam(0x2000, 600).Value);
            Assert.True(linker.Reset().Value);
        }

        [Fact]
        public void ReadRamAndTraceReportDeviceFailures()
        {
            // Bytes written at address 16 without Boot or Erase are still stored and can be read
            // back.
            linker.DownloadBin(16, new byte[] { 1, 2, 3 });
            var read = linker.ReadRam(16, 3);
            Assert.Equal(0, read.State);
            Assert.Equal(new byte[] { 1, 2, 3 }, read.Value);
            // Sixteen bytes from 0xFFFFFFF8 would run past 0xFFFFFFFF; the failure arrives as
            // State 1 with a null Value, not as an exception.
            var outside = linker.ReadRam(0xFFFFFFF8, 16);
            Assert.Equal(1, outside.State);
            Assert.Null(outside.Value);

            // Trace levels up to MaxTraceLevel are accepted; one level above gives State 1 and
            // Value false.
            Assert.True(linker.TraceOn(DeviceStandIn.MaxTraceLevel).Value);
            var rejected = linker.TraceOn(DeviceStandIn.MaxTraceLevel + 1);
            Assert.Equal(1, rejected.State);
            Assert.False(rejected.Value);
            Assert.True(linker.TraceOff().Value);
        }

        [Fact]
        public void ConfigurationDownloadThenUploadReturnsTheSameBytes()
        {
            var header = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
            var port = Enumerable.Range(0, 2500).Select(i => (byte)(i % 251)).ToArray();
            // The session announces two blocks: the 40-byte header under ID 0xFFFF and port 0.
            Assert.True(linker.DownloadConfigStart(2).Value);
            Assert.True(linker.DownloadPortConfig(0xFFFF, header).Value);
            Assert.True(linker.DownloadPortConfig(0, port).Value);
            Assert.True(linker.DownloadConfigEnd().Value);

            var infos = linker.UploadInfo().Value;
            Assert.Equal(new ushort[] { 0xFFFF, 0 }, infos.Select(i => i.ID));
            Assert.Equal(new ushort[] { 40, 2500 }, infos.Select(i => i.Size));
            Assert.Equal(header, linker.UploadData(0xFFFF, 0, 40).Value);
            // The 2500 port bytes are read in chunks of 1024, 1024 and 452 (2500 − 2048).
            var uploaded = linker.UploadData(0, 0, 1024).Value
                .Concat(linker.UploadData(0, 1024, 1024).Value)
                .Concat(linker.UploadData(0, 2048, 452).Value);
            Assert.Equal(port, uploaded);
        }

        [Fact]
        public void DownloadOutsideASessionGivesValueFalse()
        {
            // Outside a session the call still completes with State 0, but Value is false; a
            // single block of 1025 bytes throws ArgumentOutOfRangeException.
            var result = linker.DownloadPortConfig(0, new byte[10]);
            Assert.Equal(0, result.State);
            Assert.False(result.Value);
            Assert.Throws<ArgumentOutOfRangeException>(() => linker.DownloadConfig(0, 0, new byte[1025]));
        }
    }

    /// <summary>
    /// Linker's framing and reply checks against replies a test writes by hand.
    /// </summary>
    public class LinkerReplyTests
    {
        private class ScriptedLinker : NetworkLinker
        {
            public MemoryStream Replies = new MemoryStream();
            /// <summary>
            /// Reads take bytes from Replies, and writes claim full success, so each test scripts
            /// the device side as one byte stream.
            /// </summary>
            protected override int OnRead(byte[] buff, int offset, int size) => Replies.Read(buff, offset, size);
            protected override int OnWrite(byte[] data) => data.Length;
        }

        private static ScriptedLinker Answering(params byte[] stream)
        {
            return new ScriptedLinker { Replies = new MemoryStream(stream) };
        }

        [Fact]
        public void WrongLengthOrClosedPeerThrows()
        {
            // Each reply has a length or content that does not fit its request, or no bytes at
            // all, and each one throws.
            Assert.Throws<Exception>(() => Answering(0, 1, 10).RequestDevStatus());
            Assert.Throws<Exception>(() => Answering(0, 3, 1, 0xA5, 0).Erase());
            Assert.Throws<Exception>(() => Answering(0, 2, 1, 0x00).Erase());
            Assert.Throws<Exception>(() => Answering().Reset());
            // The reply declares 33 bytes but only two follow, so the read hits the end of the
            // stream and reports a closed peer.
            var closed = Assert.Throws<Exception>(() => Answering(0, 33, 7, 0x41).ReadInfo());
            Assert.Equal("remote peer has closed", closed.Message);
            Assert.Throws<Exception>(() => Answering(0, 8, 0x10, 0, 0, 0, 0, 0, 0, 0).UploadData(0, 0, 4));
            // A single byte cannot form the two-byte length, which is also reported as a closed
            // peer.
            var cutHeader = Assert.Throws<Exception>(() => Answering(0).UploadInfo());
            Assert.Equal("remote peer has closed", cutHeader.Message);
        }

        [Fact]
        public void UploadInfoRejectsFailureAndShortList()
        {
            // A reply starting with 0x8F yields State 1 instead of an exception.
            Assert.Equal(1, Answering(0, 3, 0x8F, 0, 0).UploadInfo().State);
            // This seven-byte reply is too short for the list it declares, so it gives State 1 and
            // a null Value.
            var shortList = Answering(0, 7, 0x0F, 0, 2, 0, 1, 0, 9).UploadInfo();
            Assert.Equal(1, shortList.State);
            Assert.Null(shortList.Value);
        }

        [Fact]
        public void DownloadPortConfigStopsAtTheFirstFailedBlock()
        {
            // 3000 bytes need three blocks of at most 1024 bytes, but only two replies are queued,
            // and the second has its first byte set to 0x8D.
            var first = new byte[7 + 1024];
            var failed = new byte[7 + 1024];
            failed[0] = 0x8D;
            var replies = new MemoryStream();
            foreach (var reply in new[] { first, failed })
            {
                // Each reply is framed with its two-byte length, high byte first.
                replies.Write(new[] { (byte)(reply.Length >> 8), (byte)reply.Length });
                replies.Write(reply);
            }
            replies.Position = 0;
            var linker = new ScriptedLinker { Replies = replies };
            Assert.False(linker.DownloadPortConfig(0, new byte[3000]).Value);
            // Both replies are consumed and nothing more is read; a third request would have
            // thrown when reading from the drained stream.
            Assert.Equal(replies.Length, replies.Position);
        }
    }

    public class SerialPortHelperTests : IDisposable
    {
        private readonly Process socat;
        private readonly string device;
        private readonly string program;

        public SerialPortHelperTests()
        {
            // A GUID suffix gives each test its own link paths.
            var name = Guid.NewGuid().ToString("N");
            device = "/tmp/ttyDev" + name;
            program = "/tmp/ttyProg" + name;
            // socat creates two raw pseudo-terminals with echo off and links them at these paths,
            // so bytes written on one side appear on the other.
            socat = Process.Start("socat", $"pty,raw,echo=0,link={device} pty,raw,echo=0,link={program}");
            // Waits up to 100 × 50 ms, which is 5 s, for both links to appear.
            for (int i = 0; i < 100 && !(File.Exists(device) && File.Exists(program)); i++)
            {
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            socat.Kill();
            // The link paths are deleted only after the process has exited.
            socat.WaitForExit();
            File.Delete(device);
            File.Delete(program);
        }

        private SerialPort Open(string name)
        {
            var port = SerialPortHelper.InitSerialPort(name);
            port.Open();
            return port;
        }

        [Fact]
        public void DownloadThenReadBackAgainstTheStandIn()
        {
            using var devicePort = Open(device);
            new Thread(() => new DeviceStandIn().ServeSerial(devicePort)) { IsBackground = true }.Start();
            using var port = Open(program);
            var image = Enumerable.Range(0, 300).Select(i => (byte)(i * 3 + 1)).ToArray();

            Assert.True(SerialPortHelper.ERom(port));
            Assert.True(SerialPortHelper.DownloadProgram(port, image, 0x0800D000));
            // The 300 bytes are read back as 128, 128 and 44 from 0x0800D000, 0x0800D080 and
            // 0x0800D100.
            var read = SerialPortHelper.Read(port, 0x0800D000, 128)
                .Concat(SerialPortHelper.Read(port, 0x0800D080, 128))
                .Concat(SerialPortHelper.Read(port, 0x0800D100, 44));
            Assert.Equal(image, read);
            Assert.True(SerialPortHelper.End(port));
        }

        [Fact]
        public void BadEchoBadSumAndSilence()
        {
            using var devicePort = Open(device);
            using var port = Open(program);
            // Replies are queued before the request, so they wait in the program side's buffer.
            devicePort.Write(new byte[] { 0x68, 0x10, 0x01, 0x04, 0x7E }, 0, 5);
            Thread.Sleep(100);
            // The five queued bytes are not an accepted answer, so ERom returns false.
            Assert.False(SerialPortHelper.ERom(port, 3));

            var frame = new byte[] { 0x68, 0x10, 0x03, 0, 0, 0, 0, 2, 0xAA, 0xBB, 0 };
            // The last byte is the byte sum of the first ten plus one, so the checksum is off by
            // one and Read returns null.
            frame[10] = (byte)(frame.Take(10).Sum(b => b) + 1);
            devicePort.Write(frame, 0, frame.Length);
            Thread.Sleep(100);
            Assert.Null(SerialPortHelper.Read(port, 0, 2));

            // Nothing is queued for End, so its read times out with TimeoutException.
            Assert.Throws<TimeoutException>(() => SerialPortHelper.End(port));
        }
    }
}
