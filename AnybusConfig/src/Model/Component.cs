/*
 * Models a component of the configuration tree that owns node, Profinet and parameter lists and
 * exposes two UI commands for adding nodes. It is serialized with reference tracking, while
 * Commands and TextEditor are excluded from JSON and are rebuilt in the constructor or on first
 * access. The commands are created in a fixed order, and UpdateCommands reaches the broadcast
 * command by index 1; it runs after each add and whenever Parent is set. A broadcast node, when
 * present, is kept at position 0 of Nodes.
 */
using AnybusConfig.Controls;
using AnybusConfig.Services;
using DelegateCommand;
using ZALREVO.Dialogs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace AnybusConfig.Model
{
    [JsonObject(IsReference = true)]
    public class Component : Notifier
    {
        private IList<Profinet> profinets = new ObservableCollection<Profinet>();

        public IList<Profinet> Profinets
        {
            get { return profinets; }
            set
            {
                if (profinets != value)
                {
                    profinets = value;
                    RaisePropertyChanged("Profinets");
                }
            }
        }
        private IList<Node> nodes = new ObservableCollection<Node>();

        public IList<Node> Nodes
        {
            get { return nodes; }
            set
            {
                if (nodes != value)
                {
                    nodes = value;
                    RaisePropertyChanged("Nodes");
                }
            }
        }

        private IList<Parameter> parameters = new ObservableCollection<Parameter>();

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
        private string text;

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
        private ComponentTypes type;

        public ComponentTypes Type
        {
            get { return type; }
            set
            {
                if (type != value)
                {
                    type = value;
                    RaisePropertyChanged("Type");
                }
            }
        }

        /// <summary>
        /// Plain list, so adding commands raises no collection change; the constructor fills it
        /// with two commands at fixed indexes.
        /// </summary>
        private IList<DelegateCommand<Object>> commands = new System.Collections.Generic.List<DelegateCommand<Object>>();
        [JsonIgnore]
        public IList<DelegateCommand<Object>> Commands
        {
            get { return commands; }
            set
            {
                commands = value;
            }
        }

        /// <summary>
        /// The node kind follows the component type: DataExchange gets a default node,
        /// GenericDataSubNetwork gets a generic-data node, and any other type adds nothing. The
        /// node's commands are refreshed after its Parent is set and before it joins the list.
        /// </summary>
        public void AddNode(Object para = null)
        {
            if (Type == ComponentTypes.DataExchange)
            {
                var node = PredefineObjects.Predefined.CreateNode(NodeTypes.Default);
                node.Parent = this;
                node.UpdateCommands();
                Nodes.Add(node);
                UpdateCommands();
            }
            else if (Type == ComponentTypes.GenericDataSubNetwork)
            {
                var node = PredefineObjects.Predefined.CreateNode(NodeTypes.GenericData);
                node.Parent = this;
                node.UpdateCommands();
                Nodes.Add(node);
                UpdateCommands();
            }
        }

        /// <summary>
        /// Always enabled; types that take no nodes are filtered inside AddNode instead.
        /// </summary>
        public bool CanAddNode(Object para = null)
        {
            return true;
        }

        /// <summary>
        /// The broadcast node goes to index 0, ahead of all other nodes, which is where
        /// CanAddBroadcast and UpdateCommands look for it.
        /// </summary>
        public void AddBroadcast(Object para = null)
        {
            var node = PredefineObjects.Predefined.CreateNode(NodeTypes.Broadcast);
            node.Text = "Broadcast";
            node.Description = "Broadcast";
            node.Parent = this;
            Nodes.Insert(0,node);
            UpdateCommands();
        }

        /// <summary>
        /// Only one broadcast is allowed: Nodes = [Broadcast, A] gives false, while [A] or an empty
        /// list gives true.
        /// </summary>
        public bool CanAddBroadcast(Object para = null)
        {
            if (Nodes.Count > 0 && Nodes[0].Type == NodeTypes.Broadcast)
                return false;
            else
                return true;
        }

        public Component()
        {
            // The order fixes the indexes: 0 is Append Node and 1 is Append Broadcast, which
            // UpdateCommands uses.
            this.Commands.Add(new DelegateCommand<Object>(AddNode, CanAddNode) { Text = "Append Node" });
            this.Commands.Add(new DelegateCommand<Object>(AddBroadcast, CanAddBroadcast) { Text = "Append Broadcast" });
        }

        private string description;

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

        private Root parent;

        /// <summary>
        /// Setting the parent raises no change notification but refreshes command states.
        /// </summary>
        public Root Parent
        {
            get { return parent; }
            set
            {
                parent = value;
                UpdateCommands();
            }
        }

        public void UpdateCommands()
        {
            // Any with a predicate that always returns false walks every command, so each one
            // re-raises CanExecuteChanged.
            Commands.Any(cmd =>
            {
                cmd.RaiseCanExecuteChanged();
                return false;
            });
            // Append Broadcast is shown only for a DataExchange component whose first node is not
            // already a broadcast. For example, type DataExchange with Nodes = [A] shows it, and
            // any other type hides it.
            if ((Nodes.Count > 0 && Nodes[0].Type == NodeTypes.Broadcast) || Type != ComponentTypes.DataExchange)
            {
                Commands[1].Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                Commands[1].Visibility = System.Windows.Visibility.Visible;
            }
        }

        private RenameTextControl textEditor;
        /// <summary>
        /// Does nothing until TextEditor has been read once, because the editor is created lazily.
        /// </summary>
        public void Rename(Object para = null)
        {
            textEditor?.Rename();
        }

        /// <summary>
        /// Created on first access and bound to this component's Text; not serialized.
        /// </summary>
        [JsonIgnore]
        public RenameTextControl TextEditor
        {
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

        private Device device;
        public Device Device
        {
            get { return device; }
            set
            {
                device = value;
            }
        }
    }
}
