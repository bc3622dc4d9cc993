/*
 * Models one group inside a node: its text, type, description, predefined flag, and lists of
 * exchanges, children and parameters. Each setter raises a property-changed notification only when
 * it receives a different value. The constructor fills Commands with context actions whose
 * handlers call back into the owning Node. Insert group and Insert exchange pass this group's
 * position in Parent.Groups to the node, and take their enabled state from the node's commands at
 * indexes 0 and 1. Remove takes the group out of Parent.Groups and signals a data change through
 * DataChangeService.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Data;
using Newtonsoft.Json;
using DelegateCommand;
using ZALREVO.Dialogs;
using AnybusConfig.Services;
using System.Windows;
using AnybusConfig.Controls;

namespace AnybusConfig.Model
{
    /// <summary>
    /// IsReference on this class and on Node makes Json.NET write each object once with an id and
    /// later occurrences as references, so the Parent back pointer to the owning node does not
    /// recurse.
    /// </summary>
    [JsonObject(IsReference = true)]
    public class Group : Notifier
    {
        private string text;
        private GroupTypes type;
        private string description;
        private bool isPredefined;

        /// <summary>
        /// Commands exist only for the UI, so they are left out of JSON and built again by the
        /// constructor on every new instance, deserialized ones included.
        /// </summary>
        [JsonIgnore]
        private IList<DelegateCommand<object>> commands = new ObservableCollection<DelegateCommand<object>>();
        private IList<Exchange> exchanges = new ObservableCollection<Exchange>();
        private IList<Exchange> children = new ObservableCollection<Exchange>();
        private IList<Parameter> parameters = new ObservableCollection<Parameter>();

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

        public GroupTypes Type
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


        [JsonIgnore]
        public IList<DelegateCommand<object>> Commands
        {
            get { return commands; }
            set
            {
                commands = value;
            }
        }

        private Node parent;
        /// <summary>
        /// Node sets this when it adds or inserts the group; while it is null, Remove does nothing
        /// and both insert commands report disabled.
        /// </summary>
        public Node Parent
        {
            get { return parent; }
            set
            {
                parent = value;
            }
        }

        public IList<Exchange> Children
        {
            get { return children; }
            set
            {
                if (children != value)
                {
                    children = value;
                    RaisePropertyChanged("Children");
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

        public bool IsPredefined
        {
            get { return isPredefined; }
            set
            {
                if (isPredefined != value)
                {
                    isPredefined = value;
                    RaisePropertyChanged("IsPredefined");
                }
            }
        }

        public Group()
        {

            // The insert commands delegate to the node and read the node's commands by position,
            // so Node's constructor must keep Add group at index 0 and Add exchange at index 1.
            Commands.Add(new DelegateCommand<object>(InsertGroup, CanInsertGroup) { Text = "Insert group" });
            Commands.Add(new DelegateCommand<object>(InsertExchange, CanInsertExchange) { Text = "Insert exchange" });
            Commands.Add(new DelegateCommand<object>(Remove) { Text = "Remove" });
            // This can-execute predicate always returns false.
            Commands.Add(new DelegateCommand<object>(Rename, (obj) => false) { Text = "Rename" });

        }


        /// <summary>
        ///  删除当前某个组
        /// </summary>
        public void Remove(object para = null)
        {
            // Removal goes through the parent's list; a group with no Parent stays put and no data
            // change is raised.
            if (Parent != null)
            {
                Parent.Groups.Remove(this);
                OnDataChanged();
            }
        }

        public void InsertGroup(object para = null)
        {
            // Passing this group's current index makes the node insert in front of it: for a group
            // at index 2, the new item takes index 2 and this group moves to 3.
            Parent.InsertGroup(Parent.Groups.IndexOf(this));
        }

        public bool CanInsertGroup(object para = null)
        {
            // Mirrors the node's Add group command at index 0, so this is enabled only when a
            // parent exists and that command reports it can run.
            return Parent != null && Parent.Commands[0].CanExecute(para);
        }

        public void InsertExchange(object para = null)
        {
            // Uses the same index as InsertGroup; the node's Type decides whether a group or an
            // exchange is inserted there.
            Parent.InsertExchange(Parent.Groups.IndexOf(this));
        }

        public bool CanInsertExchange(object para = null)
        {
            // Mirrors the node's Add exchange command at index 1.
            return Parent != null && Parent.Commands[1].CanExecute(para);
        }


        private RenameTextControl textEditor;

        [JsonIgnore]
        public RenameTextControl TextEditor
        {
            // Built on first access, so a group that is never shown creates no control.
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
            // With this group as the binding source, the editor's text follows Text.
            textEditor.SetBinding(RenameTextControl.TextProperty, new Binding("Text") { Source = this });
        }




        public void Rename(object para = null)
        {
            RenameDialog dialog = new RenameDialog();
            dialog.Owner = Application.Current.MainWindow;
            dialog.Rename = Text;
            if (dialog.ShowDialog() == true)
            {
                // Only OK (ShowDialog returning true) applies the name, with surrounding
                // whitespace trimmed; cancelling leaves Text unchanged.
                Text = dialog.Rename.Trim();
            }
        }



        /// <summary>
        /// Removal funnels through here so listeners of DataChangeService learn of the change.
        /// </summary>
        private void OnDataChanged()
        {
            DataChangeService.RaiseDataChanged();
        }

    }
}
