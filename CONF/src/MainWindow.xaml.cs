/*
 * Main editor window for one device configuration project: the tree view holds a Device with its
 * ports, protocols, nodes, commands and topics, and every WPF command handler that creates, opens,
 * saves, edits, checks, imports, exports or transfers that project lives here. A project starts
 * either from a parsed template (LoadTemplate) or from a deserialized .dsn file. In both cases the
 * template lists of nodes, commands and topics are stored in this window and in TemplateService's
 * static fields. Editing handlers clone template or clipboard items, set their Parent and
 * MonitorParent links and call SetChanged(null). Saving, closing and command availability depend
 * on ProjectService's DocumentLoaded and DocumentSaved flags and on DataChanged of the first
 * device. Transfers use COMMOperationService over a serial port, or a TcpLinker session on a
 * background task while a modal ProgressDialog is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CONF.Dialogs;
using CONF.Services;
using Communication.Network;
using NLog;
using System.IO;
using MsgBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.HSSF.UserModel;
using MessageBox = System.Windows.MessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;
using NPOI.HPSF;
using Array = System.Array;
using Microsoft.Win32;


namespace CONF
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 枚举类型
        /// <summary>
        /// 模板数据
        /// </summary>
        private IList<Node> nodes;
        /// <summary>
        /// Together with nodes above, these lists come from the template parser or from a loaded
        /// .dsn file. nodes[0] is the prototype cloned for every inserted or imported node. cmds
        /// holds the command prototypes offered when inserting under a node, searched by function
        /// code during import and handed to the check dialog.
        /// </summary>
        private IList<Command> cmds;
        /// <summary>
        /// Topic prototypes offered by SelectTopicDialog when inserting under a protocol of Kind 6.
        /// </summary>
        private IList<topic> topics;
        /// <summary>
        /// Shape of a .dsn project file: the four lists are written and read as JSON under these
        /// property names. Renaming a property changes its JSON key, and files holding the old key
        /// would load that list as null.
        /// </summary>
        private class SaveMode
        {
            /// <summary>
            /// Only Devices[0] is consulted for the password and the change flag. The list is
            /// serialized while the Parent links of its nodes and commands are cleared.
            /// </summary>
            public IList<Device> Devices { get; set; }
            public IList<Node> Nodes { get; set; }
            public IList<Command> Cmds { get; set; }
            public IList<topic> Topics { get; set; }
        }
        #endregion

        #region 自定义属性
        /// <summary>
        /// 标志串口下载或者是tcp下载
        /// </summary>
        private bool IsSerialPort { get; set; } = true;
        /// <summary>
        /// Together with IsSerialPort, selects the transfer path: true uses the serial port held by
        /// COMMOperationService, false uses TCP to this address. IPAddress.Parse reads it inside
        /// the transfer task, so only a literal address works there; a parse error is shown by that
        /// task's catch.
        /// </summary>
        private string IP { get; set; } = "127.0.0.1";
        #endregion

        #region 自定义成员
        //日志
        private ILogger log = NLog.LogManager.GetLogger("MainWindow.xaml.cs");
        /// <summary>
        /// Seconds left before the status text is hidden. DisplayInformation sets it and the
        /// one-second timer counts it down. The text is hidden only when the counter reaches
        /// exactly zero, so later ticks take it negative without further effect.
        /// </summary>
        private volatile int InformationTimeout = 0;
        /// <summary>
        /// Created in the Loaded handler and stopped in Closed. It runs on this window's
        /// dispatcher, so its tick may touch textBlockInfo directly.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer timer;
        #endregion

        #region 构造函数
        /// <summary>
        /// Registers this instance in the static InformationSever.MainWindow and attaches the
        /// Loaded, Closed and Closing handlers. The timer and the window title only exist once
        /// Loaded has run.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            InformationSever.MainWindow = this;
            Loaded += (object sender, RoutedEventArgs e) =>
            {
                log.Info("Application Started!\n\n");
                // Each tick decrements the counter. Example: DisplayInformation(text, 2) sets 2;
                // the first tick leaves 1, and the second reaches 0 and collapses the text. A
                // timeout of 0 or less is already at or past zero, so the text stays visible until
                // a later call sets a positive value.
                timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (o, new_e) =>
                {
                    if (--InformationTimeout == 0)
                    {
                        textBlockInfo.Visibility = Visibility.Collapsed;
                    }
                }, this.Dispatcher);
                timer.Start();
                // The caption comes from the AssemblyDescription attribute of the executing
                // assembly, so changing that attribute changes the window title.
                Title = (Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0] as AssemblyDescriptionAttribute).Description;
            };
            Closed += (object sender, EventArgs e) => 
            {
                log.Info("Application Closed!\n\n");
                // Stops the status timer once the window is gone.
                timer.Stop();
            };

            // Asks about saving only when a document is loaded. With no file name yet
            // (DocumentSaved false) it always asks; with a file name it asks only if the first
            // device reports DataChanged. Yes saves through SaveCommandExecuted and lets the
            // window close, No closes without saving, and Cancel sets e.Cancel to keep the window
            // open.
            Closing += (object sender, System.ComponentModel.CancelEventArgs e) => {
                // DocumentLoaded false means no project was ever shown, so closing proceeds
                // without a prompt.
                if (ProjectService.GetService().DocumentLoaded)
                {
                    if (!ProjectService.GetService().DocumentSaved)  //文件尚未保存
                    {
                        MessageBoxResult result = MessageBox.Show("文件尚未保存,是否保存？", "文件保存", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                        if (result == MessageBoxResult.Yes)
                        {
                            // SaveCommandExecuted does not read its arguments, so null is passed
                            // for them.
                            SaveCommandExecuted(this, null);
                        }
                        else if (result == MessageBoxResult.Cancel)
                        {
                            e.Cancel = true;
                        }
                    }
                    else
                    {
                        // ItemsSource holds an ObservableCollection<Device>, which implements
                        // IList<Device>; the as-cast yields null when no project is shown.
                        IList<Device> devices = treeView.ItemsSource as IList<Device>;
                        // DataChanged on the first device is the project-wide change flag shared
                        // by Save, this prompt and the save handlers that clear it.
                        if (devices != null && devices.Count > 0 && devices[0].DataChanged)//文件已经保存，但是被修改了
                        {
                            MessageBoxResult result = MessageBox.Show("文件已修改,是否保存？", "文件保存", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                            if (result == MessageBoxResult.Yes)
                            {
                                SaveCommandExecuted(this, null);
                            }
                            else if (result == MessageBoxResult.Cancel)
                            {
                                e.Cancel = true;
                            }
                            
                        }
                    }
                }
                
            };
        }
        #endregion

        #region 自定义函数
        private void NewCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Lets the user pick a template in TemplateDialog and builds a fresh project from it. A
        /// dialog result other than true, or a null FileName, leaves the current project untouched.
        /// </summary>
        private void NewCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            TemplateDialog td = new TemplateDialog();
            if(td.ShowDialog() == true && td.FileName != null)
            {
                LoadTemplate(td.FileName);
            }
        }

        private void OpenCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Opens a .dsn project. The JSON is deserialized into SaveMode, and the child-to-parent
        /// links that saving cleared are rebuilt. When the first device has a password, that
        /// password is checked before anything replaces the current tree. A wrong password or a
        /// cancelled password dialog leaves the current project as it was.
        /// </summary>
        private void OpenCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            // Only .dsn files are offered, the extension Save and Save As write.
            ofd.Filter = "*.dsn|*.dsn";
            if(ofd.ShowDialog() == true)
            {
                // The file holds a serialized SaveMode, so its JSON keys must match SaveMode's
                // property names.
                SaveMode load_data = Newtonsoft.Json.JsonConvert.DeserializeObject<SaveMode>(System.IO.File.ReadAllText(ofd.FileName)); //反序列化
                SelfReferenceHandle(load_data.Devices, true); //自引用处理
                // The dialog is created here, but it is shown only when the project is protected.
                PasswordDialog pd = new PasswordDialog();
                pd.Owner = Application.Current.MainWindow;
                // Both the password flag and the password check belong to the first device.
                if (load_data.Devices[0].NeedPassword)  //工程有密码
                {
                    
                    if (pd.ShowDialog() == true)
                    {
                        if (load_data.Devices[0].ValidPassword(pd.Password))
                        {
                            // The loaded devices are wrapped in a new ObservableCollection so the
                            // tree follows later adds and removes. The template lists are also
                            // assigned to TemplateService, so it holds the same list instances as
                            // this window.
                            treeView.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<Device>(load_data.Devices);
                            this.nodes = load_data.Nodes;
                            this.cmds = load_data.Cmds;
                            this.topics = load_data.Topics;
                            TemplateService.nodes = this.nodes;
                            TemplateService.Cmds = this.cmds;
                            TemplateService.Topics = this.topics;

                            // A freshly opened file counts as saved under a known name. Clearing
                            // DataChanged last keeps Save disabled until the user edits something.
                            ProjectService.GetService().DocumentLoaded = true;
                            ProjectService.GetService().DocumentSaved = true;
                            ProjectService.GetService().DocumentName = ofd.FileName;
                            load_data.Devices[0].DataChanged = false;
                        }
                        else
                        {
                            MessageBox.Show(this, "密码错误，打开工程失败", "出错",MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
                else
                {
                    // Unprotected project: installs the loaded data exactly as the password branch
                    // does, so a change to one branch has to be repeated in the other.
                    treeView.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<Device>(load_data.Devices);
                    this.nodes = load_data.Nodes;
                    this.cmds = load_data.Cmds;
                    this.topics = load_data.Topics;
                    TemplateService.nodes = this.nodes;
                    TemplateService.Cmds = this.cmds;
                    TemplateService.Topics = this.topics;

                    ProjectService.GetService().DocumentLoaded = true;
                    ProjectService.GetService().DocumentSaved = true;
                    ProjectService.GetService().DocumentName = ofd.FileName;
                    load_data.Devices[0].DataChanged = false;
                }
                
            }
        }

        /// <summary>
        /// Save is enabled in two cases: a loaded document has no file name yet, or it has one and
        /// the first device reports DataChanged. Otherwise CanExecute stays at its default of
        /// false.
        /// </summary>
        private void SaveCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (ProjectService.GetService().DocumentLoaded)
            {
                if (!ProjectService.GetService().DocumentSaved)
                {
                    e.CanExecute = true;
                }
                else
                {
                    IList<Device> device = treeView.ItemsSource as IList<Device>;
                    if (device != null)
                    {
                        // Only device[0] is read, so the tree must hold at least one device
                        // whenever a document is loaded with a name.
                        e.CanExecute = device[0].DataChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Works in two phases. First, a document without a file name gets one from SaveFileDialog,
        /// which also sets DocumentSaved. Second, if a name exists and the first device is changed,
        /// the whole project is written. A cancelled dialog leaves DocumentSaved false, so the
        /// second phase is skipped and nothing is written.
        /// </summary>
        private void SaveCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if(!ProjectService.GetService().DocumentSaved) //文件没有保存
            {
                SaveFileDialog sfd = new SaveFileDialog();
                sfd.Filter = "*.dsn|*.dsn";
                sfd.Title = "保存文件";
                if (sfd.ShowDialog() == true)
                {
                    // DocumentSaved here means a file name is known, not that the content is on
                    // disk; the write happens in the block below.
                    ProjectService.GetService().DocumentName = sfd.FileName;
                    ProjectService.GetService().DocumentSaved = true;
                }
            }
            // A new template project has DataChanged set true by LoadTemplate, so its first save
            // always writes.
            if(ProjectService.GetService().DocumentSaved && (treeView.ItemsSource as IList<Device>)[0].DataChanged)
            {
                SaveMode save_mode = new SaveMode();
                // ToList copies only the device references. The Device objects are shared with the
                // tree, so clearing links below affects the live tree until they are restored.
                save_mode.Devices = treeView.ItemsSource.Cast<Device>().ToList<Device>();
                save_mode.Nodes = this.nodes;
                save_mode.Cmds = this.cmds;
                save_mode.Topics = this.topics;

                // Parent links are cleared just before serializing and rebuilt right after. The
                // rebuild sets MonitorParent as well, so the tree is fully linked again before the
                // file is written.
                SelfReferenceHandle(save_mode.Devices,false);
                // With the Parent back-links cleared, the serializer walks a tree that only points
                // downward, from device to ports, protocols, nodes and commands.
                string temp = Newtonsoft.Json.JsonConvert.SerializeObject(save_mode);
                SelfReferenceHandle(save_mode.Devices, true); //复位自引用
                // WriteAllText replaces any existing file at the document name.
                System.IO.File.WriteAllText(ProjectService.GetService().DocumentName, temp);
                // Clearing the flag disables Save until the next edit.
                save_mode.Devices[0].DataChanged = false;
            }
        }

        /// <summary>
        /// Builds a new project from a template file. ParseHelper returns one Device plus the
        /// template node, command and topic lists, which are stored here and in TemplateService.
        /// DocumentSaved is set false so the first save asks for a file name, and DataChanged is
        /// set true so that save actually writes.
        /// </summary>
        private void LoadTemplate(string fileName)
        {
            ParseHelper parser = new ParseHelper();
            Device device = parser.Parse(fileName);
            ObservableCollection<Device> collection = new ObservableCollection<Device>();
            collection.Add(device);
            // A fresh collection holding only the parsed device replaces whatever the tree showed.
            treeView.ItemsSource = collection;

            this.nodes = parser.Nodes;
            this.cmds = parser.Cmds;
            this.topics = parser.Topics;

            // TemplateService receives the same list instances as this window, so later changes to
            // those lists are seen by both.
            TemplateService.Cmds = this.cmds;
            TemplateService.nodes = parser.Nodes;
            TemplateService.Topics = parser.Topics;

            ProjectService.GetService().DocumentLoaded = true;
            ProjectService.GetService().DocumentSaved = false;
            device.DataChanged = true;
        }

        /// <summary>
        /// Drops the tree and the template lists; it leaves the ProjectService flags and
        /// TemplateService unchanged.
        /// </summary>
        private void ClearTemplate()
        {
            treeView.ItemsSource = null;
            this.nodes = null;
            this.cmds = null;
            this.topics = null;
        }

        /// <summary>
        /// Walks every device, port, protocol and node. With add true, each node's Parent and
        /// MonitorParent are set to its protocol, each command's to its node, and each DataField's
        /// MonitorParent to the node or command holding it. With add false, only the Parent of
        /// nodes and commands is set to null. Protocols with null nodes and nodes with null
        /// Commands are skipped; in the add pass node.DataFields and cmd.pxs must not be null.
        /// Topics are not visited.
        /// </summary>
        private void SelfReferenceHandle(IList<Device> devices, bool add = false)
        {
            if (add)
            {
                foreach (Device device in devices)
                    foreach (Port port in device.Children)
                        foreach (Protocol protocol in port.protocol)
                        {
                            if (protocol.nodes != null)
                                foreach (Node node in protocol.nodes)
                                {
                                    // Nodes point at their protocol and commands at their node.
                                    // DataFields are linked only through MonitorParent.
                                    node.Parent = protocol;
                                    node.MonitorParent = protocol;

                                    foreach (DataField px in node.DataFields)
                                    {
                                        px.MonitorParent = node;
                                    }
                                    if (node.Commands != null)
                                        foreach (Command cmd in node.Commands)
                                        {
                                            cmd.Parent = node;
                                            cmd.MonitorParent = node;
                                            foreach (DataField px in cmd.pxs)
                                            {
                                                px.MonitorParent = cmd;
                                            }
                                        }
                                }

                        }
            }
            else
            {
                foreach (Device device in devices)
                    foreach (Port port in device.Children)
                        foreach (Protocol protocol in port.protocol)
                        {
                            if (protocol.nodes != null)
                                foreach (Node node in protocol.nodes)
                                {
                                    // Only Parent is cleared; MonitorParent and the DataField
                                    // links keep their values while serializing.
                                    node.Parent = null;
                                    if (node.Commands != null)
                                        foreach (Command cmd in node.Commands)
                                        {
                                            cmd.Parent = null;
                                        }
                                }

                        }
            }

        }

        #region 插入命令处理
        /// <summary>
        /// Insert is enabled for a protocol of Kind 0 or 6, or for any node, which receives a
        /// command. Any other selection leaves CanExecute false.
        /// </summary>
        private void InsertCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (treeView != null)//插入
            {
                if (treeView.SelectedItem is Protocol)
                {
                    Protocol protocol = treeView.SelectedItem as Protocol;
                    if (protocol.Kind == 0 || protocol.Kind == 6) //modbus 或者是 104 才能插入， 103为装置不能插入
                    {
                        e.CanExecute = true;
                    }
                }
                else if (treeView.SelectedItem is Node)
                {
                    e.CanExecute = true;
                }
            }
        }

        /// <summary>
        /// Works in three cases by selection. A Kind 0 protocol gets a clone of the template node
        /// nodes[0]. A Kind 6 protocol gets a clone of a topic picked in SelectTopicDialog. A node
        /// gets a clone of a command picked in SelectCmdDialog. Each new item has its Parent and
        /// MonitorParent set before it is added, and then the owner's SetChanged(null) is called.
        /// </summary>
        private void InsertCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (treeView != null)//插入
            {
                //插入一个node节点
                if (treeView.SelectedItem is Protocol)
                {
                    Protocol protocol = treeView.SelectedItem as Protocol;
                    if (protocol != null && protocol.Kind == 0)
                    {
                        // nodes[0] is the prototype; cloning leaves the template unchanged. The
                        // template list must hold at least one node.
                        Node newnode = (Node)nodes[0].Clone();

                        // A protocol loaded without nodes gets an empty collection before counting
                        // and adding.
                        if (protocol.nodes == null)
                        {
                            protocol.nodes = new System.Collections.ObjectModel.ObservableCollection<Node>();
                        }
                        // The count from GetTotalNodeCount is compared with NodeMaxNum: with
                        // NodeMaxNum 8 and 7 nodes counted, 7 < 8 allows one more, and the next
                        // attempt is refused.
                        int total_nodes = protocol.GetTotalNodeCount(); //获取节点总数

                        // The lambda overload lets NLog build the message text only when Trace is
                        // enabled.
                        log.Trace(() =>
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.AppendLine("Inser a new Node:");
                            sb.AppendFormat("total numbers of previous: {0}\n", total_nodes);
                            sb.AppendFormat("Maximum of Nodes: {0}\n", protocol.NodeMaxNum);
                            sb.AppendLine();
                            return sb.ToString();
                        });

                        if (total_nodes < protocol.NodeMaxNum)
                        {
                            // When the first field of the template node is an unsigned char, it is
                            // given the smallest value from 2 upward that no node of this protocol
                            // already uses. Example: existing values 2, 3 and 5 make the loop test
                            // 2 and 3 and stop at 4.
                            if (newnode.DataFields.Count != 0 && newnode.DataFields[0].type == (int)px_type.UNSIGNED_CHAR) //修改站地址
                            {
                                // The set is built from DataFields[0] of every existing node, so
                                // each of them must have at least one field.
                                HashSet<int> station_address = new HashSet<int>();
                                foreach (Node item in protocol.nodes)
                                {
                                    station_address.Add(item.DataFields[0].unsigned_char_value);
                                }

                                int candidate = 2;
                                while (station_address.Contains(candidate))
                                {
                                    candidate++;
                                }
                                // The cast keeps the low eight bits: if 2 through 255 were all
                                // taken, candidate would reach 256 and be stored as 0.
                                newnode.DataFields[0].unsigned_char_value = (byte)candidate;
                            }

                            // Both links point at the protocol, the same links SelfReferenceHandle
                            // rebuilds after loading.
                            newnode.Parent = protocol;
                            newnode.MonitorParent = protocol;
                            protocol.nodes.Add(newnode);
                            // The protocol is notified after the node is already in its
                            // collection.
                            protocol.SetChanged(null);//消息传递
                        }
                        else
                        {
                            MessageBox.Show("the number of node reachs the maximum, the action has been refused!");
                        }
                    }
                    else if(protocol!=null && protocol.Kind == 6)
                    {
                        // The dialog opens at the mouse. The window-relative mouse position is
                        // turned into screen coordinates by adding the window's Left and Top.
                        SelectTopicDialog selectTopic = new Dialogs.SelectTopicDialog() { Owner = this};
                        selectTopic.ItemsSource = topics;
                        Point p = Mouse.GetPosition(this);
                        selectTopic.Left = p.X + Left;
                        selectTopic.Top = p.Y + Top;
                        if (selectTopic.ShowDialog() == true)
                        {
                            Protocol temp = treeView.SelectedItem as Protocol;
                            // The chosen template topic is cloned, so repeated inserts produce
                            // independent topics and the template stays unchanged.
                            var userDefinePoints = selectTopic.SelectedTopic.Clone() as topic;
                            // A protocol without topics gets an empty collection first.
                            if (temp.topics == null) temp.topics = new System.Collections.ObjectModel.ObservableCollection<topic>();
                            userDefinePoints.MonitorParent = temp;
                            userDefinePoints.Parent = temp;
                            temp.topics.Add(userDefinePoints);
                            temp.SetChanged(null);
                        }
                    }
                }
                else if (treeView.SelectedItem is Node)
                {
                    // Command insertion under the selected node, with the dialog placed at the
                    // mouse in the same way as the topic dialog.
                    SelectCmdDialog selectCmd = new Dialogs.SelectCmdDialog() { Owner = this };
                    selectCmd.ItemsSource = cmds;
                    Point p = Mouse.GetPosition(this);
                    selectCmd.Left = p.X + Left;
                    selectCmd.Top = p.Y + Top;
                    if (selectCmd.ShowDialog() == true)
                    {
                        Node temp = treeView.SelectedItem as Node;
                        // Cloning the chosen template keeps later edits from changing cmds.
                        Command  tempCmd = selectCmd.SelectedCmd.Clone() as Command;

                        if (temp.Commands == null) temp.Commands = new System.Collections.ObjectModel.ObservableCollection<Command>();
                        // The command count comes from the node's owning protocol, temp.Parent,
                        // which therefore must be set.
                        int total_cmds = temp.Parent.GetTotalcmdCount();
                        log.Debug(() =>
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.AppendLine("Inser a new Cmd:");
                            sb.AppendFormat("total numbers of previous: {0}\n", total_cmds);
                            sb.AppendFormat("Maximum of Cmds: {0}\n", temp.Parent.MaxCommandCount);
                            sb.AppendLine();
                            return sb.ToString();
                        });
                        // The limit is checked against that protocol count. With MaxCommandCount
                        // 16 and 15 commands counted, one more is allowed; at 16 the insert is
                        // refused with a message.
                        if (total_cmds < temp.Parent.MaxCommandCount)
                        {
                            tempCmd.MonitorParent = temp;
                            tempCmd.Parent = temp;
                            temp.Commands.Add(tempCmd);
                            temp.SetChanged(null);
                        }
                        else
                        {
                            MessageBox.Show("the count of cmd reachs maximum, the action has been refused!");
                        }

                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Remove is enabled only for a node or a command. Protocols, ports and the device cannot
        /// be removed here.
        /// </summary>
        private void RemoveCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {//删除
            if (treeView != null)
            {
                e.CanExecute = treeView.SelectedItem is Node || treeView.SelectedItem is Command;
            }
        }

        /// <summary>
        /// Removes the selected node from its protocol, or the selected command from its node.
        /// SetChanged is called while the item is still in its owner's collection, and the removed
        /// object keeps its own Parent link.
        /// </summary>
        private void RemoveCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (treeView.SelectedItem is Node)
            {
                Node node = treeView.SelectedItem as Node;
                log.Debug(() =>
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Remove Node:");
                    sb.AppendFormat("total numbers of previous: {0}\n", node.Parent.GetTotalNodeCount());
                    sb.AppendFormat("Maximum of Cmds: {0}\n", node.Parent.NodeMaxNum);
                    return sb.ToString();
                });
                node.SetChanged(null);
                // Removal goes through node.Parent, so Parent must name the protocol whose
                // collection holds the node.
                node.Parent.nodes.Remove(node);
            }
            else if (treeView.SelectedItem is Command)
            {
                Command cmd = treeView.SelectedItem as Command;
                log.Debug(() =>
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Remove Cmd:");
                    sb.AppendFormat("total numbers of previous: {0}\n", cmd.Parent.Parent.GetTotalcmdCount());
                    sb.AppendFormat("Maximum of Cmds: {0}\n", cmd.Parent.Parent.MaxCommandCount);
                    return sb.ToString();
                });
                cmd.SetChanged(null);
                cmd.Parent.Commands.Remove(cmd);
            }
        }
        /// <summary>
        /// Copy is enabled only for a node or a command. A null selection or any other type
        /// disables it.
        /// </summary>
        private void CopyCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {//拷贝
            var temp = treeView.SelectedItem;
            if (temp != null)
            {
                if ((temp is Node) || (temp is Command))
                {
                    e.CanExecute = true;
                }
                else
                {
                    e.CanExecute = false;
                }
            }
            else
            {
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// Stores a reference to the selected item, not a clone. Paste does the cloning, so edits
        /// made to the original between Copy and Paste appear in the pasted copy.
        /// </summary>
        private void CopyCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ClipboardService.GetService().Data = treeView.SelectedItem;
        }

        /// <summary>
        /// A node may be pasted while a protocol or node is selected, and a command while a node or
        /// command is selected. An empty clipboard or any other type disables Paste.
        /// </summary>
        private void PasteCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {//粘贴
            var temp = ClipboardService.GetService().Data;
            if (temp is Node)
            {
                if ((treeView.SelectedItem is Protocol) || (treeView.SelectedItem is Node))
                {
                    e.CanExecute = true;
                }
                else
                {
                    e.CanExecute = false;
                }
            }
            else if (temp is Command)
            {
                if ((treeView.SelectedItem is Node) || (treeView.SelectedItem is Command))
                {
                    e.CanExecute = true;
                }
                else
                {
                    e.CanExecute = false;
                }
            }
            else
            {
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// The clone always joins the collection that owns the copied item (node.Parent.nodes or
        /// cmd.Parent.Commands) and takes over the source's Parent and MonitorParent. The current
        /// selection only gates the command through PasteCommandCanExecute. A node paste is limited
        /// both by the node count and by the commands it brings along.
        /// </summary>
        private void PasteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var temp = ClipboardService.GetService().Data;
            if (temp is Node)
            {
                Node node = temp as Node;
                // Both counts come from the source node's protocol, which is also where the copy
                // lands.
                int node_count = node.Parent.GetTotalNodeCount();
                int cmd_count = node.Parent.GetTotalcmdCount();
                // This test is one stricter than Insert's. With NodeMaxNum 8, 6 existing nodes
                // give 7 < 8 and the paste goes ahead, while 7 existing nodes give 8 < 8 and it is
                // refused.
                if (node_count + 1 < node.Parent.NodeMaxNum) //node没有超限
                {
                    int current_cmd_count = 0;
                    if (node.Commands != null)
                    {
                        current_cmd_count = node.Commands.Count;
                    }
                    // The copied node's commands are added to the protocol total. Example:
                    // MaxCommandCount 20, 15 commands present and a node with 4 commands gives 19
                    // < 20 and is accepted; with 5 commands it gives 20 and is refused. A node
                    // with null Commands counts as 0.
                    if (current_cmd_count + cmd_count < node.Parent.MaxCommandCount)//查询没有超限
                    {
                        Node copyNode = node.Clone() as Node;
                        copyNode.Parent = node.Parent;
                        copyNode.MonitorParent = node.MonitorParent;
                        node.Parent.nodes.Add(copyNode);
                        copyNode.SetChanged(null);
                    }
                    else
                    {
                        MessageBox.Show("the number of cmd will be more over the maximum, the action has been refused!");
                    }
                }
                else
                {
                    MessageBox.Show("the number of node will be more over the maximum, the action has been refused!");
                }
            }
            else if (temp is Command)
            {
                Command cmd = temp as Command;
                // A pasted cmd is appended without a cmd-limit check.
                Command newCmd = cmd.Clone() as Command;
                newCmd.Parent = cmd.Parent;
                newCmd.MonitorParent = cmd.MonitorParent;
                cmd.Parent.Commands.Add(newCmd);
                newCmd.SetChanged(null);
            }
        }

        /// <summary>
        /// Move Up is enabled unless the selected node or command is first in its owner's
        /// collection. The IsLoaded guard covers queries made before the window is ready.
        /// </summary>
        private void MoveUpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (this.IsLoaded)
            {
                if (treeView.SelectedItem is Node)
                {
                    Node node = treeView.SelectedItem as Node;
                    e.CanExecute = node.Parent.nodes.IndexOf(node) != 0;
                }
                else if (treeView.SelectedItem is Command)
                {
                    Command cmd = treeView.SelectedItem as Command;
                    e.CanExecute = cmd.Parent.Commands.IndexOf(cmd) != 0;
                }
            }
        }

        /// <summary>
        /// Moves the item one place toward the start by removing it and reinserting it at index -
        /// 1; for example, a command at 3 goes back in at 2. This handler relies on
        /// MoveUpCanExecute having excluded index 0.
        /// </summary>
        private void MoveUpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (treeView.SelectedItem is Node)
            {
                Node node = treeView.SelectedItem as Node;
                int index = node.Parent.nodes.IndexOf(node);
                node.Parent.nodes.RemoveAt(index);
                node.Parent.nodes.Insert(index - 1, node);
                node.SetChanged(null);
            }
            else if (treeView.SelectedItem is Command)
            {
                Command cmd = treeView.SelectedItem as Command;
                int index = cmd.Parent.Commands.IndexOf(cmd);
                cmd.Parent.Commands.RemoveAt(index);
                cmd.Parent.Commands.Insert(index - 1, cmd);
                cmd.SetChanged(null);
            }
        }
        /// <summary>
        /// Move Down is enabled unless the item is last; in a collection of 5 it is disabled at
        /// index 4.
        /// </summary>
        private void MoveDownCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (this.IsLoaded)
            {
                if (treeView.SelectedItem is Node)
                {
                    Node node = treeView.SelectedItem as Node;
                    e.CanExecute = node.Parent.nodes.IndexOf(node) != node.Parent.nodes.Count - 1;
                }
                else if (treeView.SelectedItem is Command)
                {
                    Command cmd = treeView.SelectedItem as Command;
                    e.CanExecute = cmd.Parent.Commands.IndexOf(cmd) != cmd.Parent.Commands.Count - 1;
                }
            }
        }
        /// <summary>
        /// Reinserts at index + 1 after the removal has shortened the collection by one, so the
        /// target is at most Count. Example: 5 items, the one at 3 is removed leaving 4, and
        /// Insert(4) appends it at the end.
        /// </summary>
        private void MoveDownExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (this.IsLoaded)
            {
                if (treeView.SelectedItem is Node)
                {
                    Node node = treeView.SelectedItem as Node;
                    int index = node.Parent.nodes.IndexOf(node);
                    node.Parent.nodes.RemoveAt(index);
                    node.Parent.nodes.Insert(index + 1, node);
                    node.SetChanged(null);
                }
                else if (treeView.SelectedItem is Command)
                {
                    Command cmd = treeView.SelectedItem as Command;
                    int index = cmd.Parent.Commands.IndexOf(cmd);
                    cmd.Parent.Commands.RemoveAt(index);
                    cmd.Parent.Commands.Insert(index + 1, cmd);
                    cmd.SetChanged(null);
                }
            }

        }

        /// <summary>
        /// Download is enabled once the window has loaded and a project is in the tree.
        /// </summary>
        private void DownloadCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (this.IsLoaded)
            {
                e.CanExecute = this.treeView.ItemsSource != null;
            }
        }

        /// <summary>
        /// Sends the first device's configuration to the target. Missing connection settings are
        /// asked for first: in serial mode with no port chosen, or in TCP mode with an empty IP,
        /// both the message box and COMMSetupDialog must end with OK, or the download is abandoned.
        /// Serial transfers are handed to COMMOperationService; TCP transfers run on a background
        /// task while ProgressDialog is shown modally.
        /// </summary>
        private void DownloadExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (IsSerialPort && COMMOperationService.SerialPort == null) //串口配置不正确，需要修改COM口
            {
                if (MessageBox.Show(this, "请先配置好COM口再进行下载") == MessageBoxResult.OK)
                {
                    // In this branch only the selected port is taken from the dialog; IsSerialPort
                    // and IP keep their values.
                    COMMSetupDialog setup = new COMMSetupDialog();
                    setup.Owner = Application.Current.MainWindow;
                    if (setup.ShowDialog() == true)
                    {
                        COMMOperationService.SerialPort = setup.SelectedPort;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            if (!IsSerialPort && string.IsNullOrEmpty(IP))
            {
                if (MessageBox.Show(this, "请先配置IP再进行下载") == MessageBoxResult.OK)
                {
                    // Here the dialog starts from the current mode and IP, and all three settings
                    // are taken back, so the user may also switch to serial mode at this point.
                    COMMSetupDialog setup = new COMMSetupDialog() { Owner = this, IP = IP, IsSerialPort = IsSerialPort };
                    setup.Owner = Application.Current.MainWindow;
                    if (setup.ShowDialog() == true)
                    {
                        IsSerialPort = setup.IsSerialPort;
                        IP = setup.IP;
                        COMMOperationService.SerialPort = setup.SelectedPort;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            // Only the first device is transferred. An empty collection or an ItemsSource that is
            // not a list ends the handler without a message.
            if (this.treeView.ItemsSource != null)
            {
                IList<Device> devices = this.treeView.ItemsSource as IList<Device>;
                if (devices != null && devices.Count > 0)
                {
                    Device device = devices[0];
                    if (device != null)
                    {
                        if (IsSerialPort)
                        {
                            // The serial path runs inside COMMOperationService, without a progress
                            // dialog from this window.
                            COMMOperationService.DownloadDevice(device);
                        }
                        else
                        {
                            // The task is started before ShowDialog blocks the UI thread. The
                            // dialog's nested message loop keeps running the Dispatcher.Invoke
                            // calls from the task, including the one that closes it.
                            ProgressDialog dlg = new ProgressDialog() {Owner = this };
                            Task task = new Task(() =>
                            {

                                #region Tcp下载程序
                                // client is declared outside the try so the close after the catch
                                // can reach it.
                                System.Net.Sockets.TcpClient client = null;
                                try
                                {
                                    client = new System.Net.Sockets.TcpClient();
                                    // Connects to the configured IP on fixed TCP port 9527. A
                                    // parse or connection error goes to the catch below.
                                    client.Connect(new System.Net.IPEndPoint(System.Net.IPAddress.Parse(IP), 9527));
                                    TcpLinker linker = new Communication.Network.TcpLinker { Client = client };

                                    // The session runs in this order: status query,
                                    // DownloadConfigStart, the device block, each port's block,
                                    // then DownloadConfigEnd. At this step, only a reply with
                                    // State 0 and a status other than Normal stops the run.
                                    var queryResult = linker.RequestDevStatus();
                                    if (queryResult.State == 0 && (queryResult.Value != (int)DevStatus.Normal))
                                    {
                                        client.Close();
                                        throw new Exception("设备状态不正常，配置失败");
                                    }

                                    // The start request carries the device's PortNum as one byte.
                                    // A State 0 reply with Value false means the target rejected
                                    // the parameters.
                                    var result = linker.DownloadConfigStart((byte)device.PortNum);
                                    if (result.State == 0 && !result.Value)
                                    {
                                        client.Close();
                                        throw new Exception("下载使用的参数不正确");
                                    }

                                    // The device image is sent in frames of at most 1024 bytes
                                    // under block ID 0xFFFF, each frame tagged with its byte
                                    // offset. Example: 2500 bytes go as 1024 at 0, 1024 at 1024
                                    // and 452 at 2048. An empty image sends no frame.
                                    var data = device.GetBytes();
                                    uint offset = 0;
                                    // Offsets and lengths are unsigned, so the image size must fit
                                    // in a uint.
                                    uint len = (uint)data.Length;
                                    uint base_index = 0;
                                    const int FrameSize = 1024;

                                    while (offset < len)
                                    {
                                        uint step_len = FrameSize;
                                        // The last frame is cut down to the bytes that remain.
                                        if (offset + step_len > len)
                                        {
                                            step_len = len - offset;
                                        }

                                        // A frame counts only when its reply has State 0 and Value
                                        // true. Any other reply ends the run, so no later frame is
                                        // sent.
                                        var downApp = linker.DownloadConfig(0xFFFF, base_index + offset, data.ToArray((int)offset, (int)step_len));
                                        if (downApp.State == 0 && downApp.Value)
                                        {
                                            offset += step_len;
                                        }
                                        else
                                        {
                                            throw new Exception("下载失败, 远端数据不正常");
                                        }
                                    }

                                    // Each port's image follows under the port's index as block
                                    // ID, with the same framing; offset and length are reset for
                                    // every port.
                                    foreach (Port port in device.Children)
                                    {
                                        data = port.GetBytes();
                                        offset = 0;
                                        base_index = 0;
                                        len = (uint)data.Length;

                                        while (offset < len)
                                        {
                                            uint step_len = FrameSize;
                                            if (offset + step_len > len)
                                            {
                                                step_len = len - offset;
                                            }

                                            // The port index is narrowed to ushort to form the
                                            // block ID.
                                            var downApp = linker.DownloadConfig((ushort)port.index, base_index + offset, data.ToArray((int)offset, (int)step_len));
                                            if (downApp.State == 0 && downApp.Value)
                                            {
                                                offset += step_len;
                                            }
                                            else
                                            {
                                                throw new Exception("下载失败，远端数据不正确");
                                            }
                                        }
                                    }

                                    Thread.Sleep(1000); //等下远端应用
                                    // Success requires DownloadConfigEnd to return State 0 and
                                    // Value true; anything else is reported as a failed download.
                                    var downResult = linker.DownloadConfigEnd();
                                    if (!downResult.Value || downResult.State != 0)
                                    {
                                        throw new Exception("下载失败");
                                    }
                                    else
                                    {
                                        // Invoke blocks the task until the user closes the success
                                        // message, so the progress dialog stays open behind it
                                        // until then.
                                        Dispatcher.Invoke(new Action(() =>
                                        {
                                            MessageBox.Show(Application.Current.MainWindow, "下载成功");
                                        }));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Errors from any step of the session are shown here with
                                    // their message, from the task's thread and without an owner
                                    // window.
                                    MessageBox.Show(ex.Message);
                                }
                                // The client is closed whether or not the session succeeded; the
                                // null check covers a failure before the client was created.
                                client?.Close();
                                #endregion
                                // The pause keeps the progress dialog on screen a little longer
                                // before it is closed on the UI thread, which also ends the
                                // ShowDialog call below.
                                Thread.Sleep(1500);
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    dlg.Close();
                                }));
                            });
                            task.Start();
                            // ShowDialog returns once the task has closed the dialog.
                            dlg.ShowDialog();
                        }
                    } 
                    else
                    {
                        Console.WriteLine("error occurs");
                    }
                }
            }

        }

        /// <summary>
        /// Opens the check dialog for the first device with the command templates; CheckCanExecute
        /// ensures a device exists.
        /// </summary>
        private void CheckExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Device device = (this.treeView.ItemsSource as IList<Device>)[0];
            if (device != null)//只能检查一个装置
            {
                CheckResultDialg dlg = new CheckResultDialg() { TypedCmds = this.cmds, Device = device };
                dlg.ShowDialog();
            }
        }

        /// <summary>
        /// Check is enabled when the tree holds at least one device.
        /// </summary>
        private void CheckCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (this.IsLoaded)
            {
                IList<Device> devices = this.treeView.ItemsSource as IList<Device>;
                if (devices != null && devices.Count > 0)
                {
                    e.CanExecute = true;
                }
                else
                {
                    e.CanExecute = false;
                }
            }
        }

        /// <summary>
        /// Applies the connection settings from COMMSetupDialog and updates the two status texts:
        /// serial mode shows the port name in brackets, TCP mode shows the IP.
        /// </summary>
        private void ComSetupExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The dialog starts from the current mode and IP.
            COMMSetupDialog dlg = new COMMSetupDialog() { Owner = this, IsSerialPort = IsSerialPort, IP = IP };
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                IsSerialPort = dlg.IsSerialPort;
                IP = dlg.IP;
                // The selected port is stored even when TCP mode was chosen.
                COMMOperationService.SerialPort = dlg.SelectedPort;
                if(IsSerialPort)
                {
                    linkType.Text = "串口";
                    // SelectedPort is dereferenced here, so in serial mode the dialog must supply
                    // a port whenever it returns true.
                    address.Text = "[" + dlg.SelectedPort.PortName + "]";
                }
                else
                {
                    linkType.Text = "TCP";
                    address.Text = IP;
                }
            }
        }

        private void ComSetupCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void UploadCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if(this.IsLoaded)
            {
                e.CanExecute = this.treeView.ItemsSource != null;
            }
        }

        /// <summary>
        /// Reads the first device's configuration back from the target and parses it into the
        /// existing Device and Port objects. Connection settings are asked for exactly as in
        /// DownloadExecuted. The serial path goes through COMMOperationService, and the TCP path
        /// through a TcpLinker session on a background task behind ProgressDialog.
        /// </summary>
        private void UploadExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (IsSerialPort && COMMOperationService.SerialPort == null) //串口配置不正确，需要修改COM口
            {
                if (MessageBox.Show(this, "请先配置COM口，再行上传") == MessageBoxResult.OK)
                {
                    COMMSetupDialog setup = new COMMSetupDialog();
                    setup.Owner = Application.Current.MainWindow;
                    if (setup.ShowDialog() == true)
                    {
                        COMMOperationService.SerialPort = setup.SelectedPort;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            if (!IsSerialPort && string.IsNullOrEmpty(IP))
            {
                if (MessageBox.Show(this, "请先配置IP再进行上传") == MessageBoxResult.OK)
                {
                    COMMSetupDialog setup = new COMMSetupDialog() { Owner = this, IP = IP, IsSerialPort = IsSerialPort };
                    setup.Owner = Application.Current.MainWindow;
                    if (setup.ShowDialog() == true)
                    {
                        IsSerialPort = setup.IsSerialPort;
                        IP = setup.IP;
                        COMMOperationService.SerialPort = setup.SelectedPort;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            if (this.treeView.ItemsSource != null)
            {
                IList<Device> devices = this.treeView.ItemsSource as IList<Device>;
                if (devices != null && devices.Count > 0)
                {
                    Device device = devices[0];
                    if (device != null)
                    {
                        if(IsSerialPort)
                        {
                            COMMOperationService.UploadDevice(device);
                        }
                        else
                        {
                            ProgressDialog dlg = new ProgressDialog() {Owner = this };
                            Task task = new Task(() =>
                            {
                                #region TCP上传配置
                                System.Net.Sockets.TcpClient client = null;
                                try
                                {
                                    client = new System.Net.Sockets.TcpClient();
                                    client.Connect(new System.Net.IPEndPoint(System.Net.IPAddress.Parse(IP), 9527));
                                    TcpLinker linker = new Communication.Network.TcpLinker { Client = client };

                                    // Same status gate as the download: only a State 0 reply with
                                    // a non-Normal value stops the upload here.
                                    var queryResult = linker.RequestDevStatus();
                                    if (queryResult.State == 0 && (queryResult.Value != (int)DevStatus.Normal))
                                    {
                                        client.Close();
                                        throw new Exception("设备状态不正常，上传配置失败");
                                    }

                                    // UploadInfo lists the blocks stored on the target with their
                                    // ID and size. A State 0 reply without a list is treated as
                                    // rejected parameters.
                                    var result = linker.UploadInfo();

                                    if (result.State == 0 && result.Value == null)
                                    {
                                        client.Close();
                                        throw new Exception("上传使用的参数不正确");
                                    }

                                    List<UploadInfo> infos = result.Value;
                                    UploadInfo deviceInfo = null;
                                    // The target must report exactly one block per port plus one
                                    // for the device; with 3 ports, 4 entries are required. The
                                    // device block is the entry with ID 0xFFFF, the ID
                                    // DownloadExecuted uses for the device image.
                                    if (device.Children.Count + 1 != infos.Count)
                                    {
                                        throw new Exception("上传数据出错");
                                    }
                                    else
                                    {
                                        // The first entry with ID 0xFFFF is taken as the device
                                        // block.
                                        foreach (UploadInfo info in infos)
                                        {
                                            if (info.ID == 0xFFFF)
                                            {
                                                deviceInfo = info;
                                                break;
                                            }
                                        }

                                        if (deviceInfo == null)
                                        {
                                            throw new Exception("上传数据出错");
                                        }
                                        else
                                        {
                                            uint offset = 0;
                                            // The block is read in slices of at most 1024 bytes
                                            // into a buffer of the announced size. Example: Size
                                            // 2500 is read as 1024 at 0, 1024 at 1024 and 452 at
                                            // 2048.
                                            byte[] data = new byte[deviceInfo.Size];
                                            while (offset < deviceInfo.Size)
                                            {
                                                ushort step_size = 1024;
                                                if (offset + step_size > deviceInfo.Size)
                                                {
                                                    // The last slice is cut to the remainder, which is
                                                    // below 1024 here and fits the ushort.
                                                    step_size = (ushort)(deviceInfo.Size - offset);
                                                }

                                                var upload = linker.UploadData(deviceInfo.ID, offset, step_size);
                                                // Each reply must have State 0 and at least one
                                                // byte. Array.Copy then takes step_size bytes from
                                                // it, so a reply shorter than requested throws, and
                                                // the catch below reports it.
                                                if (upload.State != 0 || upload.Value == null || upload.Value.Length < 1)
                                                {
                                                    throw new Exception("上传数据出错");
                                                }
                                                else
                                                {
                                                    // Each slice is placed at its own offset in the
                                                    // buffer.
                                                    Array.Copy(upload.Value, 0, data, offset, step_size);
                                                    offset += step_size;
                                                }
                                            }

                                            int couter = 0;
                                            // Parsing starts at offset 0 of the buffer, with the
                                            // counter passed by reference.
                                            device.Parse(data, ref couter);
                                        }
                                    }

                                    // Ports are matched to blocks by their position in
                                    // device.Children: the block with ID i fills the i-th port. If
                                    // an ID is missing, the upload stops, and the device and any
                                    // ports already parsed keep their new contents.
                                    for (int i = 0; i < device.Children.Count; i++)
                                    {
                                        Port port = device.Children[i];
                                        UploadInfo portInfo = null;
                                        foreach (UploadInfo info in infos)
                                        {
                                            if (info.ID == i)
                                            {
                                                portInfo = info;
                                                break;
                                            }
                                        }

                                        if (portInfo == null)
                                        {
                                            throw new Exception("上传数据出错");
                                        }
                                        else
                                        {
                                            uint offset = 0;
                                            byte[] data = new byte[portInfo.Size];
                                            while (offset < portInfo.Size)
                                            {
                                                ushort step_size = 1024;
                                                if (offset + step_size > portInfo.Size)
                                                {
                                                    // Same remainder handling as for the device block.
                                                    step_size = (ushort)(portInfo.Size - offset);
                                                }

                                                var upload = linker.UploadData(portInfo.ID, offset, step_size);
                                                if (upload.State != 0 || upload.Value == null || upload.Value.Length < 1)
                                                {
                                                    throw new Exception("上传数据出错");
                                                }
                                                else
                                                {
                                                    Array.Copy(upload.Value, 0, data, offset, step_size);
                                                    offset += step_size;
                                                }
                                            }

                                            int couter = 0;
                                            // Each port parses its own buffer, starting from
                                            // offset 0.
                                            port.Parse(data, ref couter);
                                        }
                                    }

                                    // After all blocks are parsed, the task waits a second and
                                    // then reports success on the UI thread.
                                    Thread.Sleep(1000);
                                    Dispatcher.Invoke(new Action(() =>
                                    {
                                        MessageBox.Show(Application.Current.MainWindow, "上传成功");
                                    }));
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show(ex.Message);
                                }
                                client?.Close();
                                #endregion
                                Thread.Sleep(1500); //防止闪烁
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    dlg.Close();
                                }));
                            });
                            task.Start();
                            dlg.ShowDialog();
                        }
                        
                      

                    }
                }
            }

        }
        /// <summary>
        /// Shows the newly selected item's Description in the description box, or empties the box
        /// for items that are not IDescriptionalObject.
        /// </summary>
        private void TreeViewSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            IDescriptionalObject item = e.NewValue as IDescriptionalObject;
            if (item != null)
            {
                description.Text = item.Description;
            }
            else
            {
                description.Text = string.Empty;
            }

            //树形选择项改变的时候消息扩散，通知属性面板
            SelectionService.SelectedItem = e.NewValue;
        }

        /// <summary>
        /// Updates the description box from the grid's selected item; a selection without a
        /// description leaves the previous text.
        /// </summary>
        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataGrid grid = sender as DataGrid;
            if (grid != null)
            {
                var item = grid.SelectedItem as IDescriptionalObject;
                if (item != null)
                {
                    description.Text = item.Description;
                }
            }
        }

        /// <summary>
        /// On a mouse press, shows the Description of the data item behind the clicked element.
        /// Elements whose DataContext has no description clear the box, and sources that are not
        /// FrameworkElement leave it unchanged.
        /// </summary>
        private void NodeMouseDown(object sender, MouseButtonEventArgs e)
        {
            if(e.OriginalSource is FrameworkElement)
            {
                var item = (e.OriginalSource as FrameworkElement).DataContext as IDescriptionalObject;
                if (item != null)
                {
                    description.Text = item.Description;
                }
                else
                {
                    description.Text = null;
                }
            }
        }

        /// <summary>
        /// Automatic address allocation is enabled when the tree holds at least one device.
        /// </summary>
        private void AllocCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (this.IsLoaded)
            {
                if (this.treeView.ItemsSource != null)
                {
                    IList<Device> devices = this.treeView.ItemsSource as IList<Device>;
                    if (devices != null && devices.Count > 0)
                    {
                        e.CanExecute = true;
                    }
                }
            }
        }

        /// <summary>
        /// After confirmation, assigns buffer addresses to every command of the first device using
        /// two running counters. One starts at 0 and serves ReadBits, WriteMultiBits, ReadRegs and
        /// WriteMultiRegs; the other starts at device.input_len and serves ReadBit, ReadHeartBit,
        /// ReadReg and WriteRegs. Other command types get no address.
        /// </summary>
        private void AllocExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (MessageBox.Show(this, "是否一定要执行自动地址分配", "自动分配", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                IList<Device> devices = this.treeView.ItemsSource as IList<Device>;
                if (devices != null && devices.Count > 0)
                {
                    Device device = devices[0];

                    Cursor current = this.Cursor;
                    // The wait cursor is shown while the loop runs, and the previous cursor is put
                    // back after it.
                    this.Cursor = Cursors.Wait;

                    ushort unsigned_start_index = 0;
                    // input_len is cast to ushort, so only its low 16 bits are used as the second
                    // counter's start.
                    ushort signed_start_index = (ushort)device.input_len;
                    
                    foreach (Port port in device.Children)
                    {
                        foreach (Protocol protocol in port.protocol)
                        {
                            // Every protocol must have a nodes collection and every node a
                            // Commands collection when this runs.
                            foreach (Node node in protocol.nodes)
                            {
                                List<Command> sort_cmds = node.Commands.ToList<Command>();
                                // Sorting works on the copied list, so the order in the node's
                                // Commands collection is unchanged. The Compairator order decides
                                // which commands receive the lower addresses.
                                SortClass<Command>.Sort(sort_cmds, new Compairator());
                                foreach (Command cmd in sort_cmds)
                                {
                                    switch (cmd.type)
                                    {
                                        case (int)InsideCmdType.ReadBits:
                                        case (int)InsideCmdType.WriteMultiBits:
                                            // For bit commands, pxs[2] is the quantity, pxs[4] the
                                            // starting bit, and pxs[3] receives the address. The
                                            // span is rounded up to whole bytes: start 3 and
                                            // quantity 10 give (3 + 10 + 7) / 8 = 2 bytes.
                                            ushort quantity = cmd.pxs[2].unsigned_short_value;
                                            byte start = cmd.pxs[4].unsigned_char_value;

                                            if (quantity == 0)
                                            {
                                                // A quantity of 0 is raised to 1 and written back
                                                // into the command, so the project itself changes.
                                                cmd.pxs[2].unsigned_short_value = 1;
                                                quantity = 1;
                                            }

                                            cmd.pxs[3].unsigned_short_value = unsigned_start_index;
                                            unsigned_start_index += (ushort)(((start + quantity + 7) / 8));
                                            break;
                                        case (int)InsideCmdType.ReadRegs:
                                        case (int)InsideCmdType.WriteMultiRegs:
                                            // Register commands take two bytes per register;
                                            // quantity 4 advances the counter by 8.
                                            quantity = cmd.pxs[2].unsigned_short_value;

                                            if (quantity == 0)
                                            {
                                                cmd.pxs[2].unsigned_short_value = 1;
                                                quantity = 1;
                                            }

                                            cmd.pxs[3].unsigned_short_value = unsigned_start_index;
                                            // The ushort arithmetic wraps: a counter at 65534 plus
                                            // 8 becomes 6.
                                            unsigned_start_index += (ushort)(quantity * 2);
                                            break;
                                        case (int)InsideCmdType.ReadBit:
                                            // Single-bit and single-register commands store their
                                            // address in pxs[2] instead of pxs[3]. ReadBit takes
                                            // one unit and ReadReg two.
                                            cmd.pxs[2].unsigned_short_value = signed_start_index;
                                            signed_start_index += 1;
                                            break;
                                        case (int)InsideCmdType.ReadHeartBit:
                                            quantity = cmd.pxs[2].unsigned_short_value;
                                            byte start2 = cmd.pxs[4].unsigned_char_value;
                                            if(quantity == 0)
                                            {
                                                quantity = 1;
                                                cmd.pxs[2].unsigned_short_value = 1;
                                            }

                                            cmd.pxs[3].unsigned_short_value = signed_start_index;
                                            // Uses the same byte rounding as ReadBits, but draws
                                            // from the second counter.
                                            signed_start_index += (ushort)((start2 + quantity + 7) / 8);

                                            break;
                                        case (int)InsideCmdType.ReadReg:
                                            cmd.pxs[2].unsigned_short_value = signed_start_index;
                                            signed_start_index += 2;
                                            break;
                                        case (int)InsideCmdType.WriteRegs:
                                            // Takes quantity * 2 from the second counter. Unlike
                                            // the other multi-unit cases, a quantity of 0 is kept
                                            // here and advances nothing.
                                            cmd.pxs[3].unsigned_short_value = signed_start_index; //写入保持寄存器
                                            quantity = cmd.pxs[2].unsigned_short_value;  //写入多个寄存器
                                            signed_start_index += (ushort)(quantity * 2);
                                            break;
                                    }

                                }
                            }
                        }
                    }
                    this.Cursor = current;
                }
            }
        }

        /// <summary>
        /// Password setting is enabled when the tree holds at least one device.
        /// </summary>
        private void PasswordCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if(this.IsLoaded)
            {
                IList<Device> devices = this.treeView.ItemsSource as IList<Device>;
                if (devices != null && devices.Count > 0)
                {
                    e.CanExecute = true;
                }
            }
        }

        /// <summary>
        /// Without a password, PasswordDialog sets a new one. With a password, PasswordChangeDialog
        /// receives the current one, and its NewPassword replaces it. A cancelled dialog changes
        /// nothing. The password is stored on the first device, which OpenCommandExecuted checks
        /// when the project is opened.
        /// </summary>
        private void PasswordExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            IList<Device> devices = this.treeView.ItemsSource as IList<Device>;
            if(devices!=null)
            {
                if (devices[0].NeedPassword == false)
                {
                    PasswordDialog pass = new PasswordDialog();
                    pass.Owner = Application.Current.MainWindow;
                    if (pass.ShowDialog() == true)
                    {
                        devices[0].SetPassword(pass.Password);
                        return;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    PasswordChangeDialog pass = new PasswordChangeDialog();
                    pass.Password = devices[0].Password;
                    pass.Owner = Application.Current.MainWindow;
                    if (pass.ShowDialog() == true)
                    {
                        devices[0].SetPassword(pass.NewPassword);
                        return;
                    }
                    else
                    {
                        return;
                    }
                }
            }
        }

        private void PermissionSettingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (this.IsLoaded)
            {
                IList<Device> devices = this.treeView.ItemsSource as IList<Device>;
                if (devices != null && devices.Count > 0)
                {
                    e.CanExecute = true;
                }
            }

        }

        /// <summary>
        /// Same flow as PasswordExecuted, but both cases use PasswordChangeDialog, switched by
        /// Mode: New when no password exists, and Change with the current password supplied
        /// otherwise.
        /// </summary>
        private void PermissionSettingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            IList<Device> devices = this.treeView.ItemsSource as IList<Device>;
            if (devices != null)
            {
                if (devices[0].NeedPassword == false)
                {
                    PasswordChangeDialog dlg = new PasswordChangeDialog();
                    dlg.Mode = PermissionSettingMode.New;
                    dlg.Owner = Application.Current.MainWindow;
                    if (dlg.ShowDialog() == true)
                    {
                        devices[0].SetPassword(dlg.NewPassword);
                    }
                }
                else
                {
                    PasswordChangeDialog dlg = new PasswordChangeDialog();
                    dlg.Mode = PermissionSettingMode.Change;
                    dlg.Password = devices[0].Password;
                    dlg.Owner = Application.Current.MainWindow;
                    if (dlg.ShowDialog() == true)
                    {
                        devices[0].SetPassword(dlg.NewPassword);
                    }
                 
                }
            }

        }

        private void HelpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Opens help\helper.pdf, resolved against the process's current directory. The registry
        /// lookup reads the default value of HKEY_CLASSES_ROOT\.pdf to get the file type, then that
        /// type's shell\Open\Command. When a command is found, the file is opened through the shell
        /// association; otherwise it is opened with the viewer bundled in the PDF folder. Any
        /// exception during the lookup, such as a missing key, leaves cmd empty and selects the
        /// bundled viewer.
        /// </summary>
        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            string helpFile = "help\\helper.pdf";
            if (System.IO.File.Exists(helpFile))
            {
                string cmd = string.Empty;

                RegistryKey root = Registry.ClassesRoot;
                try
                {

                    string application = root.OpenSubKey(".pdf").GetValue(null).ToString();
                    if (!string.IsNullOrEmpty(application))
                    {
                        string content = root.OpenSubKey(application + "\\shell\\Open\\Command").GetValue(null).ToString();
                        if (!string.IsNullOrEmpty(content))
                        {
                            cmd = content;
                        }
                    }
                }
                catch
                {
                    cmd = string.Empty;
                }

                if(!string.IsNullOrEmpty(cmd))   //系统默认
                {
                    // Process.Start runs through the delegate's BeginInvoke, so the UI thread does
                    // not wait for the viewer to start.
                    Action cmdStart = () => System.Diagnostics.Process.Start(helpFile);
                    cmdStart.BeginInvoke(null, null);
                }
                else
                {
                    // The bundled viewer's path is relative to the current directory, like the
                    // help file, and the help file is passed as its argument.
                    Action cmdStart = () => System.Diagnostics.Process.Start("PDF\\MoonPdf.exe", helpFile);
                    cmdStart.BeginInvoke(null, null);
                }
   
               
            }
            else
            {
                MessageBox.Show(this, "未发现帮助文档","错误", MessageBoxButton.OK, MessageBoxImage.Error,MessageBoxResult.OK, MessageBoxOptions.None );
            }
        }

        /// <summary>
        /// Save As is enabled only when the loaded document already has a file name; a new template
        /// project gets its first name through Save.
        /// </summary>
        private void SaveAsCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (ProjectService.GetService().DocumentLoaded && ProjectService.GetService().DocumentSaved)
            {
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Always asks for a new file name and writes the whole project there, whatever DataChanged
        /// says; the new name becomes the document name for later saves. The serialization steps
        /// are the same as in SaveCommandExecuted.
        /// </summary>
        private void SaveAsCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "*.dsn|*.dsn";
            if (sfd.ShowDialog() == true)
            {
                ProjectService.GetService().DocumentName = sfd.FileName;
                ProjectService.GetService().DocumentSaved = true;

                SaveMode save_mode = new SaveMode();
                save_mode.Devices = treeView.ItemsSource.Cast<Device>().ToList<Device>();
                save_mode.Nodes = this.nodes;
                save_mode.Cmds = this.cmds;
                save_mode.Topics = this.topics;

                SelfReferenceHandle(save_mode.Devices, false);
                string temp = Newtonsoft.Json.JsonConvert.SerializeObject(save_mode);
                SelfReferenceHandle(save_mode.Devices, true); //复位自引用
                System.IO.File.WriteAllText(ProjectService.GetService().DocumentName, temp);
                save_mode.Devices[0].DataChanged = false;
            }
        }

        /// <summary>
        /// Import is enabled whenever a document is loaded.
        /// </summary>
        private void ImportCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ProjectService.GetService().DocumentLoaded;
        }

        /// <summary>
        /// Rebuilds the nodes and commands of the first device from an .xls sheet. The work is done
        /// on a clone of the device whose protocols have all their nodes cleared. Only if every row
        /// is read without error does that clone replace the device in the tree, so a failure
        /// leaves the current project untouched. Each data row names a port and a function code and
        /// supplies node and command fields by column header.
        /// </summary>
        private void ImportExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            // Only .xls files are offered, the format ExportExecuted writes.
            ofd.Filter = "*.xls|*.xls";

            if (ofd.ShowDialog() == true)
            {
                string fileName = ofd.FileName;
                // Every protocol of the clone must have a non-null nodes collection for the Clear
                // below.
                Device backup = (Device)(this.treeView.ItemsSource as IList<Device>)[0].Clone();
                foreach (Port port in backup.Children)
                {
                    foreach (Protocol protocol in port.protocol)
                    {
                        protocol.nodes.Clear();
                    }
                }

                if (System.IO.File.Exists(fileName))
                {
                    FileStream fs = null;
                    try
                    {
                        fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        return;
                    }

                    try
                    {
                        // WorkbookFactory reads the stream, and only the first sheet is used.
                        var sheet0 = NPOI.SS.UserModel.WorkbookFactory.Create(fs).GetSheetAt(0);

                        int rowindex = 0;
                        int cellindex = 0;

                        Dictionary<string, int> dic = new Dictionary<string, int>();
                        bool finish = false;
                        string finishInfo = "";

                        // Row 0 is the header: each cell must be text and is mapped from its text
                        // to its position among the row's cells. Later lookups compare that
                        // position with a cell's ColumnIndex, so the two agree when the header
                        // starts in column A without gaps. A repeated header text makes
                        // Dictionary.Add throw, and the outer catch reports it.
                        var row = sheet0.GetRow(rowindex++);
                        foreach (var cell in row.Cells) //构建表头
                        {
                            if (cell.CellType != NPOI.SS.UserModel.CellType.String)
                            {
                                finish = true;
                                finishInfo = "数据不合法： 1 行";
                                break;
                            }
                            // cellindex counts header cells in order, starting at 0.
                            dic.Add(cell.StringCellValue, cellindex++);
                        }
                        // The Port and 功能码 columns are required. Without them, the loop below stops
                        // before it processes a row.
                        if (!dic.ContainsKey("Port"))
                        {
                            finish = true;
                            finishInfo = "未找到数据列： Port";
                        }
                        if (!dic.ContainsKey("功能码"))
                        {
                            finish = true;
                            finishInfo = "未找到数据列： 功能码";
                        }
                        do
                        {
                            // rowindex is incremented on read, so messages show the current row
                            // 1-based: the first data row, sheet index 1, is reported as row 2.
                            // The column in messages is the 0-based index from the header map.
                            row = sheet0.GetRow(rowindex++);
                            // A missing row ends the import as a normal finish, so a blank row
                            // stops reading even if data follows it.
                            if (finish || row == null)
                            {
                                break;
                            }

                            Port serialport = null;


                            int portIndex = 0;
                            try
                            {
                                // row.Cells lists only cells that exist, so Find searches for the
                                // cell whose ColumnIndex matches the Port column. A missing cell
                                // gives null and a text cell throws on NumericCellValue; both are
                                // caught here as invalid data.
                                portIndex = (int)(row.Cells.Find(item => { if (item.ColumnIndex == dic["Port"]) { return true; } return false; }).NumericCellValue);
                            }
                            catch
                            {
                                finish = true;
                                finishInfo = string.Format("数据不合法：{0} 行， {1} 列", rowindex, dic["Port"]);
                                break;
                            }

                            // The port is matched by port.index, the number the export writes into
                            // the Port column.
                            foreach (Port port in backup.Children)
                            {
                                if (port.index == portIndex)
                                {
                                    serialport = port;
                                    break;
                                }
                            }
                            // A port number that the device does not have stops the import with
                            // the row and column.
                            if (serialport == null)
                            {
                                finish = true;
                                finishInfo = string.Format("不存在的Port：{0} 行， {1} 列", rowindex, dic["Port"]);
                                break;
                            }
                            else
                            {
                                // A fresh node is filled from the template nodes[0], each field
                                // read from the column headed by its showName. A missing column or
                                // cell throws here and is reported by the outer catch rather than
                                // as a row error.
                                Node node = (Node)(this.nodes[0]).Clone();
                                foreach (DataField px in node.DataFields)
                                {
                                    switch (px.type)
                                    {
                                        case (int)px_type.STRING:
                                            // Text and IP fields read StringCellValue, and numeric
                                            // kinds read NumericCellValue and cast it down; casts
                                            // from double truncate toward zero, so 3.7 becomes 3.
                                            px.string_value = row.Cells.Find(cell => { if (cell.ColumnIndex == dic[px.showName]) { return true; } return false; }).StringCellValue;
                                            break;
                                        case (int)px_type.UNSIGNED_CHAR:
                                            px.unsigned_char_value = (byte)(row.Cells.Find(cell => { if (cell.ColumnIndex == dic[px.showName]) { return true; } return false; }).NumericCellValue);
                                            break;
                                        case (int)px_type.UNSIGNED_SHORT:
                                            px.unsigned_short_value = (ushort)(row.Cells.Find(cell => { if (cell.ColumnIndex == dic[px.showName]) { return true; } return false; }).NumericCellValue);
                                            break;
                                        case (int)px_type.UNSIGNED_INT:
                                            px.unsigned_int_value = (uint)(row.Cells.Find(cell => { if (cell.ColumnIndex == dic[px.showName]) { return true; } return false; }).NumericCellValue);
                                            break;
                                        case (int)px_type.IP:
                                            px.ip_value = row.Cells.Find(cell => { if (cell.ColumnIndex == dic[px.showName]) { return true; } return false; }).StringCellValue;
                                            break;
                                        case (int)px_type.SELECTION:
                                            px.selected_value = (int)(row.Cells.Find(cell => { if (cell.ColumnIndex == dic[px.showName]) { return true; } return false; }).NumericCellValue);
                                            break;
                                    }
                                }

                                // node.Equals decides whether this row belongs to a node already
                                // imported for this port; if it does, that existing instance is
                                // used, so rows with equal node fields gather their commands under
                                // one node. Only nodes imported earlier are compared, since the
                                // backup started empty.
                                bool contain = false;
                                foreach (var protocol in serialport.protocol)
                                {
                                    if (protocol.nodes.Count >= 1)
                                    {
                                        foreach (var nodein in protocol.nodes)
                                        {
                                            if (node.Equals(nodein))
                                            {
                                                contain = true;
                                                node = nodein;
                                                break;
                                            }
                                        }
                                        if (contain)
                                        {
                                            break;
                                        }
                                    }
                                }
                                // A new node is first attached to the port's first protocol; its
                                // links are set again when it is added below.
                                if (!contain)
                                {
                                    node.MonitorParent = serialport;
                                    node.Parent = serialport.protocol[0];
                                }

                                int cmdindex = 0;
                                try
                                {
                                    // The function code picks the command template: the first
                                    // entry of cmds whose first field equals it is cloned. A code
                                    // with no match stops the import and reports the row and
                                    // column.
                                    cmdindex = (int)(row.Cells.Find(cell => { if (cell.ColumnIndex == dic["功能码"]) { return true; } return false; }).NumericCellValue);
                                }
                                catch
                                {
                                    finish = true;
                                    finishInfo = string.Format("数据不合法：{0} 行， {1} 列", rowindex, dic["功能码"]);
                                    break;
                                }
                                Command cmd = null;
                                //遍历cmds中，查找功能码相同的命令
                                foreach (var modbusCmd in this.cmds)
                                {
                                    if (modbusCmd.pxs[0].unsigned_char_value == cmdindex)
                                    {
                                        // Cloning the template keeps the field values filled below
                                        // out of cmds.
                                        cmd = (Command)modbusCmd.Clone();
                                        break;
                                    }
                                }
                                if (cmd == null)
                                {
                                    finish = true;
                                    finishInfo = string.Format("功能码无效：{0} 行， {1} 列", rowindex, dic["功能码"]);
                                    break;
                                }
                                foreach (DataField px in cmd.pxs)
                                {
                                    // The function code field was already used to pick the
                                    // template, so it is skipped.
                                    if (px.showName != "功能码")
                                    {
                                        string showName = px.showName;
                                        // These quantity names all read from one sheet column,
                                        // 操作数量, the single column the export writes them to.
                                        if (px.showName == "线圈数量" || px.showName == "离散量数量" || px.showName == "保持寄存器数量" || px.showName == "输入寄存器数量" || px.showName == "寄存器数量")
                                        {
                                            showName = "操作数量";
                                        }

                                        if (!dic.ContainsKey(showName))
                                        {
                                            finish = true;
                                            finishInfo = string.Format("未找到数据列： {0}", px.showName);
                                            break;
                                        }
                                        try
                                        {
                                            switch (px.type)
                                            {
                                                case (int)px_type.STRING:
                                                    px.string_value = row.Cells.Find(cell => { if (cell.ColumnIndex == dic[showName]) { return true; } return false; }).StringCellValue;
                                                    break;
                                                case (int)px_type.UNSIGNED_CHAR:
                                                    px.unsigned_char_value = (byte)(row.Cells.Find(cell => { if (cell.ColumnIndex == dic[showName]) { return true; } return false; }).NumericCellValue);
                                                    break;
                                                case (int)px_type.UNSIGNED_SHORT:
                                                    px.unsigned_short_value = (ushort)(row.Cells.Find(cell => { if (cell.ColumnIndex == dic[showName]) { return true; } return false; }).NumericCellValue);
                                                    break;
                                                case (int)px_type.UNSIGNED_INT:
                                                    px.unsigned_int_value = (uint)(row.Cells.Find(cell => { if (cell.ColumnIndex == dic[showName]) { return true; } return false; }).NumericCellValue);
                                                    break;
                                                case (int)px_type.IP:
                                                    px.ip_value = row.Cells.Find(cell => { if (cell.ColumnIndex == dic[showName]) { return true; } return false; }).StringCellValue;
                                                    break;
                                                case (int)px_type.SELECTION:
                                                    px.selected_value = (int)(row.Cells.Find(cell => { if (cell.ColumnIndex == dic[showName]) { return true; } return false; }).NumericCellValue);
                                                    break;
                                            }
                                        }
                                        catch
                                        {
                                            finish = true;
                                            finishInfo = string.Format("数据不合法：{0} 行， {1} 列", rowindex, dic[showName]);
                                            break;
                                        }
                                    }
                                    if (finish)
                                    {
                                        break;
                                    }
                                }

                                // Only a command that was read completely is attached. It joins
                                // the node, and a new node joins the port's first protocol, whose
                                // nodes collection is created if needed.
                                if (!finish)
                                {
                                    if (node.Commands == null)
                                    {
                                        node.Commands = new System.Collections.ObjectModel.ObservableCollection<Command>();
                                    }

                                    node.Commands.Add(cmd);//添加cmd
                                    cmd.Parent = node;
                                    cmd.MonitorParent = node;

                                    if (!contain)
                                    {
                                        if (serialport.protocol[0].nodes == null)
                                        {
                                            serialport.protocol[0].nodes = new System.Collections.ObjectModel.ObservableCollection<Node>();
                                        }
                                        node.Parent = serialport.protocol[0];
                                        node.MonitorParent = serialport.protocol[0];
                                        serialport.protocol[0].nodes.Add(node);
                                    }
                                }
                            }

                        } while (!finish);
                        // On success, the tree's device list is emptied and the rebuilt clone is
                        // added, so ItemsSource keeps the same collection instance.
                        if (finish)
                        {
                            // Row errors are shown with the message built where they were found,
                            // and the tree is not changed.
                            MessageBox.Show(finishInfo);
                        }
                        else
                        {
                            (this.treeView.ItemsSource as IList<Device>).Clear();
                            (this.treeView.ItemsSource as IList<Device>).Add(backup); //放入新的device
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions not turned into row errors land here, also without changing
                        // the tree; examples are a missing column for a node field, an unreadable
                        // workbook or a duplicate header.
                        MessageBox.Show(ex.Message);
                    }
                    finally
                    {
                        // Once the stream was opened it is closed in every case; the open-failure
                        // path returns before this try.
                        fs.Close();
                    }
                }
            }

        }

        private void ExportCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ProjectService.GetService().DocumentLoaded;
        }

        /// <summary>
        /// Writes the first device to an .xls sheet, one row per command: the Port column holds the
        /// port index, followed by the node's fields and the command's fields. Each header is
        /// created the first time its showName appears, so columns come out in first-use order. The
        /// result is the layout ImportExecuted reads back.
        /// </summary>
        private void ExportExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "*.xls|*.xls";
            sfd.Title = "导出";
            if (sfd.ShowDialog() == true)
            {
                Device device = (this.treeView.ItemsSource as IList<Device>)[0];
                // HSSFWorkbook produces the binary .xls format that the dialog filter names, and
                // summary properties are attached to the file.
                HSSFWorkbook workbook = new HSSFWorkbook();
                DocumentSummaryInformation documentSummaryInfo = PropertySetFactory.CreateDocumentSummaryInformation();
                documentSummaryInfo.Company = "example";
                SummaryInformation summaryInfo = PropertySetFactory.CreateSummaryInformation();
                summaryInfo.Title = "modbus point table";
                summaryInfo.Subject = "automatic generated document";
                summaryInfo.Author = "example";
                workbook.DocumentSummaryInformation = documentSummaryInfo;
                workbook.SummaryInformation = summaryInfo;
                ISheet sheet = workbook.CreateSheet("sheet 1");
                int rowIndex = 0;
                int cellIndex = 0;
                IRow row = sheet.CreateRow(rowIndex++);
                Dictionary<string, int> title = new Dictionary<string, int>();
                IRow titleRow = row;
                foreach (Port port in device.Children)
                {
                    // Rows are tagged with port.index. protocol.nodes and node.Commands are
                    // iterated directly, so each of them must exist.
                    int serialNumber = port.index;
                    foreach (Protocol protocol in port.protocol)
                    {
                        foreach (Node node in protocol.nodes)
                        {
                            // The Port header is created before the first node's fields, so it is
                            // column 0 whenever at least one node exists.
                            if (!title.ContainsKey("Port"))
                            {
                                titleRow.CreateCell(cellIndex).SetCellValue("Port");
                                title.Add("Port", cellIndex++);
                            }
                            foreach (DataField px in node.DataFields)
                            {
                                if (!title.ContainsKey(px.showName))
                                {
                                    titleRow.CreateCell(cellIndex).SetCellValue(px.showName);
                                    title.Add(px.showName, cellIndex++);
                                }
                            }
                            // Nodes without commands produce no rows, although their field headers
                            // are still created.
                            foreach (Command cmd in node.Commands)
                            {
                                row = sheet.CreateRow(rowIndex++);
                                int portindex =title["Port"];
                                // Each new row is padded with blank cells until it has one more
                                // cell than the header currently has; columns added later are
                                // covered by the padding loop further down.
                                while (row.Cells.Count <= titleRow.Cells.Count)
                                {
                                    row.CreateCell(row.Cells.Count);
                                }
                                // row.Cells is indexed by list position, which equals the column
                                // index because the padding created cells 0, 1, 2 and so on in
                                // order.
                                row.Cells[portindex].SetCellValue(serialNumber);

                                foreach (DataField px in node.DataFields)
                                {
                                    switch (px.type)
                                    {
                                        case (int)px_type.STRING:
                                            row.Cells[title[px.showName]].SetCellValue(px.string_value);
                                            break;
                                        case (int)px_type.UNSIGNED_CHAR:
                                            row.Cells[title[px.showName]].SetCellValue(px.unsigned_char_value);
                                            break;
                                        case (int)px_type.UNSIGNED_SHORT:
                                            row.Cells[title[px.showName]].SetCellValue(px.unsigned_short_value);
                                            break;
                                        case (int)px_type.UNSIGNED_INT:
                                            row.Cells[title[px.showName]].SetCellValue(px.unsigned_int_value);
                                            break;
                                        case (int)px_type.IP:
                                            row.Cells[title[px.showName]].SetCellValue(px.ip_value);
                                            break;
                                        case (int)px_type.SELECTION:
                                            row.Cells[title[px.showName]].SetCellValue(px.selected_value);
                                            break;
                                    }
                                }
                                foreach (DataField px in node.DataFields)
                                {
                                    if (!title.ContainsKey(px.showName))
                                    {
                                        titleRow.CreateCell(cellIndex).SetCellValue(px.showName);
                                        title.Add(px.showName, cellIndex++);
                                    }
                                }

                                foreach (DataField px in cmd.pxs)
                                {
                                    if (!title.ContainsKey(px.showName))
                                    {
                                        // The five quantity names share one column headed 操作数量, so
                                        // commands of different kinds fill the same column. The
                                        // first such name seen creates the column and registers
                                        // all five keys at once, so later checks find every one of
                                        // them already present.
                                        if (px.showName == "线圈数量" || px.showName == "离散量数量" || px.showName == "保持寄存器数量" || px.showName == "输入寄存器数量" || px.showName == "寄存器数量")
                                        {
                                            titleRow.CreateCell(cellIndex).SetCellValue("操作数量");
                                            title.Add("线圈数量", cellIndex);
                                            title.Add("离散量数量", cellIndex);
                                            title.Add("保持寄存器数量", cellIndex);
                                            title.Add("输入寄存器数量", cellIndex);
                                            title.Add("寄存器数量", cellIndex);
                                            cellIndex++;
                                        }
                                        else
                                        {
                                            titleRow.CreateCell(cellIndex).SetCellValue(px.showName);
                                            title.Add(px.showName, cellIndex++);
                                        }
                                    }
                                    // Pads the row so the field's column exists before it is
                                    // written.
                                    while (row.Cells.Count <= title[px.showName])
                                    {
                                        row.CreateCell(row.Cells.Count);
                                    }

                                    switch (px.type)
                                    {
                                        case (int)px_type.STRING:
                                            row.Cells[title[px.showName]].SetCellValue(px.string_value);
                                            break;
                                        case (int)px_type.UNSIGNED_CHAR:
                                            row.Cells[title[px.showName]].SetCellValue(px.unsigned_char_value);
                                            break;
                                        case (int)px_type.UNSIGNED_SHORT:
                                            row.Cells[title[px.showName]].SetCellValue(px.unsigned_short_value);
                                            break;
                                        case (int)px_type.UNSIGNED_INT:
                                            row.Cells[title[px.showName]].SetCellValue(px.unsigned_int_value);
                                            break;
                                        case (int)px_type.IP:
                                            row.Cells[title[px.showName]].SetCellValue(px.ip_value);
                                            break;
                                        case (int)px_type.SELECTION:
                                            row.Cells[title[px.showName]].SetCellValue(px.selected_value);
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
                // The workbook is written to memory first, and only the finished bytes go to the
                // chosen file; write errors are shown to the user.
                MemoryStream memoryStream = new MemoryStream();
                try
                {
                    workbook.Write(memoryStream);
                    // WriteAllBytes replaces any existing file with the same name.
                    System.IO.File.WriteAllBytes(sfd.FileName, memoryStream.ToArray());
                }
                catch(Exception ex)
                {
                    MessageBox.Show(this, ex.Message);
                }
            }
        }

        /// <summary>
        /// Shows a status message for timeout seconds, red when error is true and black otherwise.
        /// The update runs through Dispatcher.Invoke, so the method can be called from any thread,
        /// and the caller waits until the UI thread has applied it. Each call restarts the
        /// countdown, so a newer message gets its full time.
        /// </summary>
        public void DisplayInformation(string info, int timeout = 2, bool error = false)
        {
            textBlockInfo.Dispatcher.Invoke(new Action(() => {
                textBlockInfo.Text = info;
                if (error)
                {
                    textBlockInfo.Foreground = Brushes.Red;
                }
                else
                {                 
                    textBlockInfo.Foreground = Brushes.Black;
                }
                textBlockInfo.Visibility = Visibility.Visible;
                InformationTimeout = timeout;
            }));
        }
        #endregion

        /// <summary>
        /// Shows the About dialog modally, centred on this window and without its own taskbar
        /// entry.
        /// </summary>
        private void AboutExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            AboutDialog dlg = new Dialogs.AboutDialog() { Owner = this, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dlg.ShowDialog();
        }

        private void AboutCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }
}
