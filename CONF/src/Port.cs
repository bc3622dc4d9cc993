/*
 * Represents one port of the device: an optional Interface followed by a list of Protocols.
 * GetBytes writes the interface bytes and then each protocol's bytes in list order. Parse reads
 * them back in the same order from a shared offset and stops at the first failure. Setting
 * _interface or protocol makes this port the MonitorParent of the new children. SetChanged either
 * marks the known Root or forwards the change to MonitorParent, from which a Device assigns this
 * port its Root.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using NLog;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace CONF
{
    /// <summary>
    /// 描述信号输入类型&协议簇的内容
    /// 设备逻辑连接端口，用于描述配置信息中与端口配置相关的内容
    /// </summary>
	public class Port : IDescriptionalObject, INotifyPropertyChanged, ICloneable, IChangeStateMonitor
    {

        /// <summary>
        /// 对象的名称
        /// </summary>
        public string Name
        {
            get
            {
                return "Port";
            }
        }

        /// <summary>
        /// 设备的逻辑端口颗粒
        /// </summary>
        public int index { get; set; }

        /// <summary>
        /// 设备通信的物理端口类型接口
        /// </summary>
        [JsonIgnore]
        private Interface m_interface;
        public Interface _interface
        {
            get
            {
                return m_interface;
            }
            set
            {
                // Only a different reference counts as a change. The new interface is parented
                // here so that its changes propagate through this port.
                if (m_interface != value)
                {
                    m_interface = value;
                    if (m_interface != null)
                    {
                        m_interface.MonitorParent = this;
                    }
                    OnRaisePropertyChanged("_interface");
                }
            }
        }

        /// <summary>
        /// 设备的通信协议的集合
        /// </summary>
        [JsonIgnore]
        private IList<Protocol> m_protocol;
        public IList<Protocol> protocol
        {
            get
            {
                return m_protocol;
            }
            set
            {
                // Parents every protocol in the new list. Protocols added to the list later are
                // not parented by this setter and need MonitorParent set by the caller, as Clone
                // does.
                if (m_protocol != value)
                {
                    m_protocol = value;
                    if (m_protocol != null)
                    {
                        foreach (Protocol protocol in m_protocol)
                        {
                            protocol.MonitorParent = this;
                        }
                    }
                    OnRaisePropertyChanged("protocol");
                }
            }
        }

        /// <summary>
        /// 端口关联配置的长度
        /// </summary>
        public UInt32 Size { get; set; }

        /// <summary>
        /// 端口对应设备配置的基址
        /// </summary>
        public UInt32 BaseAddress { get; set; }

        /// <summary>
        /// Port关联的描述信息
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 获取port描述字段
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            // Bytes are concatenated with no length prefix or separator, so Parse relies on each
            // child consuming exactly what its GetBytes produced.
            MemoryStream memory = new MemoryStream();

            if (_interface != null)
            {
                byte[] interfaceBytes = _interface.GetBytes();
                memory.Write(interfaceBytes, 0, interfaceBytes.Length);
            }

            // A null or empty protocol list contributes no bytes.
            if (protocol != null)
            {
                foreach (Protocol item in protocol)
                {
                    byte[] data = item.GetBytes();
                    memory.Write(data, 0, data.Length);
                }
            }

            return memory.ToArray();
        }

        /// <summary>
        /// INotifyPropertyChanged接口的实现
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnRaisePropertyChanged(string propertyName)
        {

            // Listeners are notified first, and the change is then always reported upward, even
            // with no subscribers.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            SetChanged();
        }

        /// <summary>
        /// log对象
        /// </summary>
        [JsonIgnore]
        private Logger log = LogManager.GetLogger("Port");
        /// <summary>
        /// 解析端口的配置数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public bool Parse(byte[] data, ref int offset)
        {
            log.Debug(String.Format("start parse data, data's length: {0}, offset: {1}", data.Length, offset));
            if (_interface != null)
            {
                // The interface is parsed first because GetBytes writes it first; any other order
                // would misalign every following field.
                if (!_interface.Parse(data, ref offset))
                {
                    return false;
                }
            }

            if (protocol != null)
            {
                foreach (Protocol item in protocol)
                {
                    // Protocols are parsed into the existing objects in list order, so the list
                    // must already hold the expected protocols with the right Kind. The first
                    // failure returns false with offset left partway through.
                    if (!item.Parse(data, ref offset))
                    {
                        return false;
                    }
                }
            }

            log.Debug(String.Format("end parse data, offset: {0}", offset));
            return true;
        }

        /// <summary>
        /// Clone函数的实现
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // The clone starts without Root or MonitorParent; Device.Clone and SetByInstance set
            // MonitorParent after cloning.
            Port port = new Port();
            port.BaseAddress = this.BaseAddress;
            port.Description = this.Description;
            port.index = this.index;
            port.Size = this.Size;
            if (this._interface != null)
            {
                // The _interface setter parents the cloned interface to the new port.
                port._interface = (Interface)this._interface.Clone();
            }
            // A new list is always created, so a source with a null protocol list gives an empty
            // list in the copy. Protocols added afterwards bypass the setter and are parented
            // explicitly.
            port.protocol = new ObservableCollection<Protocol>();
            if (this.protocol != null)
            {
                foreach (Protocol subProtocol in this.protocol)
                {
                    Protocol newProtocol = (Protocol)subProtocol.Clone();
                    newProtocol.MonitorParent = port;
                    port.protocol.Add(newProtocol);
                }
            }
            return port;
        }
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public Port() { }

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
        /// 对于device根节点
        /// 对于subport local子节点
        /// </summary>
        /// <param name="child"></param>
        public void SetChanged(IChangeStateMonitor child = null)
        {
            if (Root != null)
            {
                // A known Root is marked directly and passed on to the calling child, such as the
                // Interface, so that child can skip this port on its next change.
                Root.SetChanged();
                if (child != null)
                {
                    child.Root = Root;
                }
            }
            else if (MonitorParent != null)
            {
                // Without a Root, the port reports itself to its parent. When that parent is the
                // Device, Device.SetChanged sets DataChanged and gives this port its Root.
                MonitorParent.SetChanged(this);
            }
        }
    }
}
