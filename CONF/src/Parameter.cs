/*
 * Holds an ordered list of DataField values and turns them into a byte stream and back. GetBytes
 * joins each field's bytes in list order with no count or length prefix, and Parse reads the same
 * fields in the same order from a shared offset, so both sides need the same field list. Assigning
 * DataFields makes this object each field's MonitorParent, and change notices travel through
 * SetChanged either straight to Root or up to MonitorParent. Clone builds a detached deep copy
 * whose fields point back at the copy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using NLog;
using Newtonsoft.Json;
using System.IO;
using System.Collections.ObjectModel;

namespace CONF
{
    /// <summary>
    /// 参数受保护的属性index
    /// </summary>
	public class Parameter : ICloneable, IDescriptionalObject, INotifyPropertyChanged, IChangeStateMonitor
    {
        /// <summary>
        /// 参数受保护的属性index
        /// </summary>
        public int index { get; set; }


        [JsonIgnore]
        private IList<DataField> m_pxs;
        /// <summary>
        /// 参数的集合
        /// 典型例子：IP地址，端口号
        /// </summary>
        public IList<DataField> DataFields
        {
            get
            {
                return m_pxs;
            }
            set
            {
                // Only a different list reference is handled; assigning the same list again
                // neither re-links the fields nor marks a change.
                if (m_pxs != value)
                {
                    m_pxs = value;
                    if (m_pxs != null)
                    {
                        // Each field is linked back here so that its own change notices reach this
                        // parameter through SetChanged.
                        foreach (DataField item in m_pxs)
                        {
                            item.MonitorParent = this;
                        }
                    }
                    OnRaisePropertyChanged("DataFields");
                }
            }
        }

        /// <summary>
        /// 参数的描述
        /// </summary>
        public string Description { get; set; }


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
        /// clone函数
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            Parameter parameter = new Parameter();
            parameter.index = this.index;
            parameter.Description = this.Description;
            // The copy always gets a non-null, empty ObservableCollection, even when this
            // parameter has no fields; the setter fires here, but the new copy has no Root or
            // MonitorParent, so the notice goes nowhere.
            parameter.DataFields = new ObservableCollection<DataField>();
            if (this.DataFields != null)
            {
                foreach (DataField px in this.DataFields)
                {
                    DataField newPx = (DataField)px.Clone();
                    // Fields added through Add bypass the DataFields setter, so the link back to
                    // the copy is set by hand.
                    newPx.MonitorParent = parameter;
                    parameter.DataFields.Add(newPx);
                }
            }
            return parameter;
        }

        /// <summary>
        /// 将字段转换为字节流
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            // With null or empty DataFields the result is an empty array.
            MemoryStream memory = new MemoryStream();

            if (DataFields != null)
            {
                foreach (DataField item in DataFields)
                {
                    byte[] data = item.GetBytes();

                    memory.Write(data, 0, data.Length);
                }
            }

            return memory.ToArray();
        }

        /// <summary>
        /// log对象
        /// </summary>
        [JsonIgnore]
        private Logger log = LogManager.GetLogger("Parameter");
        /// <summary>
        /// 解析参数
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        public bool Parse(byte[] data, ref int offset)
        {
            log.Debug(String.Format("Start Parse data, data's Length: {0}, offset: {1}", data.Length, offset));
            if (DataFields != null)
            {
                foreach (DataField subPxs in DataFields)
                {
                    // The first field that fails ends parsing with false; offset is left wherever
                    // that field left it, and later fields are not read.
                    if (!subPxs.Parse(data, ref offset))
                    {
                        return false;
                    }
                }
            }

            log.Debug(String.Format("end Parse data, offset: {0}", offset));
            return true;
        }

        /// <summary>
        /// 数值发生改变以后产生的动作
        /// </summary>
        protected void OnRaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            // Runs whether or not anyone listens, so every raised notice also marks the tree as
            // changed.
            SetChanged();
        }

        /// <summary>
        /// 设置变化标记
        /// 对于local port
        /// 对于接口，协议，以及参数
        /// </summary>
        /// <param name="child"></param>
        public void SetChanged(IChangeStateMonitor child = null)
        {
            // With a known Root the notice goes there directly and the Root is handed to the
            // reporting child, so that child can report straight to the Root next time; otherwise
            // the notice climbs one level to MonitorParent with this as the child, which lets an
            // ancestor that knows the Root pass it down here.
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
                MonitorParent.SetChanged(this);
            }
        }

        /// <summary>
        /// INotifyPropertyChanged接口的实现
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public Parameter() { }
    }
}
