/*
 * Holds the root of the configuration tree: device-wide settings, a password stored as the value
 * returned by Utils.ComputeMd5, and a list of Port children. GetBytes writes conf_ver, version and
 * Identification as four bytes each, followed by the password bytes. Parse reads the same layout
 * from a shared offset and rejects data whose conf_ver or version differ from the values already
 * on the instance, so those must be set before parsing. The constructor makes the device its own
 * Root, so changes climbing through MonitorParent end in SetChanged here, which sets DataChanged
 * and gives the reporting child its Root.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using CONF.Services;
using NLog;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace CONF
{
    /// <summary>
    /// 配置下载工具配置文件的根节点
    /// </summary>
    public class Device : IDescriptionalObject, ICloneable, INotifyPropertyChanged, IChangeStateMonitor
    {


        /// <summary>
        /// 对象的名称
        /// </summary>
        public string Name
        {
            get
            {
                return "Device";
            }
        }

        /// <summary>
        /// 配置文件的版本号
        /// </summary>
        public int version { get; set; }

        /// <summary>
        /// 设备厂商的名称
        /// </summary>
        public string vendor_name { get; set; }

        /// <summary>
        /// 设备名称
        /// </summary>
        public string device_name { get; set; }

        /// <summary>
        /// 设备的辨识码
        /// </summary>
        public uint Identification { get; set; }

        /// <summary>
        /// 设备的口数
        /// </summary>
        public int PortNum { get; set; }

        /// <summary>
        /// 配置的基址
        /// </summary>
        public uint BaseAddress { get; set; }

        /// <summary>
        /// 配置的大小
        /// </summary>
        public uint Size { get; set; }

        /// <summary>
        /// 配置验证码
        /// </summary>
        public uint conf_ver { get; set; }

        /// <summary>
        /// 配置关联的描述信息
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 设备输入变量的字节数
        /// </summary>
        public int input_len { get; set; }

        /// <summary>
        /// 设备输出变量的字节数
        /// </summary>
        public int output_len { get; set; }

        /// <summary>
        /// 设备配置下载的密码，不能被序列化到XML
        /// </summary>
        [JsonIgnore]
        private string password = String.Empty;
        /// <summary>
        /// 设备配置下载的密码
        /// </summary>
        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                // Comparing first means that assigning the same value raises no event and leaves
                // DataChanged untouched. Any real change, including null versus empty, goes
                // through OnRaisePropertyChanged.
                if (password != value)
                {
                    password = value;
                    OnRaisePropertyChanged("Password");
                }
            }
        }

        /// <summary>
        /// log对象
        /// </summary>
        [JsonIgnore]
        private Logger log = LogManager.GetLogger("Device");

        /// <summary>
        /// 设置设备的验证密码
        /// </summary>
        /// <param name="pwd">密码</param>
        public void SetPassword(string pwd)
        {
            // The stored password is always the value returned by Utils.ComputeMd5, never the text
            // passed in, so ValidPassword must run a candidate through the same call before
            // comparing.
            Password = Utils.ComputeMd5(pwd);
        }
        /// <summary>
        /// 判断设备的验证密码是否正常
        /// </summary>
        /// <param name="pwd"></param>
        /// <returns></returns>
        public bool ValidPassword(string pwd)
        {
            // The candidate is converted the same way SetPassword does and compared with the
            // stored value by ordinal string equality. A password assigned directly rather than
            // through SetPassword matches only if it already equals that converted value.
            string md5Pwd = Utils.ComputeMd5(pwd);
            if (md5Pwd == Password)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 是否配置了设备配置下载的密码
        /// </summary>
        [JsonIgnore]
        public bool NeedPassword
        {
            get
            {
                // Null and whitespace-only passwords both count as no password. For example, the
                // eight spaces that GetBytes writes for a null password trim to an empty string,
                // so NeedPassword is false after such data is parsed.
                string password = Password != null ? Password.Trim() : "";
                bool bNeedPassword = !String.IsNullOrEmpty(password);
                return bNeedPassword;
            }
        }
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public Device()
        {
            // Assigning null differs from the empty-string initial value, so the setter raises
            // PropertyChanged and runs SetChanged, leaving a newly built Device with DataChanged
            // already true.
            Password = null;
            // The device is its own Root, so the Root that SetChanged hands down to children
            // always resolves to this instance.
            Root = this;
        }


        /// <summary>
        /// 将配置转换为字节流
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            // Output layout is 4 bytes conf_ver, 4 bytes version, 4 bytes Identification, then the
            // password bytes. Parse reads the fields in the same order, so the two methods must
            // change together.
            MemoryStream memory = new MemoryStream();

            byte[] newData = BitConverter.GetBytes(this.conf_ver);   // val == 0xAA000001			Little Endian	01 00 00 AA
            Utils.EndianHandle(newData, 4);          // Big Endian		AA 00 00 01
            memory.Write(newData, 0, 4);

            newData = BitConverter.GetBytes(this.version);         // val == 0xAA000001			Little Endian	01 00 00 AA
            Utils.EndianHandle(newData, 4);          // Big Endian		AA 00 00 01
            memory.Write(newData, 0, newData.Length);

            newData = BitConverter.GetBytes(this.Identification);   // val == 0xAA000001			Little Endian	01 00 00 AA
            Utils.EndianHandle(newData, 4);          // Big Endian		AA 00 00 01
            memory.Write(newData, 0, newData.Length);

            if (this.Password == null)
            {
                // A null password is written as eight spaces encoded in UTF-8, which gives the
                // eight bytes that Parse reads for the password. A non-null password is written at
                // its own encoded length.
                newData = System.Text.Encoding.UTF8.GetBytes(new String(' ', 8));
            }
            else
            {
                newData = System.Text.Encoding.UTF8.GetBytes(this.Password);
            }
            memory.Write(newData, 0, newData.Length);

            // For example, with a null password the result is 20 bytes: 12 header bytes plus 8
            // spaces.
            return memory.ToArray();
        }

        /// <summary>
        /// 解析与设备配置相关的数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public bool Parse(byte[] data, ref int offset)
        {

            // Parse consumes data starting at offset and advances offset past each field it reads,
            // so a caller can chain further Parse calls on the same buffer.
            log.Debug(String.Format("start to parse the data, data's length: {0}, offset: {1}", data.Length, offset));

            // Each 4-byte field goes through Utils.EndianHandle before BitConverter reads it,
            // mirroring the handling in GetBytes.
            Utils.EndianHandle(data, offset, 4, 4);
            UInt32 compatible_version = BitConverter.ToUInt32(data, offset);
            offset += 4;
            // The first field must equal this instance's conf_ver. On a mismatch the method
            // returns false with offset already advanced by 4, so the offset is not at a field
            // boundary the caller can continue from.
            if (compatible_version != this.conf_ver)
            {
                log.Error("the target's con_version is not match the selected device");
                return false;
            }

            Utils.EndianHandle(data, offset, 4, 4);
            int device_version = BitConverter.ToInt32(data, offset);
            offset += 4;
            // version is checked the same way; by this point offset has advanced by 8.
            if (device_version != this.version)
            {
                log.Error("the target's version is not match the selected device");
                return false;
            }

            Utils.EndianHandle(data, offset, 4, 4);
            // Identification is not checked: the value from the data replaces the current one.
            this.Identification = BitConverter.ToUInt32(data, offset);
            offset += 4;

            // The password is always exactly 8 bytes decoded as UTF-8 and stored as-is through the
            // setter. Trailing spaces therefore stay in Password, and a differing value raises
            // PropertyChanged. After this step the header has consumed 20 bytes in total.
            this.Password = Encoding.UTF8.GetString(data, offset, 8);
            offset += 8;

            log.Debug(String.Format("end parse the data, offset: {0}", offset));
            return true;
        }

        /// <summary>
        /// 数据是否发生了变化
        /// </summary>
        [JsonIgnore]
        public bool DataChanged { get; set; }

        /// <summary>
        /// INotifyPropertyChanged接口的实现
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 设备配置的子节点
        /// </summary>
        [JsonIgnore]
        private IList<Port> children;
        /// <summary>
        /// Replacing the list makes this device the MonitorParent of every Port in it, so later
        /// changes inside a Port reach SetChanged here. Ports added to the same list afterwards are
        /// not wired up by this setter.
        /// </summary>
        public IList<Port> Children
        {
            get
            {
                return children;
            }
            set
            {
                if (children != value)
                {
                    children = value;
                    if (children != null)
                    {
                        foreach (Port child in children)
                        {
                            child.MonitorParent = this;
                        }
                    }
                    OnRaisePropertyChanged("Children");
                }
            }
        }
        /// <summary>
        /// Clone函数的实现
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // The copy is built through the constructor, so it is its own Root and already has
            // DataChanged set to true.
            Device device = new Device();
            device.version = this.version;
            device.vendor_name = this.vendor_name;
            device.device_name = this.device_name;
            device.Identification = this.Identification;
            device.PortNum = this.PortNum;
            device.BaseAddress = this.BaseAddress;
            device.Size = this.Size;
            device.conf_ver = this.conf_ver;
            device.Description = this.Description;
            device.input_len = this.input_len;
            device.output_len = this.output_len;
            device.Password = this.Password;
            // A fresh collection is always created, so the clone never shares the list with the
            // source. A source with null children yields an empty list rather than null.
            device.Children = new ObservableCollection<Port>();
            if (children != null)
            {
                foreach (Port subPort in children)
                {
                    // Each Port is deep-cloned and pointed at the new device as MonitorParent, so
                    // changes in the copy mark only the copy as changed.
                    Port newPort = (Port)subPort.Clone();
                    newPort.MonitorParent = device;
                    device.children.Add(newPort);
                }
            }
            return device;
        }

        /// <summary>
        /// 从老Device恢复配置
        /// </summary>
        /// <param name="device">老的device</param>
        public void SetByInstance(Device device)
        {
            // Copies every setting from device into this existing instance. Unlike Clone, the
            // object's identity, Root and PropertyChanged subscribers stay the same.
            version = device.version;
            vendor_name = device.vendor_name;
            device_name = device.device_name;
            Identification = device.Identification;
            PortNum = device.PortNum;
            BaseAddress = device.BaseAddress;
            Size = device.Size;
            conf_ver = device.conf_ver;
            Description = device.Description;
            input_len = device.input_len;
            output_len = device.output_len;
            // Password goes through the setter, so a differing value raises PropertyChanged and
            // sets DataChanged.
            Password = device.Password;
            // Assigning a new collection raises PropertyChanged for Children and sets DataChanged,
            // even when the source has no ports.
            Children = new ObservableCollection<Port>();
            if ((device.Children != null) && (device.Children.Count > 0))
            {
                foreach (Port subPort in device.Children)
                {
                    Port newPort = (Port)subPort.Clone();
                    // Ports are added after the Children setter has already run, so their
                    // MonitorParent has to be set here explicitly.
                    newPort.MonitorParent = this;
                    Children.Add(newPort);
                }
            }
        }

        /// <summary>
        /// 数值发生改变以后产生的动作
        /// </summary>
        protected void OnRaisePropertyChanged(string propertyName)
        {
            // The null check skips the event when nobody has subscribed. SetChanged still runs, so
            // DataChanged is set in either case.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            /// 需要保存配置
            SetChanged();
        }
        /// <summary>
        /// 所属的根节点
        /// </summary>
        [JsonIgnore]
        public IChangeStateMonitor Root
        {
            get;
            set;
        }


        /// <summary>
        /// 直属的父节点
        /// </summary>
        [JsonIgnore]
        public IChangeStateMonitor MonitorParent
        {
            get;
            set;
        }

        /// <summary>
        /// 设置变化标记
        /// </summary>
        /// <param name="child"></param>
        public void SetChanged(IChangeStateMonitor child = null)
        {
            // The device is the top of the chain, so it records the change itself instead of
            // passing it further up.
            this.DataChanged = true;
            if (child != null)
            {
                // The calling child receives this device's Root, which is the device itself. Its
                // later changes then go straight to the root without climbing through intermediate
                // parents.
                child.Root = Root;
            }
        }
    }
}
