/*
 * Describes one protocol of a port: counters and limits, an optional Parameter, and, depending on
 * Kind, a list of Node objects or a list of topic objects. GetBytes writes the parameter bytes,
 * then for Kind 0 a one-byte node count plus each node, or for Kind 6 a one-byte topic count plus
 * each topic. Parse fills the existing parameter and rebuilds the list, creating nodes through
 * Services.TemplateService.CreateNode and topics through topic.Parse. Change notification follows
 * the same Root/MonitorParent chain as Port and Interface.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using NLog;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.IO;
using System.Collections.ObjectModel;

namespace CONF
{
    /// <summary>
    /// 描述目标支持的协议簇
    /// </summary>
	public class Protocol : INotifyPropertyChanged, ICloneable, IDescriptionalObject, IChangeStateMonitor
    {
        /// <summary>
        /// 协议簇的序号
        /// </summary>
        public int index { get; set; }

        /// <summary>
        /// 协议簇的类型
        /// </summary>
        public int Kind { get; set; }


        [JsonIgnore]
        private String _name;

        /// <summary>
        /// 序列化的XML文件中的名称
        /// </summary>
        public String ProtocolName
        {
            get { return _name; }
            set
            {
                // ProtocolName is the only plain value here that raises PropertyChanged and marks
                // the tree changed. The numeric properties are auto-properties and change
                // silently.
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged("ProtocolName");
                }
            }
        }


        /// <summary>
        /// 节点数
        /// </summary>
        public Int32 NodeNum { get; set; }

        /// <summary>
        /// 指令个数
        /// </summary>
        public Int32 CommandCount { get; set; }


        [JsonIgnore]
        private Parameter m_parameter;

        /// <summary>
        /// 外设的参数，端口号和IP地址
        /// </summary>
        public Parameter parameter
        {
            get
            {
                return m_parameter;
            }
            set
            {
                // A new parameter is parented to this protocol so that its edits report upward
                // through SetChanged here.
                if (m_parameter != value)
                {
                    m_parameter = value;
                    if (m_parameter != null)
                    {
                        m_parameter.MonitorParent = this;
                    }
                    RaisePropertyChanged("parameter");
                }
            }
        }

       
        [JsonIgnore]
        private ObservableCollection<Node> _nodes;

        /// <summary>
        /// 协议关联的描述信息
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 配置数据的节点
        /// </summary>
        public ObservableCollection<Node> nodes
        {
            get
            {
                return _nodes;
            }
            set
            {
                // Each node in the assigned collection gets this protocol as MonitorParent. Items
                // added to the collection later are not covered by this setter.
                if (_nodes != value)
                {
                    _nodes = value;
                    if (_nodes != null)
                    {
                        foreach (Node item in _nodes)
                        {
                            item.MonitorParent = this;
                        }
                    }
                    RaisePropertyChanged("nodes");
                }
            }
        }

        private ObservableCollection<topic> _topics;
        /// <summary>
        /// 主题的集合
        /// </summary>
        public ObservableCollection<topic> topics
        {
            get
            {
                return _topics;
            }
            set
            {
                // Topics get both MonitorParent and Parent set to this protocol, whereas the nodes
                // setter sets only MonitorParent.
                if (_topics != value)
                {
                    _topics = value;
                    if (_topics != null)
                    {
                        foreach (topic item in _topics)
                        {
                            item.MonitorParent = this;
                            item.Parent = this;
                        }
                    }
                    RaisePropertyChanged("topics");
                }
            }
        }

        /// <summary>
        /// 最大节点数
        /// </summary>
        public Int32 NodeMaxNum { get; set; }

        /// <summary>
        /// 最大指令个数
        /// </summary>
        public Int32 MaxCommandCount { get; set; }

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
        /// 当前协议所属的local port的对象
        /// </summary>
        [JsonIgnore]
        public IChangeStateMonitor MonitorParent
        {
            get;
            set;
        }


        protected void RaisePropertyChanged(string propertyName)
        {
            // Listeners are notified before the change is reported upward; SetChanged runs even
            // when there are no listeners.
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            SetChanged();
        }

    

        /// <summary>
        /// 对象的Clone函数
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // The copy starts without Root or MonitorParent; the owning Port sets MonitorParent
            // when it adds the copy.
            Protocol protocol = new Protocol();
            protocol.index = this.index;
            protocol.Kind = this.Kind;
            // ProtocolName goes through its setter, so the new object runs SetChanged at once.
            // That call does nothing yet because the copy has neither Root nor MonitorParent.
            protocol.ProtocolName = this.ProtocolName;
            protocol.NodeNum = this.NodeNum;
            protocol.CommandCount = this.CommandCount;
            protocol.MaxCommandCount = this.MaxCommandCount;
            protocol.NodeMaxNum = this.NodeMaxNum;
            protocol.Description = this.Description;

            if (parameter != null)
            {
                protocol.parameter = (Parameter)this.parameter.Clone();
                protocol.parameter.MonitorParent = protocol;
            }

            // New collections are created even when the source lists are null, so a clone always
            // has non-null nodes and topics. Each cloned item gets this new protocol as both
            // Parent and MonitorParent.
            protocol.nodes = new ObservableCollection<Node>();
            if (nodes != null)
            {
                foreach (Node item in nodes)
                {
                    Node newnode = (Node)item.Clone();
                    newnode.Parent = protocol;
                    newnode.MonitorParent = protocol;
                    protocol.nodes.Add(newnode);
                }
            }

            protocol.topics = new ObservableCollection<topic>();
            if (topics != null)
            {
                foreach (topic item in topics)
                {
                    topic newtopic = (topic)item.Clone();
                    newtopic.Parent = protocol;
                    newtopic.MonitorParent = protocol;
                    protocol.topics.Add(newtopic);
                }
            }
            return protocol;
        }


        /// <summary>
        /// INotifyPropertyChanged接口的实现
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// log对象
        /// </summary>
        [JsonIgnore]
        private Logger log = LogManager.GetLogger("Protocol");
        /// <summary>
        /// 将配置数据，参数转换为字节流
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            MemoryStream memory = new MemoryStream();
            byte[] data = null;
            // Parameter bytes always come first, before any count byte.
            if (parameter != null)
            {
                data = parameter.GetBytes();
                memory.Write(data, 0, data.Length);
            }

            // Only Kind 0 and Kind 6 write a list. Any other Kind produces just the parameter
            // bytes, and Parse reads nothing further for it.
            if (Kind == 0)
            {
                if (nodes != null)
                {
                    // The count is written as one byte, so the value stored is the count modulo
                    // 256. For example, 300 nodes are written with a count of 44, while all 300
                    // nodes still follow it.
                    memory.WriteByte((byte)nodes.Count);
                    foreach (Node item in nodes)
                    {
                        data = item.GetBytes();
                        memory.Write(data, 0, data.Length);
                    }
                }
                else
                {
                    // A null list is written as a single zero count byte, which Parse reads back
                    // as an empty collection.
                    memory.WriteByte(0);
                }
            }
            else if (Kind == 6)
            {
                if (topics != null)
                {
                    // Topics follow the same one-byte count rule as nodes.
                    memory.WriteByte((byte)topics.Count);
                    foreach (topic item in topics)
                    {
                        data = item.GetBytes();
                        memory.Write(data, 0, data.Length);
                    }
                }
                else
                {
                    memory.WriteByte(0);
                }
            }
            return memory.ToArray();
        }

        /// <summary>
        /// 解析配置数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public bool Parse(byte[] data, ref int offset)
        {
            log.Debug(String.Format("start to parse data, data's length: {0}, offset: {1}", data.Length, offset));

            // The parameter is parsed into the existing object first, matching the order used by
            // GetBytes.
            if (parameter != null)
            {
                if (!parameter.Parse(data, ref offset))
                {
                    return false;
                }
            }

            if (Kind == 0)
            {
                // Reads the one-byte count, in the range 0 to 255, and advances offset past it.
                byte nodeRealSize = data[offset++];
                // The list is replaced with an empty collection before reading, which raises
                // PropertyChanged. If an item fails later, nodes stays this empty collection.
                nodes = new ObservableCollection<Node>();
                if (nodeRealSize > 0)
                {
                    List<Node> tmpList = new List<Node>();
                    for (int i = 0; i < nodeRealSize; i++)
                    {
                        // Each node comes from TemplateService.CreateNode and fills itself from
                        // data through its own Parse, which advances offset.
                        Node item = Services.TemplateService.CreateNode();
                        if (item != null)
                        {
                            item.Parent = this;
                            item.MonitorParent = this;
                            // A failed node parse aborts with false and discards the nodes parsed
                            // so far.
                            if (!item.Parse(data, ref offset))
                            {
                                return false;
                            }
                            tmpList.Add(item);
                        }
                        else
                        {
                            // When CreateNode returns null, the entry is only logged and skipped
                            // without advancing offset. The result then has fewer nodes than the
                            // count byte, and the next node parses from where the skipped one
                            // would have started.
                            log.Error("create note from TemplateService failed!");
                        }
                    }
                    // Assigning the collected list through the setter parents every node again and
                    // raises one more change notification.
                    nodes =  new ObservableCollection<Node>(tmpList);
                }

            }
            else if (Kind == 6)
            {
                byte topicRealSize = data[offset++];
                topics = new ObservableCollection<topic>();
                if (topicRealSize > 0)
                {
                    List<topic> tmpList = new List<topic>();
                    for (int i = 0; i < topicRealSize; i++)
                    {
                        // Unlike nodes, topics are created by the static topic.Parse, which
                        // signals failure by returning null; a null aborts the whole parse with
                        // false.
                        topic item = topic.Parse(data, ref offset);
                        if (item == null)
                        {
                            return false;
                        }
                        item.Parent = this;
                        item.MonitorParent = this;
                        tmpList.Add(item);
                    }
                    // The setter sets Parent and MonitorParent again for every topic.
                    topics = new ObservableCollection<topic>(tmpList);
                }
            }
            else
            {
                // An unrecognised Kind is only logged. Parse still returns true after reading the
                // parameter, which matches GetBytes writing no list for such kinds.
                log.Error(String.Format("unknown type: {0}", Kind));
            }

            return true;
        }

        /// <summary>
        /// 获取节点的数据
        /// </summary>
        /// <returns>节点的总数目</returns>
        public int GetTotalNodeCount()
        {
            // Counts only the direct nodes of this protocol, giving 0 when nodes is null.
            int totalNodeCnt = 0;
            if (nodes != null)
            {
                totalNodeCnt = nodes.Count;
            }
            return totalNodeCnt;
        }

        /// <summary>
        /// Sums Commands.Count over all nodes, counting a node with null Commands as zero. For
        /// example, nodes holding 2, null and 3 commands give 5, and a null nodes list gives 0.
        /// </summary>
        public int GetTotalcmdCount()
        {
            if (nodes != null)
            {
                int totalcmdCount = 0;
                foreach (Node item in nodes)
                {
                    if (item.Commands != null)
                    {
                        totalcmdCount += item.Commands.Count;
                    }
                }
                return totalcmdCount;
            }
            return 0;
        }
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public Protocol() { }

        /// <summary>
        /// 设置变化标记
        /// </summary>
        /// <param name="child"></param>
        public void SetChanged(IChangeStateMonitor child = null)
        {
            if (Root != null)
            {
                // With Root known, the root is marked, and the calling child inherits that Root so
                // its later changes skip this protocol.
                Root.SetChanged(null);
                if (child != null)
                {
                    child.Root = Root;
                }
            }
            else if (MonitorParent != null)
            {
                // Otherwise the change climbs to the owning Port, which gives this protocol a Root
                // once the port's own Root is known.
                MonitorParent.SetChanged(this);
            }
        }
    }
}
