/*
 * Wraps a single optional Parameter for a port's interface, writing and parsing nothing but that
 * parameter's bytes. Setting parameter makes this interface its MonitorParent. Edits flow upward
 * through SetChanged: when Root is known, the root is marked directly; otherwise the call passes
 * to MonitorParent, which may hand back a Root for later calls.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using NLog;
using Newtonsoft.Json;
using System.IO;

namespace CONF
{
    /// <summary>
    /// 描述信号输入类型&协议簇的内容
    /// 接口类，储存采集类型
    /// </summary>
    public class Interface : ICloneable, IDescriptionalObject, INotifyPropertyChanged, IChangeStateMonitor
    {

        [JsonIgnore]
        private Parameter m_parameter;


        /// <summary>
        /// 数值发生改变以后产生的动作
        /// </summary>
        protected void OnRaisePropertyChanged(string propertyName)
        {
            // Subscribers are notified first; the change is then reported upward whether or not
            // anyone listened.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            ///一定会影响
            SetChanged();
        }

        /// <summary>
        /// 对象的名称
        /// </summary>
        public string Name
        {
            get
            {
                return "Interface";
            }
        }
        /// <summary>
        /// 接口类型
        /// </summary>
        public int index { get; set; }

        /// <summary>
        /// 接口类型的名称
        /// </summary>
        public string InterfaceName { get; set; }

        /// <summary>
        /// 参数列表
        /// </summary>
        public Parameter parameter
        {
            get
            {
                return m_parameter;
            }
            set
            {
                // The same reference means no event and no change mark. A new non-null parameter
                // is wired to this interface so that its own changes report here.
                if (m_parameter != value)
                {
                    m_parameter = value;
                    if (m_parameter != null)
                    {
                        m_parameter.MonitorParent = this;
                    }
                    OnRaisePropertyChanged("parameter");
                }
            }
        }

        /// <summary>
        /// 接口关联的描述内容
        /// </summary>
        public string Description { get; set; }

  

        /// <summary>
        /// Clone函数的实现
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // The new Interface has no Root or MonitorParent; whoever receives it, such as the
            // Port _interface setter, attaches it.
            Interface _interface = new Interface();
            _interface.index = this.index;
            _interface.InterfaceName = this.InterfaceName;
            _interface.Description = this.Description;
            if (parameter != null)
            {
                // The parameter is cloned rather than shared, so edits to the copy do not touch
                // the source's parameter.
                _interface.parameter = (Parameter)this.parameter.Clone();
                _interface.parameter.MonitorParent = _interface;
            }
            return _interface;
        }

        /// <summary>
        /// 将参数转换为字节流
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            MemoryStream memory = new MemoryStream();

            // With no parameter the result is an empty array, and Parse likewise consumes no
            // bytes, so both sides stay aligned.
            if (parameter != null)
            {
                byte[] data = parameter.GetBytes();
                memory.Write(data, 0, data.Length);
            }

            return memory.ToArray();
        }

        /// <summary>
        /// log对象
        /// </summary>
        [JsonIgnore]
        private Logger log = LogManager.GetLogger("Interface");
        /// <summary>
        /// 解析参数列表
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        public bool Parse(byte[] data, ref int offset)
        {
            // Parsing fills the existing parameter object, so parameter must already be set before
            // this call. Without one, nothing is read and the method reports success.
            if (parameter != null)
            {
                log.Debug(String.Format("Interface start parse the data, data's Length: {0}, offset: {1}", data.Length, offset));
                // A parameter failure is passed straight back as false, leaving offset wherever
                // the parameter stopped.
                if (!parameter.Parse(data, ref offset))
                {
                    return false;
                }
                log.Debug(String.Format("end parse the data, offset: {0}", offset));
            }
            return true;
        }

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public Interface() { }

        /// <summary>
        /// INotifyPropertyChanged接口的实现
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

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
        /// 对于local port
        /// 对于接口，协议，以及参数
        /// </summary>
        /// <param name="child"></param>
        public void SetChanged(IChangeStateMonitor child = null)
        {
            // Once Root is known, the change goes straight to it, and the calling child inherits
            // the same Root.
            if (Root != null)
            {
                Root.SetChanged(null);
                if (child != null)
                {
                    child.Root = Root;
                }
            }
            else if (MonitorParent != null)
            {
                // Without a Root, the interface passes itself up. A parent that already knows the
                // root, such as a Port with Root set, will then assign this interface's Root.
                MonitorParent.SetChanged(this);
            }
        }
    }
}
