/*
 * Walks one configuration download over TCP: connect, check the device status, open a download
 * session, send one buffer under index 0xFFFF and three under indexes 0 to 2, then end the
 * session. Each check that fails closes the client before throwing, so the socket is not left open
 * on those paths.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Communication.Network
{
    static class DemoCode
    {
        /*************************
         *显示使用的使用步骤
         *************************/
        private static void Demo()
        {
            var tcpClient = new TcpClient();
            tcpClient.Connect(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 9527));
            // TcpLinker only wraps the client handed to it and opens nothing itself, so Connect
            // must come first.
            IProtocol protocol = new TcpLinker() { Client = tcpClient};

            var result = protocol.RequestDevStatus();
            if (result.State == 0 && result.Value != 0x01)
            {
                tcpClient.Close();
                throw new Exception("设备状态不正常，配置失败");
            }
            // The count 4 matches the four DownloadPortConfig calls that follow.
            var retData = protocol.DownloadConfigStart(4);
            if(retData.State== 0 && retData.Value == false)
            {
                tcpClient.Close();
                throw new Exception("下载使用的参数不正确");
            }
            // demo code 
            byte[] buffer = new byte[1048576];
            // Each 1 MiB zero buffer goes out through DownloadPortConfig as 1024 DownloadConfig
            // blocks of 1024 bytes.
            retData = protocol.DownloadPortConfig(0xFFFF, buffer);
            if (retData.State != 0 || retData.Value != true)
            {
                tcpClient.Close();
                throw new Exception("下载失败, 远端数据不正常");
            }
            for (int i = 0; i < 3; ++i)
            {
                byte[] buffer1 = new byte[1048576];
                retData = protocol.DownloadPortConfig((ushort)i, buffer1);
                if (retData.State != 0 || retData.Value != true)
                {
                    tcpClient.Close();
                    throw new Exception("下载失败，远端数据不正确");
                }
            }
            var ret = protocol.DownloadConfigEnd();
            if (ret.Value != true || ret.State != 0)
            {
                tcpClient.Close();
                throw new Exception("下载失败");
            }
            tcpClient.Close();
            // demo end
        }
    }
}
