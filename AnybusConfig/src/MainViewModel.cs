/*
 * Drives the main window of a configuration tool. It keeps one project tree (Root) with its file
 * path and modified flag, a link choice of serial port or IPv4 address, and the commands the
 * window binds to. Project commands move the tree to and from JSON project files, binary local
 * data files and the device itself. Device and local data transfers share one block order: a
 * header zero-padded to 512 bytes with the communicator after it, then the fieldbus block, then
 * one block per subnet. Transfers run on pool threads and report through Message and
 * ProgressEnabled. Dialogs and the final project swap go back to the UI thread through the
 * dispatcher.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using AnybusConfig.Dialogs;
using AnybusConfig.Model;
using static AnybusConfig.Model.PredefineObjects;
using Communication.Network;
using DelegateCommand;
using GCSP.Dialogs;
using Newtonsoft.Json;
using TransmitBase;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Net;

namespace AnybusConfig
{
    /// <summary>
    /// View model for the main window. It holds the open project (Root), the chosen link (COM port
    /// or IP address) and the commands. Most commands are enabled only while a project is open.
    /// </summary>
    public class MainViewModel : AnybusConfig.Model.Notifier
    {
        /// <summary>
        /// Chooses the transfer path for upload and download. True uses the serial port named in
        /// ComName and false uses the IP address over TCP. It starts as serial, and in this class
        /// only COMConfig changes it.
        /// </summary>
        bool isCOM = true;
        public bool IsCOM
        {
            get => isCOM;
            set
            {
                if (isCOM != value)
                {
                    isCOM = value;
                    RaisePropertyChanged(nameof(IsCOM));
                }
            }
        }
        /// <summary>
        /// The default is the local machine's address, which already matches the IPv4 pattern. So
        /// in IP mode, network transfer is enabled as soon as a project is open.
        /// </summary>
        string ip = "127.0.0.1";
        public string IP
        {
            get => ip;
            set
            {
                if (ip != value)
                {
                    ip = value;
                    RaisePropertyChanged(nameof(IP));
                }
            }
        }

        /// <summary>
        /// Set once, in the constructor, from the executing assembly's version.
        /// </summary>
        string toolVersion;
        public string ToolVersion
        {
            get { return toolVersion; }
            set
            {
                if (toolVersion != value)
                {
                    toolVersion = value;
                    RaisePropertyChanged(nameof(ToolVersion));
                }
            }
        }

        /// <summary>
        /// Status text shown during transfers. Background tasks write it directly, and a delayed
        /// task later clears it together with ProgressEnabled.
        /// </summary>
        string message;
        public string Message
        {
            get { return message; }
            set
            {
                if (message != value)
                {
                    message = value;
                    RaisePropertyChanged(nameof(Message));
                }
            }
        }
        /// <summary>
        /// On while a transfer is running. Each transfer path clears it 1.5 s after finishing, in
        /// the same step that empties Message.
        /// </summary>
        bool progressEnabled;
        public bool ProgressEnabled
        {
            get { return progressEnabled; }
            set
            {
                if (progressEnabled != value)
                {
                    progressEnabled = value;
                    RaisePropertyChanged(nameof(ProgressEnabled));
                }
            }
        }

        /// <summary>
        /// BuildBase writes this as the first header field, in the slot that upload later reads
        /// back as the vendor id.
        /// </summary>
        public uint Version { get; private set; }

        /// <summary>
        /// Null means no project is open, and most CanExecute checks test for that. Setting it only
        /// raises a property notification, so the caller must also call UpdateCommands.
        /// </summary>
        Root root;
        public Root Root
        {
            get { return root; }
            set
            {
                if (root != value)
                {
                    root = value;
                    RaisePropertyChanged(nameof(Root));
                }
            }
        }

        /// <summary>
        /// Changing this flag refreshes every command's CanExecute, because Save depends on it.
        /// </summary>
        bool dataChanged;
        public bool DataChanged
        {
            get { return dataChanged; }
            set
            {
                // Only a real change reaches OnDataChanged. Callers that replace Root therefore
                // also call UpdateCommands themselves, because the flag may already have been
                // false.
                if (dataChanged != value)
                {
                    dataChanged = value;
                    OnDataChanged();
                }
            }
        }

        private void OnDataChanged()
        {
            UpdateCommands();
        }

        /// <summary>
        /// Looks up a localized string from the application resources and falls back to the key
        /// itself. The lookup goes through the dispatcher so background upload and download tasks
        /// can call it.
        /// </summary>
        string LangText(string text)
        {
            string s = text;
            // Invoke blocks until the lambda has run on the UI thread, so s is assigned before it
            // is returned. When called from the UI thread itself, the lambda runs inline.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // TryFindResource gives null for a missing key, and "as string" gives null for a
                // non-string resource; either way the key is returned. Example:
                // LangText("Uploading") returns the localized text when the active dictionary has
                // that key, and "Uploading" otherwise.
                s = Application.Current.TryFindResource(text) as string ?? text;
            });
            return s;
        }

        public MainViewModel()
        {
            // Every action here takes an object parameter and ignores it. Each command's
            // CanExecute check is evaluated again only when UpdateCommands runs.
            OpenCommand = new DelegateCommand<object>(OpenProject, CanOpenProject) { Text = "Open" };
            NewCommand = new DelegateCommand<object>(NewProject, CanNewProject) { Text = "New" };
            SaveCommand = new DelegateCommand<object>(SaveProject, CanSaveProject) { Text = "Save" };
            SaveAsCommand = new DelegateCommand<object>(SaveAsProject, CanSaveAsProject) { Text = "Saveas" };
            CloseCommand = new DelegateCommand<object>(CloseProject, CanCloseProject) { Text = "Close" };
            ExitCommand = new DelegateCommand<object>(Exit) { Text = "Exit" };
            CONFDownloadCommand = new DelegateCommand<object>(CONFDownload, CanCONFDownload) { Text = "Download config" };
            CONFUploadCommand = new DelegateCommand<object>(CONFUpload, CanCONFUpload) { Text = "Upload config" };
            COMConfigCommand = new DelegateCommand<object>(COMConfig, CanCOMConfig) { Text = "Communication config" };
            LoadDataFromLocalCommand = new DelegateCommand<object>(LoadDataFromLocal, CanLoadDataFromLocal) { Text = "Load from local" };
            SaveDataToLocalCommand = new DelegateCommand<object>(SaveDataToLocal, CanSaveDataToLocal) { Text = "Save to local" };
            // Help has no condition, so it is always enabled. That is also why it is not among the
            // commands UpdateCommands refreshes.
            HelpFileCommand = new DelegateCommand<object>(HelpFile, (obj) => { return true; }) { Text = "Help File" };
            // The language can be switched only while no project is open. The switch replaces the
            // first merged dictionary, so that slot must hold the string resources.
            EnglishCommand = new DelegateCommand<object>((item) =>
            {
                // Later LangText and TryFindResource calls pick up the new dictionary. Strings
                // already copied into properties, such as Message or ToolVersion, keep the old
                // language.
                Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary() { Source = new Uri("Resources\\Languages\\StringResource-us.xaml", UriKind.RelativeOrAbsolute) };
            }, (item) =>
            {
                // Disabled while a project is open. Closing a project through CloseProject
                // refreshes the commands, so this becomes true again.
                return Root == null;
            })
            { Text = "English" };
            ChineseCommand = new DelegateCommand<object>((item) =>
            {
                Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary() { Source = new Uri("Resources\\Languages\\StringResource.xaml", UriKind.RelativeOrAbsolute) };
            }, (item) =>
            {
                return Root == null;
            })
            { Text = "Chinese" };

            // Root is already null here. Because the setter ignores equal values, this assignment
            // raises no notification.
            Root = null;
            var assembly = Assembly.GetExecutingAssembly();
            var name = assembly.GetName();
            ToolVersion = string.Format("{0} v{1}.{2}.{3}", name.Name, name.Version.Major, name.Version.Minor, name.Version.Build);
        }
        /// <summary>
        /// Call this after Root, the link settings or DataChanged change. Commands do not re-query
        /// on their own.
        /// </summary>
        private void UpdateCommands()
        {
            // Each call lets bound controls re-query their enabled state against the current Root,
            // ProjectPath, DataChanged, IsCOM, ComName and IP.
            OpenCommand.RaiseCanExecuteChanged();
            OpenCommand.RaiseCanExecuteChanged();
            NewCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
            SaveAsCommand.RaiseCanExecuteChanged();
            CloseCommand.RaiseCanExecuteChanged();
            ExitCommand.RaiseCanExecuteChanged();
            CONFDownloadCommand.RaiseCanExecuteChanged();
            CONFUploadCommand.RaiseCanExecuteChanged();
            COMConfigCommand.RaiseCanExecuteChanged();
            LoadDataFromLocalCommand.RaiseCanExecuteChanged();
            SaveDataToLocalCommand.RaiseCanExecuteChanged();
            EnglishCommand.RaiseCanExecuteChanged();
            ChineseCommand.RaiseCanExecuteChanged();
        }

        object selectedValue;
        public object SelectedValue
        {
            get => selectedValue;
            set
            {
                if (selectedValue != value)
                {
                    selectedValue = value;
                    RaisePropertyChanged(nameof(SelectedValue));
                }
            }
        }

        /// <summary>
        /// Empty means the project has never been written to a project file. SaveProject then asks
        /// for a path, and CanSaveProject keeps Save enabled.
        /// </summary>
        string projectPath = string.Empty;
        public string ProjectPath
        {
            get => projectPath;
            set
            {
                if (projectPath != value)
                {
                    projectPath = value;
                    RaisePropertyChanged(nameof(ProjectPath));
                }
            }
        }

        /// <summary>
        /// Replaces the current project with a predefined one. This happens only after OkToClose
        /// allows it, and the new project is not marked as modified.
        /// </summary>
        public void NewProject(object para = null)
        {
            // If OkToClose gives null (cancelled, or a save that did not complete), the current
            // project stays untouched.
            if (OkToClose() == true)
            {
                // Invoke keeps the replacement on the UI thread. When the command runs from the
                // window, it executes synchronously.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Root = Predefined.CreateRoot();
                    ProjectPath = string.Empty;
                    // If DataChanged was already false, this line does nothing, so the explicit
                    // refresh below is still needed.
                    DataChanged = false;
                    UpdateCommands();
                });
            }
        }
        public bool CanNewProject(object para = null)
        {
            return true;
        }

        /// <summary>
        /// Loads a JSON project file. The project name is always taken from the file name, not from
        /// the stored text. Read or parse failures are ignored and the current project is kept.
        /// </summary>
        public void OpenProject(object para = null)
        {
            // A modified project must be saved or discarded first. Cancelling the prompt returns
            // before the file dialog appears.
            if (OkToClose() != true)
            {
                return;
            }
            string opt = "Open project";
            // Only .abcprj files are offered. The title is looked up with TryFindResource
            // directly, because this already runs on the UI thread.
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog { Title = Application.Current.TryFindResource(opt) as string ?? opt, Filter = "*.abcprj|*.abcprj" };
            bool? r = dlg.ShowDialog();
            if (r == true)
            {
                try
                {
                    string json = System.IO.File.ReadAllText(dlg.FileName);
                    // Deserialization runs before any state changes. A JSON error therefore leaves
                    // Root, ProjectPath and DataChanged as they were.
                    Root = JsonConvert.DeserializeObject<Root>(json);
               
                    Root.Text = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
                    // From here on, Save writes back to this same file without asking for a path.
                    ProjectPath = dlg.FileName;

                    DataChanged = false;
                    UpdateCommands();
                }
                catch (Exception)
                {

                }
            }
        }
        public bool CanOpenProject(object para = null)
        {
            return true;
        }

        /// <summary>
        /// Returns true to go on (saved or discarded) and null to abort. Cancel gives null, and so
        /// does a save that left the project modified, for example when the save dialog was
        /// cancelled.
        /// </summary>
        public bool? OkToClose()
        {
            // An unmodified project closes without a prompt.
            if (DataChanged)
            {
                // The answer is tested as true (Yes), false (No) or anything else (Cancel). The
                // labels go through LangText so they follow the active language.
                var r = MessageDialog.ShowYNC(Application.Current.MainWindow, LangText("The project has been modified, save it ?"), LangText("Save project"), LangText("Yes"), LangText("No"), LangText("Cancel"));
                if (r == true)
                {
                    // SaveProject shows its own errors and clears DataChanged only after a
                    // successful write. The flag is therefore the only way to learn the outcome
                    // here.
                    SaveProject();
                    if (DataChanged)
                    {
                        return null;
                    }
                    else
                    {
                        return true;
                    }
                }
                else if (r == false)
                {
                    // No discards the changes. The caller then goes on to replace or drop Root.
                    return true;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return true;
            }
        }

        public void CloseProject(object para = null)
        {
            // Only a definite true proceeds. A null from OkToClose keeps the project open.
            if (OkToClose() == true)
            {
                // Clearing Root disables the project commands and enables the language commands
                // once the refresh below runs.
                Root = null;
                DataChanged = false;
                UpdateCommands();
            }
        }
        public bool CanCloseProject(object para = null)
        {
            return
                Root != null;
        }

        /// <summary>
        /// Asks for a path only when the project has never been saved. After that it overwrites
        /// ProjectPath. A write error is shown and leaves the project modified.
        /// </summary>
        public void SaveProject(object para = null)
        {
            try
            {
                // The first save of a new, uploaded or loaded project goes through a file dialog.
                // Later saves go straight to ProjectPath.
                if (string.IsNullOrEmpty(ProjectPath))
                {
                    var opt = LangText("Save project");
                    Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog { Title = opt, Filter = "*.abcprj|*.abcprj" };
                    bool? r = dlg.ShowDialog();
                    // If the dialog is cancelled, nothing is written and DataChanged stays set,
                    // which OkToClose relies on.
                    if (r == true)
                    {
                        // The whole Root is written as indented JSON, the same form OpenProject
                        // reads back.
                        string json = JsonConvert.SerializeObject(Root, Newtonsoft.Json.Formatting.Indented);
                        System.IO.File.WriteAllText(dlg.FileName, json);
                        ProjectPath = dlg.FileName;
                        DataChanged = false;
                        // After a first save, the project name follows the chosen file name, as
                        // OpenProject would set it.
                        Root.Text = System.IO.Path.GetFileNameWithoutExtension(ProjectPath);
                        UpdateCommands();
                    }
                }
                else
                {
                    string json = JsonConvert.SerializeObject(Root, Newtonsoft.Json.Formatting.Indented);
                    System.IO.File.WriteAllText(ProjectPath, json);
                    DataChanged = false;
                    UpdateCommands();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the dialog, the serializer or the file write all land here.
                // DataChanged keeps its value, so the project still counts as modified.
                MessageDialog.ShowOC(Application.Current.MainWindow, ex.Message, LangText("Error"), LangText("OK"), LangText("Cancel"));
            }
        }
        /// <summary>
        /// Save is allowed for an unsaved new project, or for a saved project that has changes.
        /// </summary>
        public bool CanSaveProject(object para = null)
        {
            // Example: a project just opened from a file has a path and no changes, so Save is
            // disabled. An edit that sets DataChanged enables it. A new or uploaded project has no
            // path and stays enabled.
            return
                Root != null &&
                (string.IsNullOrEmpty(ProjectPath) || DataChanged);
        }

        public void SaveAsProject(object para = null)
        {
            // Always asks for a path, even for a saved project. It does not go through OkToClose,
            // because nothing is discarded.
            var opt = LangText("Saveas");
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog { Title = opt, Filter = "*.abcprj|*.abcprj" };
            bool? r = dlg.ShowDialog();
            if (r == true)
            {
                try
                {
                    string json = JsonConvert.SerializeObject(Root, Newtonsoft.Json.Formatting.Indented);
                    System.IO.File.WriteAllText(dlg.FileName, json);
                    // The project now belongs to the new file, so later Save calls overwrite that
                    // file instead of the old one.
                    ProjectPath = dlg.FileName;
                    Root.Text = System.IO.Path.GetFileNameWithoutExtension(ProjectPath);
                    DataChanged = false;
                    UpdateCommands();
                }
                catch (Exception ex)
                {
                    MessageDialog.ShowOC(Application.Current.MainWindow, ex.Message, LangText("Error"), LangText("OK"), LangText("Cancel"));
                }
            }
        }
        public bool CanSaveAsProject(object para = null)
        {
            return
                    Root != null;
        }

        /// <summary>
        /// Closing the main window ends the application. A cancelled or failed save keeps it
        /// running.
        /// </summary>
        public void Exit(object para = null)
        {
            if (OkToClose() == true)
            {
                Application.Current.MainWindow.Close();
            }
        }

        /// <summary>
        /// Reads the configuration back from the device, over serial or over TCP port 9527, and
        /// builds a new project from it. The current Root is used only to find the device's memory
        /// layout. The work runs on a pool thread and reports through Message and ProgressEnabled.
        /// </summary>
        public void CONFUpload(object para = null)
        {
            // The uploaded configuration replaces the open project, so unsaved changes are dealt
            // with first.
            if (OkToClose() != true)
            {
                return;
            }
            if (IsCOM == true)
            {
                // ComName is set only by COMConfig. Empty means no port has been picked yet.
                string portName = ComName;
                if (string.IsNullOrEmpty(portName))
                {
                    MessageDialog.ShowOC(Application.Current.MainWindow, LangText("Configure the COM first, try again please"), LangText("Error"), LangText("OK"), LangText("Cancel"));
                    return;
                }
                SerialPort serial = null;
                try
                {
                    // The port is opened on the UI thread, so an open failure is shown in a dialog
                    // before any background work starts.
                    serial = SerialPortHelper.InitSerialPort(portName);
                    serial.Open();
                }
                catch (Exception ex)
                {
                    MessageDialog.ShowOC(Application.Current.MainWindow, ex.Message, LangText("Error"), LangText("OK"), LangText("Cancel"));
                    serial?.Close();
                    return;
                }
                string errMsg = string.Empty;
                // Everything below runs on a pool thread. errMsg is shared by the local function
                // and the status code after it, and it stays empty on success.
                Task.Run(() =>
                {
                    ProgressEnabled = true;
                    Message = LangText("Uploading");

                    void UploadFromSerial()
                    {
                        // The new project is built separately and installed only at the end,
                        // through SetLoadedProject. A failure midway therefore leaves the open
                        // project as it was.
                        var projecct = new Root() { Text = LangText("Uploaded Project") };
                        // The address and size of each region come from the device in the
                        // currently open project, not from the data being read.
                        var dev = Root.Components[0].Device;
                        byte[] allData = null;
                        try
                        {
                            // One call reads the whole base block: the header, the padding and the
                            // communicator.
                            allData = UploadData(serial, dev.Base.Address, dev.Base.Size);
                        }
                        catch (Exception ex)
                        {
                            errMsg = ex.Message;
                            serial?.Close();
                            return;
                        }

                        // Header layout: vendor id (4 bytes), device id (4), reserved (4),
                        // programming time (4, seconds since 2000-01-01), password hash (16), then
                        // three 32-byte name fields. That totals 112 bytes. The communicator data
                        // starts at the fixed offset 512.
                        int p = 0;
                        // Starts from the predefined communicator, whose values are then
                        // overwritten from the data.
                        var com = Predefined.CreateCommunicator();
                        uint vendorId = allData.ToUInt32(p);
                        p += sizeof(uint);
                        uint devID = allData.ToUInt32(p);
                        p += sizeof(uint);
                        // Skips the reserved field.
                        p += sizeof(int);
                        // 编程时间
                        uint count = allData.ToUInt32(p);
                        DateTime dt = new DateTime(2000, 1, 1).AddSeconds(count);
                        p += sizeof(uint);
                        // 密码
                        byte[] password = allData.ToArray(p, 16);
                        p += 16;
                        // Skips the three 32-byte name fields in turn, without keeping their
                        // values.
                        p += 32;
                        p += 32;
                        p += 32;
                        // The loop stops at the first non-zero byte of the 16-byte hash field.
                        bool passwordIsSet = false;
                        foreach (var b in password)
                        {
                            if (b != 0)
                            {
                                passwordIsSet = true;
                                break;
                            }
                        }
                        // Same as the 512-byte padding that BuildBase writes.
                        p = 512;
                        // LoadComponentFromData advances p past the communicator. The position is
                        // then reset, because the fieldbus comes from a separate buffer.
                        com.LoadComponentFromData(allData, ref p);
                        p = 0;
                        byte[] pnioData = null;
                        try
                        {
                            // The fieldbus block is a separate read at its own address and size,
                            // so its parsing starts again at offset 0.
                            pnioData = UploadData(serial, dev.PNIO.Address, dev.PNIO.Size);
                        }
                        catch (Exception ex)
                        {
                            errMsg = ex.Message;
                            serial?.Close();
                            return;
                        }
                        // Component order in the new project is fieldbus first, then communicator,
                        // then subnets. Download and local save read them by these indexes.
                        var pnio = pnioData.LoadComponentFromData(ref p);
                        pnio.Parent = projecct;
                        projecct.Components.Add(pnio);
                        com.Parent = projecct;
                        projecct.Components.Add(com);

                        var net = pnio.Device;
                        try
                        {
                            // Makes one read per subnet listed by the uploaded fieldbus device,
                            // each at that subnet's own address and size.
                            for (int i = 0; i < net.Subnets.Count; i++)
                            {
                                // The subnet type depends on the communicator's third parameter.
                                // Index 0 (Master Mode) picks the master subnet template, anything
                                // else the generic data subnet.
                                var subNet = Predefined.CreateSubNetwork((com.Parameters[2].Index == 0 ? SubNetworkTypes.GenericDataSubNetwork : SubNetworkTypes.ABCCMSubNetwork));
                                // Each subnet buffer starts at offset 0, which is why p is reset
                                // before parsing.
                                byte[] subNetData = UploadData(serial, net.Subnets[i].Address, net.Subnets[i].Size);
                                p = 0;
                                subNet.LoadComponentFromData(subNetData, ref p);
                                subNet.Parent = projecct;
                                projecct.Components.Add(subNet);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Unlike the earlier reads, a subnet failure is also shown in a
                            // dialog, marshalled to the UI thread.
                            errMsg = ex.Message;
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                MessageDialog.ShowOC(Application.Current.MainWindow, ex.Message, LangText("Data transmission error"), LangText("OK"), LangText("Cancel"));
                            });
                            serial?.Close();
                            return;
                        }
                        serial?.Close();
                        // Only a complete read gets this far. The swap runs on the UI thread
                        // because Root is bound to the window.
                        Application.Current.Dispatcher.Invoke(() => SetLoadedProject(projecct));
                    }

                    // Catches failures outside the inner try blocks, for example a block that does
                    // not parse or an open project with no components.
                    try
                    {
                        UploadFromSerial();
                    }
                    catch (Exception ex)
                    {
                        errMsg = ex.Message;
                        serial?.Close();
                    }
                    // The status text stays on screen for 1.5 s and then clears, whatever the
                    // result.
                    if (!string.IsNullOrEmpty(errMsg))
                    {
                        Message = string.Format(LangText("Data transmission error") + ": " + errMsg);
                        // The clearing task is not awaited, so this task ends while the message is
                        // still on screen.
                        Task.Run(async () =>
                        {
                            await Task.Delay(1500);
                            ProgressEnabled = false;
                            Message = string.Empty;
                        });
                    }
                    else
                    {
                        Message = LangText("Upload successfully");
                        Task.Run(async () =>
                        {
                            await Task.Delay(1500);
                            ProgressEnabled = false;
                            Message = string.Empty;
                        });
                    }
                });
            }
            else
            {
                string ip = this.IP;
                if (!Regex.IsMatch(ip ?? "", "^((25[0-5]|2[0-4][0-9]|[1]\\d\\d|[1-9]\\d|\\d)\\.){3}(25[0-5]|2[0-4][0-9]|[1]\\d\\d|[1-9]\\d|\\d)$"))
                {
                    MessageDialog.ShowOC(Application.Current.MainWindow, LangText("Configure IP first, try again please"), LangText("Error"), LangText("OK"), LangText("Cancel"));
                    return;
                }

                // The linker gets its client only after a successful connect. The Close at the end
                // therefore skips it when the connection failed.
                TcpLinker linker = new TcpLinker();
                string errMsg = string.Empty;
                Task.Run(() =>
                {
                    void UploadFromNetwork()
                    {
                        TcpClient tcp = new TcpClient();
                        try
                        {
                            Message = LangText("Connecting");
                            // Uses a fixed TCP port and a 5 s receive timeout for each reply.
                            tcp.Connect(IPAddress.Parse(ip), 9527);
                            tcp.Client.ReceiveTimeout = 5000;
                            linker.Client = tcp;
                        }
                        catch
                        {
                            errMsg = string.Format(LangText("Connect {0} failed") ?? "", ip);
                            // Closed here because linker.Client was never assigned on this path.
                            tcp.Close();
                            return;
                        }

                        Message = LangText("Uploading");
                        var projecct = new Root() { Text = LangText("Uploaded Project") };
                        var dev = Root.Components[0].Device;
                        // RequestDevStatus, UploadInfo and UploadData return wrappers whose Value
                        // holds the result. A null Value is treated as a failed request.
                        var rr = linker.RequestDevStatus();
                        // The device must report status 1 before anything is read.
                        if (rr.Value != 1)
                        {
                            errMsg = LangText("Device status error, try again please");
                            // The early returns leave the connection open. The code after the
                            // local function closes it in every case.
                            return;
                        }
                        var res = linker.UploadInfo();
                        if (res.Value == null)
                        {
                            errMsg = LangText("Upload data error");
                            return;
                        }
                        // The list needs at least the base entry (index 0) and the fieldbus entry
                        // (index 1). Subnet i is at entry i + 2.
                        if (res.Value.Count < 2)
                        {
                            errMsg = LangText("Upload data error");
                            return;
                        }
                        // Each entry gives the ID and size of one block. Every block is read in
                        // full, starting at offset 0.
                        var list = res.Value;
                        var port = list[0];
                        var resp = linker.UploadData(port.ID, 0, port.Size);
                        if (resp.Value is null)
                        {
                            errMsg = LangText("Upload data error");
                            return;
                        }
                        // Uses the same header layout as the serial path. Only the communicator
                        // after offset 512 is kept.
                        var cfg = resp.Value;
                        int p = 0;
                        var com = Predefined.CreateCommunicator();
                        uint vendorId = cfg.ToUInt32(p);
                        p += sizeof(uint);
                        uint devID = cfg.ToUInt32(p);
                        p += sizeof(uint);
                        p += sizeof(int);
                        // 编程时间
                        uint count = cfg.ToUInt32(p);
                        DateTime dt = new DateTime(2000, 1, 1).AddSeconds(count);
                        p += sizeof(uint);
                        // 密码
                        byte[] password = cfg.ToArray(p, 16);
                        p += 16;
                        p += 32;
                        p += 32;
                        p += 32;
                        bool passwordIsSet = false;
                        foreach (var b in password)
                        {
                            if (b != 0)
                            {
                                passwordIsSet = true;
                                break;
                            }
                        }
                        p = 512;
                        com.LoadComponentFromData(cfg, ref p);

                        // Entry 1 holds the fieldbus block. Its parsed Device decides how many
                        // subnet entries are needed.
                        resp = linker.UploadData(list[1].ID, 0, list[1].Size);
                        if (resp.Value is null)
                        {
                            errMsg = LangText("Upload fieldbus data error");
                            return;
                        }
                        p = 0;
                        var pnio = resp.Value.LoadComponentFromData(ref p);
                        pnio.Parent = projecct;
                        projecct.Components.Add(pnio);
                        com.Parent = projecct;
                        projecct.Components.Add(com);

                        var net = pnio.Device;
                        try
                        {
                            bool error = false;
                            for (int i = 0; i < net.Subnets.Count && !error; i++)
                            {
                                // Entry i + 2 must exist. If the device lists fewer subnets than
                                // the fieldbus data declares, the upload stops with an error.
                                if (i + 2 >= list.Count)
                                {
                                    errMsg = LangText("Upload subnet data error");
                                    error = true;
                                    break;
                                }
                                // Index 0 of the communicator's third parameter gives
                                // GenericDataSubNetwork, and any other index gives
                                // ABCCMSubNetwork. The serial and local paths use the same rule.
                                var subNet = Predefined.CreateSubNetwork((com.Parameters[2].Index == 0 ? SubNetworkTypes.GenericDataSubNetwork : SubNetworkTypes.ABCCMSubNetwork));
                                // Subnet i maps to entry i + 2. Example: with 2 subnets the list
                                // needs at least 4 entries, and entries 2 and 3 are read.
                                var resp1 = linker.UploadData(list[i + 2].ID, 0, list[i + 2].Size);
                                if (resp1.Value is null)
                                {

                                    errMsg = LangText("Upload subnet data error");
                                    error = true;
                                    break;
                                }
                                byte[] subNetData = resp1.Value;
                                p = 0;
                                subNet.LoadComponentFromData(subNetData, ref p);
                                subNet.Parent = projecct;
                                projecct.Components.Add(subNet);
                            }
                            if (error)
                            {
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            errMsg = ex.Message;
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                MessageDialog.ShowOC(Application.Current.MainWindow, ex.Message, LangText("Error"), LangText("OK"), LangText("Cancel"));
                            });
                            return;
                        }
                        Application.Current.Dispatcher.Invoke(() => SetLoadedProject(projecct));
                    }

                    try
                    {
                        // ProgressEnabled is turned on inside the task on this path. The
                        // connecting text is set first by the local function.
                        ProgressEnabled = true;
                        UploadFromNetwork();
                    }
                    catch (Exception)
                    {
                        // Exceptions not handled inside the local function are reported with a
                        // generic message instead of their own text.
                        errMsg = LangText("Communication error");
                    }
                    // Closes the connection for every outcome that got past the connect step.
                    linker.Client?.Close();
                    if (!string.IsNullOrEmpty(errMsg))
                    {
                        Message = string.Format(string.Format(LangText("Data transmission error: {0}"), errMsg));
                        Task.Run(async () =>
                        {
                            await Task.Delay(1500);
                            ProgressEnabled = false;
                            Message = string.Empty;
                        });
                    }
                    else
                    {
                        Message = LangText("Upload successfully");
                        Task.Run(async () =>
                        {
                            await Task.Delay(1500);
                            ProgressEnabled = false;
                            Message = string.Empty;
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Reads size bytes starting at addr, in chunks of at most 128 bytes. Example: size 300 is
        /// read as 128, 128 and 44. The offset advances by the number of bytes actually returned.
        /// If a read returns zero bytes, the loop never ends.
        /// </summary>
        static byte[] UploadData(SerialPort port, UInt32 addr, int size)
        {
            // 128 bytes is the largest chunk requested in one read.
            int slice = 128;
            byte[] buff = new byte[size];
            UInt32 ptr = 0;
            // A size of 0 skips the loop and returns an empty array.
            while (ptr < size)
            {
                if (ptr + slice > size)
                {
                    // Shrinks only the final request, so it never asks for bytes past size.
                    slice = size - (int)ptr;
                }
                var chunk = SerialPortHelper.Read(port, addr + ptr, slice, 300);
                // Copies to the current offset. After a short chunk, the next read continues where
                // that chunk stopped.
                Array.Copy(chunk, 0, buff, ptr, chunk.Length);
                ptr += (UInt32)chunk.Length;
            }
            return buff;
        }

        /// <summary>
        /// Enabled when a project is open and the chosen link is usable: a COM name is set, or the
        /// IP matches the dotted IPv4 pattern.
        /// </summary>
        public bool CanCONFUpload(object para = null)
        {
            // Both transfers need an open project: upload for the device layout, download for the
            // data to send.
            if (Root != null)
            {
                if (IsCOM == true)
                {
                    // Reads the comName field directly, which holds the same value as ComName.
                    return (!string.IsNullOrEmpty(comName));
                }
                else
                {
                    // Same pattern as the transfer methods: four dot-separated octets from 0 to
                    // 255, anchored at both ends.
                    return Regex.IsMatch(IP ?? "", "^((25[0-5]|2[0-4][0-9]|[1]\\d\\d|[1-9]\\d|\\d)\\.){3}(25[0-5]|2[0-4][0-9]|[1]\\d\\d|[1-9]\\d|\\d)$");
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the open project to the device. Over serial the steps are: erase, base block,
        /// fieldbus, subnets, end. Over TCP they are: start (with the block count), base on port
        /// 0xFFFF, fieldbus on port 0, subnets on ports 1..n, end. The first failure stops the
        /// sequence.
        /// </summary>
        public void CONFDownload(object para = null)
        {
            // Download does not call OkToClose, because the open project is sent and not replaced.
            if (IsCOM == true)
            {
                string portName = ComName;
                if (string.IsNullOrEmpty(portName))
                {
                    MessageDialog.ShowOC(Application.Current.MainWindow, LangText("Configure the COM first, try again please"), LangText("Error"), LangText("OK"), LangText("Cancel"));
                    return;
                }
                SerialPort serial = null;
                try
                {
                    // Opened on the UI thread so a failure can be shown right away, before
                    // progress is switched on.
                    serial = SerialPortHelper.InitSerialPort(portName);
                    serial.Open();
                }
                catch (Exception ex)
                {
                    MessageDialog.ShowOC(Application.Current.MainWindow, ex.Message, LangText("Open COM port failed"), LangText("OK"), LangText("Cancel"));
                    serial?.Close();
                    return;
                }
                // Progress and message are set on the UI thread before the task starts.
                ProgressEnabled = true;
                Message = LangText("Downloading...");

                string errMsg = "";
                bool error = false;
                Task.Run(() =>
                {
                    void DownloadToSerial()
                    {
                        try
                        {
                            // The erase runs first. Any failure here stops the download before a
                            // block is written.
                            SerialPortHelper.ERom(serial, 3, 300);
                        }
                        catch (Exception ex)
                        {
                            error = true;
                            errMsg = string.Format(ex.Message ?? "");
                            serial?.Close();
                            return;
                        }

                        var comp = Root.Components[0];
                        var dev = comp.Device;
                        // Assumes index 0 is the fieldbus and index 1 is the communicator, as the
                        // new, open and upload paths produce.
                        var communicator = Root.Components[1];
                        var vendorName = "";
                        var productName = dev.Name;
                        // vendorName is empty here, so BuildBase receives an empty password and
                        // writes 16 zero bytes into the hash field.
                        var data = BuildBase(dev, vendorName, communicator);
                        try
                        {
                            // The base block goes to the device's base address, where upload reads
                            // it back.
                            SerialPortHelper.DownloadProgram(serial, data, dev.Base.Address, 300);
                        }
                        catch (Exception ex)
                        {
                            error = true;
                            errMsg = string.Format(ex.Message ?? "");
                            serial?.Close();
                            return;
                        }

                        // The fieldbus component is serialized into memory and then written at the
                        // fieldbus address.
                        MemoryStream stream = new MemoryStream();
                        comp.SaveToStream(stream);
                        try
                        {
                            SerialPortHelper.DownloadProgram(serial, stream.ToArray(), dev.PNIO.Address, 300);
                        }
                        catch (Exception ex)
                        {
                            error = true;
                            errMsg = string.Format(ex.Message ?? "");
                            serial?.Close();
                            return;
                        }

                        try
                        {
                            // The i-th subnet of the device goes to the i-th subnet-type component
                            // in Root, in list order. Components of other types are skipped.
                            for (int i = 0; i < dev.Subnets.Count; i++)
                            {
                                // index counts the subnet-type components in list order. Example:
                                // for components [fieldbus, communicator, subnet A, subnet B] and
                                // i = 1, A gets index 0 and B gets index 1, so B is written to the
                                // address of device subnet 1.
                                int index = -1;
                                foreach (var cm in root.Components)
                                {
                                    if (cm.Type == ComponentTypes.GenericDataSubNetwork || cm.Type == ComponentTypes.ABCCMSubNetwork)
                                    {
                                        index++;
                                        if (index == i)
                                        {
                                            stream = new MemoryStream();
                                            cm.SaveToStream(stream);
                                            SerialPortHelper.DownloadProgram(serial, stream.ToArray(), dev.Subnets[i].Address, 300);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            error = true;
                            errMsg = ex.Message;
                            serial?.Close();
                            return;
                        }

                        try
                        {
                            // End is sent only after every block has been written; a failure
                            // earlier skips it.
                            SerialPortHelper.End(serial, 300);
                        }
                        catch (Exception ex)
                        {
                            error = true;
                            errMsg = ex.Message;
                            serial?.Close();
                            return;
                        }
                        serial?.Close();
                    }

                    // The local function sets error and errMsg on its first failure, and they are
                    // read right after it returns.
                    DownloadToSerial();
                    if (error)
                    {
                        // The message is set inside the delayed task, so it is shown, held 1.5 s
                        // and cleared in one place.
                        Task.Run(async () =>
                        {
                            Message = string.Format(LangText("Data transmission error: {0}"), errMsg);
                            await Task.Delay(1500);
                            ProgressEnabled = false;
                            Message = string.Empty;
                        });
                    }
                    else
                    {
                        Task.Run(async () =>
                        {
                            Message = LangText("Download successfully");
                            await Task.Delay(1500);
                            ProgressEnabled = false;
                            Message = string.Empty;
                        });
                    }
                });
            }
            else
            {
                string ip = this.IP;
                if (!Regex.IsMatch(ip ?? "", "^((25[0-5]|2[0-4][0-9]|[1]\\d\\d|[1-9]\\d|\\d)\\.){3}(25[0-5]|2[0-4][0-9]|[1]\\d\\d|[1-9]\\d|\\d)$"))
                {
                    MessageDialog.ShowOC(Application.Current.MainWindow, LangText("Configure IP first, try again please"), LangText("Error"), LangText("OK"), LangText("Cancel"));
                    return;
                }
                // Unlike upload, the connection and the status check happen on the UI thread, so
                // failures can be shown as dialogs.
                TcpClient tcp = new TcpClient();
                try
                {
                    // Uses the same fixed port as upload. IP holds the value just checked as ip.
                    tcp.Connect(IPAddress.Parse(IP), 9527);
                }
                catch (Exception)
                {
                    // A failed connect shows the same configure-IP message as an invalid address.
                    MessageDialog.ShowOC(Application.Current.MainWindow, LangText("Configure IP first, try again please"), LangText("Error"), LangText("OK"), LangText("Cancel"));
                    tcp.Close();
                    return;
                }

                tcp.Client.ReceiveTimeout = 5000;
                TcpLinker linker = new TcpLinker() { Client = tcp };
                // The status check runs on the calling thread before the background task starts.
                // It can block for up to the 5 s receive timeout; no reply counts as a status error.
                int status = 0;
                try
                {
                    // Status 1 is the only accepted value. An exception leaves status at 0, which
                    // is rejected below.
                    status = linker.RequestDevStatus().Value;
                }
                catch (Exception)
                {
                }
                if (status != 1)
                {
                    MessageDialog.ShowOC(Application.Current.MainWindow, LangText("Device status error, try again please"), LangText("Error"), LangText("OK"), LangText("Cancel"));
                    tcp.Close();
                    return;
                }
                ProgressEnabled = true;
                Message = LangText("Downloading...");

                string errMsg = "";
                bool error = false;
                Task.Run(() =>
                {
                    // port holds the target for each block: 0xFFFF for the base, then 0 for the
                    // fieldbus, then 1, 2 and so on for the subnets.
                    var port = 0xFFFF;

                    void DownloadToNetwork()
                    {
                        var comp = Root.Components[0];
                        var dev = comp.Device;
                        var communicator = Root.Components[1];
                        var vendorName = "";
                        var productName = dev.Name;
                        var data = BuildBase(dev, vendorName, communicator);
                        // The block count is the subnets plus the base and the fieldbus. Example:
                        // 3 subnets gives 5.
                        linker.DownloadConfigStart((byte)(dev.Subnets.Count + 2));
                        // DownloadPortConfig reports success through a bool Value. False stops the
                        // sequence with a message naming the port.
                        var rr1 = linker.DownloadPortConfig((ushort)port, data);
                        if (!rr1.Value)
                        {
                            error = true;
                            errMsg = LangText("Download Base failed, port 0xFFFF");
                            return;
                        }
                        port = 0;
                        MemoryStream stream = new MemoryStream();
                        comp.SaveToStream(stream);
                        try
                        {
                            var rr2 = linker.DownloadPortConfig((ushort)port, stream.ToArray());
                            if (!rr2.Value)
                            {
                                error = true;
                                errMsg = string.Format(LangText("Download PNIO failed, port {0}"), port);
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            error = true;
                            errMsg = string.Format(ex.Message ?? "");
                            return;
                        }

                        try
                        {
                            // break leaves only the inner foreach. The !error test in the loop
                            // condition then stops the outer loop.
                            for (int i = 0; i < dev.Subnets.Count && !error; i++)
                            {
                                int index = -1;
                                foreach (var cm in root.Components)
                                {
                                    if (cm.Type == ComponentTypes.GenericDataSubNetwork || cm.Type == ComponentTypes.ABCCMSubNetwork)
                                    {
                                        index++;
                                        if (index == i)
                                        {
                                            stream = new MemoryStream();
                                            cm.SaveToStream(stream);
                                            // port goes up only when a block is actually sent.
                                            // Example: with 2 subnets the blocks go to ports 1 and
                                            // 2.
                                            port++;
                                            var rr3 = linker.DownloadPortConfig((ushort)port, stream.ToArray());
                                            if (!rr3.Value)
                                            {
                                                errMsg = string.Format(LangText("Download subnect failed, port {0}"), port);
                                                error = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            if (error)
                            {
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            error = true;
                            errMsg = ex.Message;
                            return;
                        }

                        try
                        {
                            // Sent only after every block has succeeded.
                            linker.DownloadConfigEnd();
                        }
                        catch (Exception ex)
                        {
                            error = true;
                            errMsg = ex.Message;
                            return;
                        }
                    }

                    try
                    {
                        DownloadToNetwork();
                    }
                    catch (Exception)
                    {
                        errMsg = LangText("Communication error");
                        error = true;
                    }
                    // The connection is closed for every outcome, including an exception from the
                    // local function.
                    tcp.Close();
                    if (error)
                    {
                        Task.Run(async () =>
                        {
                            Message = string.Format(LangText("Data transmission error {0}"), errMsg);
                            await Task.Delay(1500);
                            ProgressEnabled = false;
                            Message = string.Empty;
                        });
                    }
                    else
                    {
                        Task.Run(async () =>
                        {
                            Message = LangText("Download successfully");
                            await Task.Delay(1500);
                            ProgressEnabled = false;
                            Message = string.Empty;
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Builds the base block: the 112-byte header, zero-padded to 512 bytes, then the
        /// communicator data. A non-empty password is stored as its 16-byte MD5 hash and an empty
        /// one as 16 zeros. The name fields use "default", except for the device name.
        /// </summary>
        byte[] BuildBase(Device dev, string password, Component communicator)
        {
            // These locals set the vendor and product name fields to "default", whatever the
            // caller passes.
            var vendorName = "default";
            var productName = "default";
            var devName = dev.Name;
            MemoryStream buff = new MemoryStream();
            // Field order must match the readers: first field, device ID, reserved zero, time,
            // hash, then the vendor, device and product names.
            buff.Write(Version.ToArray(), 0, ExtendMethods.Sizeof(Version));
            buff.Write(dev.ID.ToArray(), 0, ExtendMethods.Sizeof(dev.ID));
            // The reserved field is written as the int 0.
            buff.Write(0.ToArray(), 0, ExtendMethods.Sizeof(0));
            // The programming time is in whole seconds since 2000-01-01 local time, truncated to a
            // UInt32.
            UInt32 dt = (UInt32)(DateTime.Now - new DateTime(2000, 1, 1, 0, 0, 0)).TotalSeconds;
            // Example: one day after 2000-01-01 00:00 gives 86400.
            buff.Write(dt.ToArray(), 0, ExtendMethods.Sizeof(dt));
            byte[] hash = null;
            if (!string.IsNullOrEmpty(password))
            {
                // MD5 gives a 16-byte hash of the password's UTF-8 bytes.
                hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(password)).ToArray(0, 16);
            }
            else
            {
                hash = new byte[16];
            }

            buff.Write(hash, 0, hash.Length);
            var vn = vendorName.ToArray(32);
            buff.Write(vn, 0, vn.Length);
            // A null device name is written as an empty name field.
            var dn = (devName ?? "").ToArray(32);
            buff.Write(dn, 0, dn.Length);
            var pn = productName.ToArray(32);
            buff.Write(pn, 0, pn.Length);

            // Pads to a fixed offset so readers can always jump to 512 for the communicator.
            while (buff.Length < 512)
            {
                // Example: a 112-byte header gets 400 zero bytes, so the communicator starts at
                // 512.
                buff.WriteByte(0);
            }

            // The communicator is appended to the same stream, so the block's total length depends
            // on its data.
            communicator.SaveToStream(buff);
            return buff.ToArray();
        }

        public bool CanCONFDownload(object para = null)
        {
            if (Root != null)
            {
                if (IsCOM == true)
                {
                    // Same check as CanCONFUpload, so both transfer commands are enabled and
                    // disabled together.
                    return (!string.IsNullOrEmpty(comName));
                }
                else
                {
                    return Regex.IsMatch(IP ?? "", "^((25[0-5]|2[0-4][0-9]|[1]\\d\\d|[1-9]\\d|\\d)\\.){3}(25[0-5]|2[0-4][0-9]|[1]\\d\\d|[1-9]\\d|\\d)$");
                }
            }
            return false;
        }

        /// <summary>
        /// Updates the link settings only when the dialog returns OK. The commands are refreshed
        /// either way, because download and upload depend on these settings.
        /// </summary>
        public void COMConfig(object para = null)
        {
            // The dialog opens in the current mode with the current IP. Its port list is built
            // fresh, and the current ComName is not passed in.
            var dlg = new SelectCOMDialog() { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner, IsCOM = IsCOM, IP = IP };
            bool? r = dlg.ShowDialog();
            // Cancel, or closing the window, leaves IsCOM, ComName and IP unchanged.
            if (r == true)
            {
                if (dlg.IsCOM == true)
                {
                    IsCOM = true;
                    // COMName is the entry chosen from the dialog's port list.
                    ComName = dlg.COMName;
                }
                else
                {
                    IsCOM = false;
                    // The dialog trims the text but does not check it. The transfer commands stay
                    // disabled until it matches the IPv4 pattern.
                    IP = dlg.IP;
                }
            }
            UpdateCommands();
        }
        public bool CanCOMConfig(object para = null)
        {
            return true;
        }

        /// <summary>
        /// Assigned once in the constructor; the window binds to these properties.
        /// </summary>
        public DelegateCommand<object> OpenCommand { get; set; }
        public DelegateCommand<object> NewCommand { get; set; }
        public DelegateCommand<object> CloseCommand { get; set; }
        public DelegateCommand<object> SaveCommand { get; set; }
        public DelegateCommand<object> SaveAsCommand { get; set; }
        public DelegateCommand<object> ExitCommand { get; set; }
        public DelegateCommand<object> COMConfigCommand { get; set; }
        public DelegateCommand<object> CONFDownloadCommand { get; set; }
        public DelegateCommand<object> CONFUploadCommand { get; set; }
        public DelegateCommand<object> SaveDataToLocalCommand { get; set; }
        public DelegateCommand<object> LoadDataFromLocalCommand { get; set; }
        public DelegateCommand<object> EnglishCommand { get; set; }
        public DelegateCommand<object> ChineseCommand { get; set; }

        public DelegateCommand<object> HelpFileCommand { get; set; }

        /// <summary>
        /// Local file layout: the base block, then the fieldbus, then components from index 2 on.
        /// The communicator is skipped in the loop because the base block already contains it. Uses
        /// an empty password.
        /// </summary>
        public void SaveDataToLocal(object para = null)
        {
            // Writes the project as it is, with no save prompt, since the open project is not
            // replaced.
            var opt = LangText("Local data");
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog { Title = opt, Filter = "*.abcdata|*.abcdata" };
            bool? r = dlg.ShowDialog();
            if (r == true)
            {
                MemoryStream mem = new MemoryStream();
                var dev = Root.Components[0].Device;
                // The communicator comes from index 1 and sits after offset 512 inside the base
                // block.
                var subData = BuildBase(dev, "", Root.Components[1]);
                mem.Write(subData, 0, subData.Length);
                Root.Components[0].SaveToStream(mem);
                // Starts at 2 so the communicator is not written twice. The remaining components
                // follow in list order.
                for (int i = 2; i < Root.Components.Count; i++)
                {
                    Root.Components[i].SaveToStream(mem);
                }

                // The whole file is built in memory first. A write error is shown, and the project
                // itself is not changed.
                byte[] data = mem.ToArray();
                try
                {
                    System.IO.File.WriteAllBytes(dlg.FileName, data);
                }
                catch (Exception ex)
                {
                    MessageDialog.ShowOC(Application.Current.MainWindow, ex.Message, LangText("Error"), LangText("OK"), LangText("Cancel"));
                }
            }
        }

        /// <summary>
        /// Opens the help PDF with the program registered for .pdf. If no open command is
        /// registered, or the registry lookup fails, the bundled viewer is used. Both launch
        /// asynchronously, so start errors are not reported here.
        /// </summary>
        private void HelpFile(object para = null)
        {
            // A relative path, so it is resolved against the current working directory.
            string filePath = "help\\helper.pdf";
            if (!File.Exists(filePath))
            {
                // If the help file is missing, an error box is shown and the method returns.
                MessageBox.Show(Application.Current.MainWindow, "未发现帮助文档", "错误", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.None);
                return;
            }
            string openCommand = string.Empty;
            var reg = Microsoft.Win32.Registry.ClassesRoot;
            try
            {
                // OpenSubKey returns null for a missing key, and GetValue(null) reads the key's
                // default value. A missing key or value throws when dereferenced, and the catch
                // falls back to the bundled viewer.
                string progId = reg.OpenSubKey(".pdf").GetValue(null).ToString();
                if (!string.IsNullOrEmpty(progId))
                {
                    // The open command is looked up only to decide whether an association exists.
                    // The file itself is launched by path below.
                    string command = reg.OpenSubKey(progId + "\\shell\\Open\\Command").GetValue(null).ToString();
                    if (!string.IsNullOrEmpty(command))
                    {
                        openCommand = command;
                    }
                }
            }
            catch
            {
                openCommand = string.Empty;
            }

            if (!string.IsNullOrEmpty(openCommand))
            {
                new Action(() =>
                {
                    // Starting the PDF by its path lets the shell pick the registered program.
                    System.Diagnostics.Process.Start(filePath);
                }).BeginInvoke(null, null);
            }
            else
            {
                // The fallback viewer is started from a relative path, with the help file as its
                // argument.
                new Action(() => { System.Diagnostics.Process.Start("PDF\\MoonPdf.exe", filePath); }).BeginInvoke(null, null);
            }
        }
        public bool CanSaveDataToLocal(object para = null)
        {
            return Root != null;
        }

        /// <summary>
        /// Reads a file written by SaveDataToLocal back into a new project, after OkToClose allows
        /// it. A short or malformed file is shown as an error and the open project is kept. The
        /// number of subnets read comes from the fieldbus data in the file.
        /// </summary>
        public void LoadDataFromLocal(object para = null)
        {
            // Loading replaces the project, so unsaved changes are dealt with first.
            if (OkToClose() != true)
            {
                return;
            }
            var opt = LangText("Local data");
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog { Title = opt, Filter = "*.abcdata|*.abcdata" };
            bool? r = dlg.ShowDialog();
            if (r == true)
            {
                try
                {
                    // Reads the whole file at once; every field is then taken from the byte array
                    // by position.
                    byte[] allData = System.IO.File.ReadAllBytes(dlg.FileName);
                    int pos = 0;
                    // Needs an open project, which CanLoadDataFromLocal ensures before the command
                    // can run.
                    var dev = Root.Components[0].Device;
                    var projecct = new Root() { Text = LangText("Uploaded Project") };
                    uint vendorId = allData.ToUInt32(pos);
                    pos += sizeof(uint);
                    uint devID = allData.ToUInt32(pos);
                    pos += sizeof(uint);
                    uint noUse = allData.ToUInt32(pos);
                    pos += sizeof(uint);
                    // 编程时间
                    uint count = allData.ToUInt32(pos);
                    DateTime dt = new DateTime(2000, 1, 1).AddSeconds(count);
                    pos += sizeof(uint);
                    // 密码
                    byte[] password = allData.ToArray(pos, 16);
                    pos += 16;
                    allData.ToVendorName(ref pos);
                    allData.ToDevName(ref pos);
                    allData.ToUserName(ref pos);
                    // Skips any padding after the header and goes straight to the communicator at 512.
                    pos = 512;

                    var com = Predefined.CreateCommunicator();
                    // After the communicator, pos points at the fieldbus block, because
                    // SaveDataToLocal writes it right after the base block.
                    com.LoadComponentFromData(allData, ref pos);
                    // The fieldbus starts from a template here, unlike upload, which parses it
                    // directly.
                    var pnio = Predefined.CreateFieldBus();
                    pnio.LoadComponentFromData(allData, ref pos);
                    pnio.Parent = projecct;
                    projecct.Components.Add(pnio);
                    com.Parent = projecct;
                    projecct.Components.Add(com);
                    // Subnets are read back to back from pos, one for each subnet listed in the
                    // loaded fieldbus device.
                    for (int i = 0; i < pnio.Device.Subnets.Count; i++)
                    {
                        var subNet = Predefined.CreateSubNetwork((com.Parameters[2].Index == 0 ? SubNetworkTypes.GenericDataSubNetwork : SubNetworkTypes.ABCCMSubNetwork));
                        subNet.LoadComponentFromData(allData, ref pos);
                        subNet.Parent = projecct;
                        projecct.Components.Add(subNet);
                    }

                    // The command already runs on the UI thread, so no dispatcher call is needed
                    // here.
                    SetLoadedProject(projecct);
                }
                catch (Exception ex)
                {
                    MessageDialog.ShowOC(Application.Current.MainWindow, ex.Message, LangText("Error"), LangText("OK"), LangText("Cancel"));
                }
            }
        }
        public bool CanLoadDataFromLocal(object para = null)
        {
            return Root != null;
        }

        /// <summary>
        /// Puts a loaded or uploaded project in place of the open one, unsaved and unmodified as
        /// NewProject leaves a new one. Runs on the UI thread.
        /// </summary>
        void SetLoadedProject(Root project)
        {
            Root = project;
            ProjectPath = string.Empty;
            DataChanged = false;
            // This refresh is still needed when DataChanged was already false.
            UpdateCommands();
        }

        /// <summary>
        /// The port name picked in COMConfig. It stays empty until then, which keeps serial
        /// transfers disabled.
        /// </summary>
        string comName;
        public string ComName
        {
            get => comName;
            set
            {
                // Changing it does not refresh the commands; COMConfig calls UpdateCommands
                // afterwards.
                if (comName != value)
                {
                    comName = value;
                    RaisePropertyChanged(nameof(ComName));
                }
            }
        }
        /// <summary>
        /// Copies each Modbus TCP node's first parameter byte into the first frame parameter of
        /// every exchange in its read and write groups. Every exchange must have at least one frame
        /// with at least one parameter.
        /// </summary>
        public void UpdateSlaveAddress()
        {
            // With no open project there is nothing to update.
            if (Root != null)
            {
                for (int i = 0; i < Root.Components.Count; i++)
                {
                    var c = Root.Components[i];
                    // Only ABCCMSubNetwork components are visited; generic data subnets are
                    // skipped.
                    if (c.Type == ComponentTypes.ABCCMSubNetwork)
                    {
                        for (int j = 0; j < c.Nodes.Count; j++)
                        {
                            var node = c.Nodes[j];
                            if (node.Type == NodeTypes.ModbusTcp)
                            {
                                for (int k = 0; k < node.Groups.Count; k++)
                                {
                                    var group = node.Groups[k];
                                    // Eight read and write function group types qualify. Groups of
                                    // any other type are left unchanged.
                                    if (group.Type == GroupTypes.ReadCoils ||
                                        group.Type == GroupTypes.ReadDiscreteInputs ||
                                        group.Type == GroupTypes.ReadHoldingRegisters ||
                                        group.Type == GroupTypes.ReadInputRegisters ||
                                        group.Type == GroupTypes.WriteMultipleCoils ||
                                        group.Type == GroupTypes.WriteMultipleRegisters ||
                                        group.Type == GroupTypes.WriteSingleCoil ||
                                        group.Type == GroupTypes.WriteSingleRegister)
                                    {
                                        for (int l = 0; l < group.Exchanges.Count; l++)
                                        {
                                            // Example: a node whose first parameter byte is 5
                                            // writes 5 into the first parameter of the first frame
                                            // of every exchange in these groups.
                                            group.Exchanges[l].Frames[0].Parameters[0].Byte = node.Parameters[0].Byte;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
