/*
 * Base class for commands and topics. It holds a numeric type, a name and an ordered field list,
 * and it links each field back to its owner so that an edit can climb to the root and mark it
 * changed. It also gives subclasses helpers that deep-copy those three parts, write the fields as
 * bytes in list order, and parse them back in the same order.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace CONF
{
    /// <summary>
    /// 指令与主题共有的部分：类型、名称和字段(pxs)
    /// </summary>
    public abstract class PxsObject : IChangeStateMonitor
    {
        /// <summary>
        /// 类型：指令为InsideCmdType，主题为模板中的主题类型
        /// </summary>
        public int type { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string name { get; set; }

        [JsonIgnore]
        private IList<DataField> m_pxs;
        /// <summary>
        /// 字段
        /// </summary>
        public IList<DataField> pxs
        {
            get { return m_pxs; }
            set
            {
                m_pxs = value;
                if (m_pxs != null)
                {
                    // Each field in a newly assigned list gets this object as its MonitorParent,
                    // so field edits reach SetChanged; items added to the list later are not wired
                    // by this setter.
                    foreach (DataField item in m_pxs)
                    {
                        item.MonitorParent = this;
                    }
                }
            }
        }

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

        /// <summary>
        /// Reports a change upward. When Root is known, the object reports straight to it and hands
        /// Root to the child that reported, so that child's next change goes directly to the root.
        /// Otherwise it forwards to MonitorParent and passes itself along. With neither set, the
        /// change is dropped.
        /// </summary>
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

        /// <summary>
        /// 复制类型、名称和字段到target
        /// </summary>
        protected T CloneTo<T>(T target) where T : PxsObject
        {
            target.type = type;
            target.name = name;
            if (pxs != null)
            {
                // Every field is cloned, so edits to the copy do not reach the source; when pxs is
                // null, target.pxs is left as it was.
                List<DataField> list = new List<DataField>();
                foreach (DataField px in pxs)
                {
                    list.Add((DataField)px.Clone());
                }
                target.pxs = list;
            }
            return target;
        }

        /// <summary>
        /// 将字段转为字节流，写入memory
        /// </summary>
        protected byte[] WriteFields(MemoryStream memory)
        {
            if (pxs != null)
            {
                foreach (DataField item in pxs)
                {
                    byte[] data = item.GetBytes();
                    memory.Write(data, 0, data.Length);
                }
            }
            // Returns everything in the stream, including bytes the caller wrote before the
            // fields, such as topic's type byte.
            return memory.ToArray();
        }

        /// <summary>
        /// 按模板解析各字段，数据不足时返回null
        /// </summary>
        protected static T ParseFields<T>(T item, byte[] data, ref int offset) where T : PxsObject
        {
            // A null item means the template had no object for the type code that was read.
            if (item == null)
            {
                return null;
            }
            // Fields are read in template order, each one advancing offset; the first field that
            // fails to parse rejects the whole item.
            foreach (DataField px in item.pxs)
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
