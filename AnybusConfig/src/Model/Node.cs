/*
 * Models a node owned by a Component, holding groups, exchanges and parameters, plus the context
 * commands that add, insert and remove them. What a node holds depends on Type: a Fieldbus node
 * takes groups, a Broadcast node takes exchanges picked from predefined templates, and a
 * GenericData node takes consume and produce exchanges. UpdateCommands re-evaluates every command
 * and shows only those that fit the type. It runs when Parent is set, when Type changes and after
 * each addition. Each addition gets a new object from PredefineObjects.Predefined, points it back
 * at this node, stores it and signals DataChangeService.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Newtonsoft.Json;
using DelegateCommand;
using AnybusConfig.Services;
using ZALREVO.Dialogs;
using AnybusConfig.Dialogs;
using AnybusConfig.Controls;

namespace AnybusConfig.Model
{
    /// <summary>
    /// Group.Parent points back to this node; with IsReference, Json.NET writes that back pointer
    /// as a reference instead of serializing the node again.
    /// </summary>
    [JsonObject(IsReference = true)]
    public class Node : Notifier
    {
        private string text;
        private string description;
        /// <summary>
        /// The owning Component, whose Nodes list holds this node; Remove and UpdateCommands on
        /// removal go through it.
        /// </summary>
        private Component parent;
        private NodeTypes type;
        [JsonIgnore]
        private IList<DelegateCommand<object>> commands = new ObservableCollection<DelegateCommand<object>>();

        private IList<Group> groups = new ObservableCollection<Group>();
        private IList<Exchange> exchanges = new ObservableCollection<Exchange>();
        private IList<Parameter> parameters = new ObservableCollection<Parameter>();

        public IList<Group> Groups
        {
            get { return groups; }
            set
            {
                if (groups != value)
                {
                    groups = value;
                    RaisePropertyChanged("Groups");
                }
            }
        }

        public IList<Exchange> Exchanges
        {
            get { return exchanges; }
            set
            {
                if (exchanges != value)
                {
                    exchanges = value;
                    RaisePropertyChanged("Exchanges");
                }
            }
        }

        public string Text
        {
            get { return text; }
            set
            {
                if (text != value)
                {
                    text = value;
                    RaisePropertyChanged("Text");
                }
            }
        }

        public string Description
        {
            get { return description; }
            set
            {
                if (description != value)
                {
                    description = value;
                    RaisePropertyChanged("Description");
                }
            }
        }



        public IList<Parameter> Parameters
        {
            get { return parameters; }
            set
            {
                if (parameters != value)
                {
                    parameters = value;
                    RaisePropertyChanged("Parameters");
                }
            }
        }

        [JsonIgnore]
        public IList<DelegateCommand<object>> Commands
        {
            get { return commands; }
            set
            {
                commands = value;
            }
        }


        /// <summary>
        /// Setting Parent always re-runs UpdateCommands, so visibility is right as soon as the node
        /// is attached, even if Type was never changed from its default and so never triggered a
        /// refresh.
        /// </summary>
        public Component Parent
        {
            get { return parent; }
            set
            {
                parent = value;
                UpdateCommands();
            }
        }
        public Node()
        {
            // Positions are fixed: UpdateCommands addresses indexes 0 to 3, and Group's
            // CanInsertGroup and CanInsertExchange read indexes 0 and 1, so reordering or
            // inserting here must update both places.
            Commands.Add(new DelegateCommand<object>(AddGroup, CanAddGroup) { Text = "Add group" });
            Commands.Add(new DelegateCommand<object>(AddExchange, CanAddExchange) { Text = "Add exchange" });
            Commands.Add(new DelegateCommand<object>(AddConsume, CanAddConsume) { Text = "Add consume" });
            Commands.Add(new DelegateCommand<object>(AddProduce, CanAddProduce) { Text = "Add produce" });
            // Remove and Rename, at indexes 4 and 5, are never hidden or shown by UpdateCommands.
            Commands.Add(new DelegateCommand<object>(Remove) { Text = "Remove" });
            Commands.Add(new DelegateCommand<object>(Rename, (obj) => false) { Text = "Rename" });
        }


        /// <summary>
        ///  添加组
        /// </summary>
        /// <param name="para"></param>
        public void AddGroup(object para = null)
        {
            // A Fieldbus node lets the user pick a predefined group, a Broadcast node a predefined
            // exchange; a GenericData node adds nothing here.
            if (Type == NodeTypes.Fieldbus)
            {
                List<Group> groups = new List<Group>();
                // Any with a predicate that always returns false visits every element, so this
                // copies the whole predefined group list.
                PredefineObjects.Predefined.Groups.Any((item) => { groups.Add(item); return false; });
                // Index 0 is the plain template that AddExchange uses, so the picker offers only
                // the rest. At least one predefined group must exist, or RemoveAt throws.
                groups.RemoveAt(0);

                SelectNodeDialog selectNodeWnd = new SelectNodeDialog();
                selectNodeWnd.List = groups;
                selectNodeWnd.Owner = Application.Current.MainWindow;
                selectNodeWnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (selectNodeWnd.ShowDialog() == true)
                {
                    if (selectNodeWnd.SelectedItem is Group g)
                    {
                        // The selected item is only a template; CreateGroup builds the group that
                        // is added. Parent must be set so the new group's own commands can reach
                        // this node.
                        Group group = PredefineObjects.Predefined.CreateGroup(g);
                        group.Parent = this;
                        Groups.Add(group);

                        OnDataChanged();
                        // Refreshes the enabled state and visibility of the node commands after
                        // the list changed.
                        UpdateCommands();
                    }
                }
            }
            else if (Type == NodeTypes.Broadcast)
            {
                List<Exchange> exchanges = new List<Exchange>();
                // Starts at 2, skipping the first two predefined exchanges; with five templates,
                // the picker lists those at 2, 3 and 4. Template 0 is the plain one AddExchange
                // uses.
                for (int i = 2; i < PredefineObjects.Predefined.Exchanges.Count; ++i)
                {
                    exchanges.Add(PredefineObjects.Predefined.Exchanges[i]);
                }

                SelectNodeDialog selectNodeWnd = new SelectNodeDialog();
                selectNodeWnd.List = exchanges;
                selectNodeWnd.Owner = Application.Current.MainWindow;
                selectNodeWnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (selectNodeWnd.ShowDialog() == true)
                {
                    // Nothing is added when the dialog is cancelled or the selection is not an
                    // Exchange.
                    if (selectNodeWnd.SelectedItem is Exchange g)
                    {
                        Exchange exchange = PredefineObjects.Predefined.CreateExchange(g);
                        exchange.ParentNode = this;
                        Exchanges.Add(exchange);

                        OnDataChanged();
                        UpdateCommands();
                    }
                }
            }
        }

        public bool CanAddGroup(object para = null)
        {
            // Always false; through index 0, this also decides the result of Group.CanInsertGroup.
            return false;
        }

        /// <summary>
        /// 添加交换数据
        /// </summary>
        /// <param name="para"></param>
        public void AddExchange(object para = null)
        {
            // For a Fieldbus node, "exchange" means a new group built from predefined group 0, not
            // an Exchange object; GenericData nodes get nothing here.
            if (type == NodeTypes.Fieldbus)
            {
                Group group = PredefineObjects.Predefined.CreateGroup(PredefineObjects.Predefined.Groups[0]);
                group.Parent = this;
                Groups.Add(group);

                OnDataChanged();
                UpdateCommands();
            }
            else if (type == NodeTypes.Broadcast)
            {
                // A Broadcast node gets a plain exchange from template 0, titled "Exchange" and
                // marked not predefined.
                Exchange exchange = PredefineObjects.Predefined.CreateExchange(PredefineObjects.Predefined.Exchanges[0]);
                exchange.ParentNode = this;
                exchange.Text = "Exchange";
                exchange.IsPredefined = false;
                exchange.ParentNode = this;
                Exchanges.Add(exchange);
                OnDataChanged();
                UpdateCommands();
            }
        }

        public bool CanAddExchange(object para = null)
        {
            return true;
        }


        /// <summary>
        ///  删除当前某个节点
        /// </summary>
        public void Remove(object para = null)
        {
            // Removal changes the owner's list, so the owner's commands are refreshed, not this
            // node's.
            if (Parent != null)
            {
                Parent.Nodes.Remove(this);
                OnDataChanged();
                Parent.UpdateCommands();
            }
        }

        public bool CanAddConsume(object para = null)
        {
            return true;
        }

        public void AddConsume(object para = null)
        {
            // Consume and produce exchanges are created by their ExchangeTypes value, not from a
            // picked template, and are added whatever the Type. UpdateCommands shows these
            // commands only for GenericData nodes.
            Exchange exchange = PredefineObjects.Predefined.CreateExchange(ExchangeTypes.Consume);
            exchange.ParentNode = this;
            exchange.IsPredefined = false;
            Exchanges.Add(exchange);
            OnDataChanged();
            UpdateCommands();
        }

        public bool CanAddProduce(object para = null)
        {
            return true;
        }

        public void AddProduce(object para = null)
        {
            Exchange exchange = PredefineObjects.Predefined.CreateExchange(ExchangeTypes.Produce);
            exchange.ParentNode = this;
            exchange.IsPredefined = false;
            Exchanges.Add(exchange);
            OnDataChanged();
            UpdateCommands();
        }


        public NodeTypes Type
        {
            get { return type; }
            set
            {
                // Type changes re-run UpdateCommands, since visibility depends on the type;
                // assigning the same value does nothing.
                if (type != value)
                {
                    type = value;
                    RaisePropertyChanged("Type");
                    UpdateCommands();
                }
            }
        }

        public void UpdateCommands()
        {
            // The predicate always returns false, so Any walks every command and each one raises
            // CanExecuteChanged.
            Commands.Any((cmd) =>
            {
                cmd.RaiseCanExecuteChanged();
                return false;
            });

            // Fieldbus shows Add group and Add exchange, GenericData shows Add consume and Add
            // produce, and any other type, Broadcast included, shows only Add group.
            if (Type == NodeTypes.Fieldbus)
            {
                Commands[0].Visibility = Visibility.Visible;
                Commands[1].Visibility = Visibility.Visible;
                Commands[2].Visibility = Visibility.Collapsed;
                Commands[3].Visibility = Visibility.Collapsed;
            }
            else if (Type == NodeTypes.GenericData)
            {
                Commands[0].Visibility = Visibility.Collapsed;
                Commands[1].Visibility = Visibility.Collapsed;
                Commands[2].Visibility = Visibility.Visible;
                Commands[3].Visibility = Visibility.Visible;
            }
            else
            {
                Commands[0].Visibility = Visibility.Visible;
                Commands[1].Visibility = Visibility.Collapsed;
                Commands[2].Visibility = Visibility.Collapsed;
                Commands[3].Visibility = Visibility.Collapsed;
            }
        }




        private RenameTextControl textEditor;
        [JsonIgnore]
        public RenameTextControl TextEditor
        {
            // Created on first access and bound to Text with this node as the source.
            get
            {
                if (textEditor == null)
                {
                    InitEditor();
                }
                return textEditor;
            }
        }

        private void InitEditor()
        {
            textEditor = new RenameTextControl();
            textEditor.SetBinding(RenameTextControl.TextProperty, new Binding("Text") { Source = this });
        }




        public void Rename(object para = null)
        {
            RenameDialog dialog = new RenameDialog();
            dialog.Owner = Application.Current.MainWindow;
            dialog.Rename = Text;
            if (dialog.ShowDialog() == true)
            {
                // Only OK applies the name, trimmed; cancelling keeps the old Text.
                Text = dialog.Rename.Trim();
            }
        }



        public void InsertGroup(int index)
        {
            // Offers the same choices as AddGroup but inserts at index. Group passes its own
            // position, so the new item lands in front of that group. ObservableCollection.Insert
            // accepts 0 to Count and throws ArgumentOutOfRangeException outside that range.
            if (Type == NodeTypes.Fieldbus)
            {
                List<Group> groups = new List<Group>();
                PredefineObjects.Predefined.Groups.Any((item) => { groups.Add(item); return false; });
                groups.RemoveAt(0);

                SelectNodeDialog selectNodeWnd = new SelectNodeDialog();
                selectNodeWnd.List = groups;
                selectNodeWnd.Owner = Application.Current.MainWindow;
                selectNodeWnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (selectNodeWnd.ShowDialog() == true)
                {
                    if (selectNodeWnd.SelectedItem is Group g)
                    {
                        Group group = PredefineObjects.Predefined.CreateGroup(g);
                        group.Parent = this;
                        Groups.Insert(index, group);

                        OnDataChanged();
                        UpdateCommands();
                    }
                }
            }
            else if (Type == NodeTypes.Broadcast)
            {
                // Same template range as AddGroup, from predefined exchange 2 onward.
                List<Exchange> exchanges = new List<Exchange>();
                for (int i = 2; i < PredefineObjects.Predefined.Exchanges.Count; ++i)
                {
                    exchanges.Add(PredefineObjects.Predefined.Exchanges[i]);
                }

                SelectNodeDialog selectNodeWnd = new SelectNodeDialog();
                selectNodeWnd.List = exchanges;
                selectNodeWnd.Owner = Application.Current.MainWindow;
                selectNodeWnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (selectNodeWnd.ShowDialog() == true)
                {
                    if (selectNodeWnd.SelectedItem is Exchange g)
                    {
                        Exchange exchange = PredefineObjects.Predefined.CreateExchange(g);
                        exchange.ParentNode = this;
                        // For a Broadcast node, the index is applied to Exchanges.
                        Exchanges.Insert(index, exchange);

                        OnDataChanged();
                        UpdateCommands();
                    }
                }
            }
        }

        /// <summary>
        /// 添加交换数据
        /// </summary>
        /// <param name="index"></param>
        public void InsertExchange(int index)
        {
            // Behaves like AddExchange with insertion at index: a group from template 0 for
            // Fieldbus, or a plain exchange for Broadcast.
            if (type == NodeTypes.Fieldbus)
            {
                Group group = PredefineObjects.Predefined.CreateGroup(PredefineObjects.Predefined.Groups[0]);
                group.Parent = this;
                Groups.Insert(index, group);

                OnDataChanged();
                UpdateCommands();
            }
            else if (type == NodeTypes.Broadcast)
            {
                Exchange exchange = PredefineObjects.Predefined.CreateExchange(PredefineObjects.Predefined.Exchanges[0]);
                exchange.ParentNode = this;
                exchange.Text = "Exchange";
                exchange.IsPredefined = false;
                exchange.ParentNode = this;
                Exchanges.Insert(index, exchange);
                OnDataChanged();
                UpdateCommands();
            }
        }


        /// <summary>
        /// Every addition, insertion and removal funnels through here to notify DataChangeService.
        /// </summary>
        private void OnDataChanged()
        {
            DataChangeService.RaiseDataChanged();
        }

    }
}
