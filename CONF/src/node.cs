/*
 * Represents a node that carries a list of DataField values and a list of Command objects, and
 * converts both to and from one byte stream. GetBytes writes the fields (only the first one when
 * its type is UNSIGNED_CHAR), then a single count byte, then each command's bytes; Parse reads the
 * same layout from a shared offset, so the two must stay in step. Assigning DataFields or Commands
 * makes this node each item's MonitorParent and marks a change, which SetChanged sends to Root or
 * up to MonitorParent. Clone produces a detached deep copy, and Equals compares nodes by their
 * fields.
 */
using System;
using System.Linq;
using System.IO;
using System.ComponentModel;
using NLog;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace CONF
{
	public class Node : INotifyPropertyChanged, ICloneable,IDescriptionalObject, IChangeStateMonitor
	{
        [JsonIgnore]
        private String _name = "Node";

        /// <summary>
        /// 要略
        /// </summary>
        public String NodeName
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged("NodeName");
                }
            }
        }

        /// <summary>
        /// 节点属性
        /// </summary>
        [JsonIgnore]
        ObservableCollection<DataField> pxs;

        /// <summary>
        /// 节点的属性
        /// </summary>
        public ObservableCollection<DataField> DataFields
        {
            get
            {
                return pxs;
            }
            set
            {
                if (pxs != value)
                {
                    pxs = value;
                    
                    if (pxs != null)
                    {
                        foreach (DataField item in pxs)
                        {
                            item.MonitorParent = this;
                        }
                    }
                    RaisePropertyChanged("DataFields");
                }
            }

        }

        /// <summary>
        /// 通信节点的属性描述
        /// </summary>
        public string Description { get; set; }
        

        [JsonIgnore]
        private ObservableCollection<Command> _cmds;
        /// <summary>
        /// 节点指令
        /// </summary>
        public ObservableCollection<Command> Commands
        {
            get
            {
                return _cmds;
            }
            set
            {
                if (_cmds != value)
                {
                    _cmds = value;

                    if (_cmds != null)
                    {
                        foreach (Command item in _cmds)
                        {
                            item.MonitorParent = this;
                        }
                    }
                    RaisePropertyChanged("Commands");
                }
            }
        }

        /// <summary>
        /// 父级协议节点
        /// </summary>
        [JsonIgnore]
        public Protocol Parent { get; set; }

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

        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            /// 需要保存配置文件
            SetChanged();
        }


        public event PropertyChangedEventHandler PropertyChanged;

        public object Clone()
        {
            // The constructor already gives the copy empty DataFields and Commands collections, so
            // a source with null collections still yields non-null empty ones; setting NodeName
            // raises a notice that goes nowhere because the copy has no Root or MonitorParent yet.
            Node newnode = new Node();
            newnode.NodeName = NodeName;
            newnode.Description = Description;
            if(DataFields != null)
            {
                newnode.DataFields = new ObservableCollection<DataField>();
                foreach (DataField px in DataFields)
                {
                    DataField newpx = (DataField)px.Clone();
                    newpx.MonitorParent = newnode;
                    newnode.DataFields.Add(newpx);
                }
            }
            // Commands are written to the backing field, so the setter is skipped: no change
            // notice is raised, and each cloned command's Parent and MonitorParent are set by
            // hand.
            if (_cmds != null)
            {
                newnode._cmds = new ObservableCollection<Command>();
                foreach (Command item in _cmds)
                {
                    Command newcmd = item.Clone() as Command;
                    newcmd.Parent = newnode;
                    newcmd.MonitorParent = newnode;
                    newnode._cmds.Add(newcmd);
                }
            }
            return newnode;
        }

        /// <summary>
        /// log对象
        /// </summary>
        [JsonIgnore]
        private Logger log = LogManager.GetLogger("node");
        /// <summary>
        /// 将内部对象转为字节流
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
		{

			MemoryStream memory = new MemoryStream();

            /** rtu与tcp类型的pXs需要不同的处理 */
            if (DataFields != null && DataFields.Count>0)
            {
                /** 协议类型是rtu的，值保留一个slaveStationAddress */
                if (DataFields[0].type == (int)px_type.UNSIGNED_CHAR)
                {
                    byte[] data = DataFields[0].GetBytes();
                    memory.Write(data, 0, data.Length);
                }
                else
                {
                    foreach (DataField item in DataFields)
                    {
                        byte[] data = item.GetBytes();
                        memory.Write(data, 0, data.Length);
                    }
                }
            }

            if(Commands !=null)
            {
                // The command count takes exactly one byte, written as (byte)Count, so the value
                // Parse reads back matches only for up to 255 commands; for example, three
                // commands give 0x03 followed by each command's bytes in order.
                memory.WriteByte((byte)Commands.Count);
                log.Debug(String.Format("write cmds' count: {0}", Commands.Count));
                foreach (Command item in Commands)
                {
                    byte[] data = item.GetBytes();
                    memory.Write(data, 0, data.Length);
                }
            }
            else
            {
                // A null Commands list still writes a zero count byte, so Parse always finds the
                // count right after the fields.
                memory.WriteByte(0);
            }


			return memory.ToArray();
		}
        /// <summary>
        /// 解析数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public bool Parse(byte[] data, ref int offset)
		{
			log.Debug(String.Format("start to parse data, data's length: {0}, offset: {1}", data.Length, offset));
            /** 协议类型是rtu的，从站地址仅有一个值 */
            if (DataFields != null && DataFields.Count > 0)
            {
                if (DataFields[0].type == (int)px_type.UNSIGNED_CHAR)
                {
                    DataFields[0].Parse(data, ref offset);
                    log.Trace(String.Format("rtu type node, slave station address: {0}", DataFields[0].unsigned_char_value));
                }
                else
                {
                    log.Trace(String.Format("tcp type node"));
                    foreach (DataField px in DataFields)
                    {
                        px.Parse(data, ref offset);
                        log.Trace(String.Format("{0}'s type: {1}", px.showName, px.type));
                    }
                }
            }

            // Reads the one-byte command count and steps past it: offset 10 reads data[10] and
            // leaves offset at 11; an offset already at the end of data throws
            // IndexOutOfRangeException.
            byte cmdsCount = data[offset++];
            log.Debug(String.Format("read cmds' count: {0}", cmdsCount));
            // A zero count leaves the current Commands collection as it is.
            if (cmdsCount > 0)
            {
                var tmp = new System.Collections.Generic.List<Command>();
                for (int index = 0; index < cmdsCount; index++)
                {
                    var newcmd = Command.Parse(data, ref offset);
                    // On a failed command the partly built list is dropped and Commands is not
                    // touched, though offset has already moved past the commands read so far.
                    if (newcmd == null)
                    {
                        return false;
                    }
                    newcmd.Parent = this;
                    tmp.Add(newcmd);
                }
                // Assigning through the setter links each parsed command's MonitorParent to this
                // node and raises a Commands change.
                Commands =  new ObservableCollection<Command>(tmp);
            }
			return true;
		}

        /// <summary>
        /// 设置变化标记
        /// 对于node节点，可以设置
        /// </summary>
        /// <param name="child"></param>
        public void SetChanged(IChangeStateMonitor child = null)
        {
            // Same routing as Parameter.SetChanged: a known Root gets the notice and is passed to
            // the reporting child; otherwise the notice climbs to MonitorParent with this node as
            // the child.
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
        /// 用于比较2个object的目标值是否相等
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            Node nodeT = obj as Node;
            if (nodeT != null)
            {
                // Only the DataFields are compared, element by element with DataField.Equals;
                // NodeName, Description and Commands play no part.
                if (nodeT.DataFields != null && DataFields != null)
                {
                    if (nodeT.DataFields.Count == DataFields.Count)
                    {
                        for (int i = 0; i < nodeT.DataFields.Count; i++)
                        {
                            if (!nodeT.DataFields[i].Equals(DataFields[i]))
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                }
            }
            // When the other object is not a Node, either field list is null, or the counts
            // differ, the result falls back to object reference equality, so two distinct nodes
            // with different field counts are never equal.
            return base.Equals(obj);
         }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Both collections are created through their setters; a new node has no Root or
        /// MonitorParent, so the resulting change notices go nowhere.
        /// </summary>
        public Node()
        {
            Commands = new ObservableCollection<Command>();
            DataFields = new ObservableCollection<DataField>();
        }
	}
}
