using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace CONF
{
    /// <summary>
    /// 节点指令，pxs[0]为功能码
    /// </summary>
    public class Command : ICloneable, IChangeStateMonitor
    {
        /// <summary>
        /// 指令类型(InsideCmdType)
        /// </summary>
        public int type { get; set; }

        /// <summary>
        /// 指令名称
        /// </summary>
        public string name { get; set; }

        [JsonIgnore]
        private IList<Parameter2> m_pxs;
        /// <summary>
        /// 指令的字段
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
        /// 父级节点
        /// </summary>
        [JsonIgnore]
        public Node Parent { get; set; }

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
            Command newcmd = new Command();
            newcmd.type = type;
            newcmd.name = name;
            if (pxs != null)
            {
                List<Parameter2> list = new List<Parameter2>();
                foreach (Parameter2 px in pxs)
                {
                    list.Add((Parameter2)px.Clone());
                }
                newcmd.pxs = list;
            }
            return newcmd;
        }

        /// <summary>
        /// 将指令的字段转为字节流
        /// </summary>
        public byte[] GetBytes()
        {
            MemoryStream memory = new MemoryStream();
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
        /// 按offset处的功能码从模板创建指令并解析，无此功能码或数据不足时返回null
        /// </summary>
        public static Command Parse(byte[] data, ref int offset)
        {
            Command cmd = Services.TemplateService.CreateCmdByFuncCode(data[offset]);
            if (cmd == null)
            {
                return null;
            }
            foreach (Parameter2 px in cmd.pxs)
            {
                if (!px.Parse(data, ref offset))
                {
                    return null;
                }
            }
            return cmd;
        }
    }
}
