/*
 * Finds devices on the local network by sending a UDP broadcast from each IPv4 address of the
 * machine's Ethernet adapters and listing the replies. SearchClick runs the whole search on a
 * background task, and every change to Devices or to controls is sent through the Dispatcher
 * because Devices is bound to listView. SearchDevice turns each reply into a SearchingDevice and
 * skips any whose MAC is already listed. Double-clicking an entry stores its IP and closes with a
 * true dialog result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Windows.Controls.Primitives;
using System.Threading.Tasks;

namespace CONF.Dialogs
{
    /// <summary>
    /// SearchDeviceDialog.xaml 的交互逻辑
    /// </summary>
    public partial class SearchDeviceDialog : Window
    {
        public SearchDeviceDialog()
        {
            InitializeComponent();

            // Devices is bound once as the ItemsSource, so later Clear and Add calls show up
            // without rebinding.
            this.Devices = new ObservableCollection<SearchingDevice>();
            listView.ItemsSource = this.Devices;
        }
        /// <summary>
        /// IP地址
        /// </summary>
        public string IP { get; set; }
        //当前被搜索到的设备
        private void DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Assumes the clicked item's content is a SearchingDevice; IP is what callers read
            // once the dialog returns true.
            IP = ((sender as ListViewItem).Content as SearchingDevice).IP;
            this.DialogResult = true;
            this.Close();
        }
        /// <summary>
        /// 搜索到的设备列表
        /// </summary>
        public ObservableCollection<SearchingDevice> Devices { get; set; }
        //开始搜索
        private void SearchClick(object sender, RoutedEventArgs e)
        {
            //清空壳列表
            Devices.Clear();

            // The button stays disabled until the task ends, so a second search cannot overlap the
            // first.
            btn.IsEnabled = false;
            progressBar.IsIndeterminate = true;
            //获取本机所有的IP地址
            Task t = new Task(() =>
            {
                List<string> ips = new List<string>();
                try
                {
                    // If the lookup throws, ips stays empty, the loop below does nothing and the
                    // controls are still restored.
                    ips = GetLocalIPs();

                }
                catch (Exception ex)
                {
                    // Invoke waits for the UI thread, so the task pauses until the modal message
                    // box is dismissed.
                    this.Dispatcher.Invoke(new Action(() => MessageBox.Show(this, "Error: " + ex.Message)));
                }
                //清空壳列表
                this.Dispatcher.Invoke(
                 new Action(delegate
                 {
                     Devices.Clear();
                 }));
                //获取本机各个网卡的IP地址，依次搜索    
                foreach (var ip in ips)
                {
                    // Adapters are searched one after another, and each call lasts at least one
                    // second because it stops only on a receive timeout; its return value is
                    // ignored.
                    SearchDevice(ip);
                }

                this.Dispatcher.Invoke(
                 new Action(delegate
                 {
                     btn.IsEnabled = true;
                     //选择第一个设备
                     if (Devices.Count > 0)
                     {
                         listView.SelectedIndex = 0;
                     }

                     progressBar.IsIndeterminate = false;
                 }));


            });
            t.Start();
        }
        /// <summary>
        /// 使用指定的IP地址搜索
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public IList<string> SearchDevice(string ip)
        {
            // Binding to port 0 on the given address lets the system pick a free port and sends
            // from that adapter; a bad or unusable address returns null at once.
            UdpClient udpc;
            try
            {
                udpc = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), 0));
            }
            catch
            {
                return null;
            }

            udpc.EnableBroadcast = true;
            udpc.MulticastLoopback = true;

            byte[] asciiBytes = Encoding.ASCII.GetBytes("Device Search");

            try
            {
                // The query is the ASCII text "Device Search" broadcast to port 2001; the socket
                // is closed if sending fails.
                udpc.Send(asciiBytes, asciiBytes.Length, new IPEndPoint(IPAddress.Parse("255.255.255.255"), 2001));
            }
            catch
            {
                udpc.Close();
                return null;
            }

            //得到本地分配的端口号
            int localPort = ((IPEndPoint)(udpc.Client.LocalEndPoint)).Port;
            // Receive overwrites rep with each sender's endpoint.
            IPEndPoint rep = new IPEndPoint(IPAddress.Any, localPort);


            // The loop ends only when Receive throws, normally after 1000 ms with no reply, so
            // each new reply extends the search.
            while (true)
            {
                try
                {
                    udpc.Client.ReceiveTimeout = 1000;
                    byte[] recD = udpc.Receive(ref rep);

                    if (recD != null && recD.Length >= 10)
                    {
                        SearchingDevice dev = new SearchingDevice();
                        dev.IP = string.Format("{0}.{1}.{2}.{3}", recD[0], recD[1], recD[2], recD[3]);
                        dev.MAC = string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", recD[4], recD[5], recD[6], recD[7], recD[8], recD[9]);
                        try
                        {
                            dev.Information = Encoding.UTF8.GetString(recD, 10, recD.Length - 10);
                            // Removes trailing zero characters that pad the text.
                            dev.Information=dev.Information.TrimEnd((Char)0);
                        }
                        catch
                        { }

                        // BeginInvoke lets the receive loop continue without waiting for the UI;
                        // the MAC check runs on the UI thread, so a device answering on two
                        // adapters is listed once, with the first IP seen.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                          {
                              if (!Devices.Any((item) => { return item.MAC == dev.MAC; }))
                              {
                                  Devices.Add(dev);
                              }
                          }));

                    }
                }
                catch
                {
                    break;
                }
            }

            udpc.Close();

            // Every path returns null; results reach the caller only through Devices.
            return null;
        }

        /// <summary>
        /// 获取本机的所有以太网卡的IP地址
        /// </summary>
        /// <returns></returns>
        private List<string> GetLocalIPs()
        {

            List<string> list = new List<string>();
            // Only Ethernet-type interfaces count, and only the first IPv4 unicast address of
            // each, so other adapters and extra addresses are never searched.
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    foreach (var ip in n.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            list.Add(ip.Address.ToString());
                            break;
                        }
                    }
                }
            }

            return list;
        }
    }
    /// <summary>
    /// 正在被搜索的设备
    /// </summary>
    public class SearchingDevice
    {
        /// <summary>
        /// IP地址
        /// </summary>
        public string IP { get; set; }
        /// <summary>
        /// MAC地址
        /// </summary>
        public string MAC { get; set; }
        /// <summary>
        /// 描述
        /// </summary>
        public string Information { get; set; }
    }
}
