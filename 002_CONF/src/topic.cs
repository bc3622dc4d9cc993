using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace CONF
{
    /// <summary>
    /// 协议(type 6)的主题
    /// </summary>
    public class topic : ICloneable, IChangeStateMonitor
    {
        /// <summary>
        /// 主题类型
        /// </summary>
        public int type { get; set; }

        /// <summary>
        /// 主题名称
        /// </summary>
        public string name { get; set; }

        [JsonIgnore]
        private IList<Parameter2> m_pxs;
        /// <summary>
        /// 主题的字段
        /// </summary>
        public IList<Parameter2> pxs
        {
            get { return m_pxs; }
            set
            {
                m_pxs = value;
                if (m_pxs != null)
                {
                    foreach (Parameter2 item in m_pxs)
                    {
                        item.MonitorParent = this;
                    }
                }
            }
        }

        /// <summary>
        /// 父级协议
        /// </summary>
        [JsonIgnore]
        public Protocol Parent { get; set; }

        /// <summary>
        /// 所属的根节点
        /// </summary>
        [JsonIgnore]
        public IChangeStateMonitor Root { get; set; }

        /// <summary>
        /// 直属的父节点
        /// </summary>
        [JsonIgnore]
        public IChangeStateMonitor MonitorParent { get; set; }

        public void SetChanged(IChangeStateMonitor child = null)
        {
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

        public object Clone()
        {
            topic newtopic = new topic();
            newtopic.type = type;
            newtopic.name = name;
            if (pxs != null)
            {
                List<Parameter2> list = new List<Parameter2>();
                foreach (Parameter2 px in pxs)
                {
                    list.Add((Parameter2)px.Clone());
                }
                newtopic.pxs = list;
            }
            return newtopic;
        }

        /// <summary>
        /// 字节流：主题类型(1字节)，然后是各字段
        /// </summary>
        public byte[] GetBytes()
        {
            MemoryStream memory = new MemoryStream();
            memory.WriteByte((byte)type);
            if (pxs != null)
            {
                foreach (Parameter2 item in pxs)
                {
                    byte[] data = item.GetBytes();
                    memory.Write(data, 0, data.Length);
                }
            }
            return memory.ToArray();
        }

        /// <summary>
        /// 按主题类型从模板创建主题并解析，无此类型或数据不足时返回null
        /// </summary>
        public static topic Parse(byte[] data, ref int offset)
        {
            topic item = Services.TemplateService.CreateTopicByType(data[offset++]);
            if (item == null)
            {
                return null;
            }
            foreach (Parameter2 px in item.pxs)
            {
                if (!px.Parse(data, ref offset))
                {
                    return null;
                }
            }
            return item;
        }
    }
}
