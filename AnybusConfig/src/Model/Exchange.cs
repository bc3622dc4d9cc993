/*
 * Models an exchange: an ordered list of frames plus parameters, owned by either a node or a
 * group, with eleven UI commands for adding frames, removing and renaming. Every add builds a
 * frame through PredefineObjects.Predefined, sets its Parent, appends it, raises the global
 * data-changed event and then refreshes command states. Frame looks up these commands by index to
 * decide whether its own insert commands are enabled, so the constructor's order is part of the
 * contract. IsPredefined blocks adding most frame kinds and removing the exchange.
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
    public class Exchange : Notifier
    {
        /// <summary>
        /// Consume and Produce change the defaults of new data and variable frames and hide the
        /// limit-frame commands.
        /// </summary>
        private ExchangeTypes type;

        public ExchangeTypes Type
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
        private bool isEnabled = true;

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    RaisePropertyChanged("IsEnabled");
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

        /// <summary>
        /// Order matters: Frame inserts new frames before itself, using its own index in this list.
        /// </summary>
        private IList<Frame> frames = new ObservableCollection<Frame>();

        public IList<Frame> Frames
        {
            get { return frames; }
            set
            {
                if (frames != value)
                {
                    frames = value;
                    RaisePropertyChanged("Frames");
                }
            }
        }

        /// <summary>
        /// Excluded from JSON; the constructor repopulates it on every new or deserialized
        /// instance.
        /// </summary>
        private IList<DelegateCommand<Object>> commands = new System.Collections.ObjectModel.ObservableCollection<DelegateCommand<Object>>();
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
        /// Indexes are fixed: 0 data, 1 variable, 2 byte, 3 word, 4 dword, 5 to 7 byte, word and
        /// dword limit, 8 checksum, 9 remove, 10 rename. UpdateCommands and Frame's insert commands
        /// address entries by these indexes, so reordering or inserting here shifts their meaning.
        /// </summary>
        public Exchange()
        {
            Commands.Add(new DelegateCommand<Object>(AddDataFrame, CanAddDataFrame) { Text = "Add data frame" });
            Commands.Add(new DelegateCommand<Object>(AddVariableFrame, CanAddVariableFrame) { Text = "Add variable frame" });
            Commands.Add(new DelegateCommand<Object>(AddByteFrame, CanAddByteFrame) { Text = "Add byte frame" });
            Commands.Add(new DelegateCommand<Object>(AddWordFrame, CanAddWordFrame) { Text = "Add word frame" });
            Commands.Add(new DelegateCommand<Object>(AddDWordFrame, CanAddDWordFrame) { Text = "Add dword frame" });
            Commands.Add(new DelegateCommand<Object>(AddByteFrameLimit, CanAddByteFrameLimit) { Text = "Add byte frame limit" });
            Commands.Add(new DelegateCommand<Object>(AddWordFrameLimit, CanAddWordFrameLimit) { Text = "Add word frame limit" });
            Commands.Add(new DelegateCommand<Object>(AddDWordFrameLimit, CanAddDWordFrameLimit) { Text = "Add dword frame limit" });
            Commands.Add(new DelegateCommand<Object>(AddChecksum, CanAddChecksum) { Text = "Add checksum" });
            Commands.Add(new DelegateCommand<Object>(Remove, CanRemove) { Text = "Remove" });
            // Its can-execute predicate always returns false, so this command is never enabled; it
            // still occupies index 10.
            Commands.Add(new DelegateCommand<Object>(Rename, x => false) { Text = "Rename" });
        }

        public void AddDataFrame(Object para = null)
        {
            var frame = PredefineObjects.Predefined.CreateFrame(FrameTypes.Data);
            // For Consume and Produce exchanges, the new data frame's second parameter is set to
            // 1500, which requires the created frame to have at least two parameters. Other
            // exchange types keep the predefined value.
            if (Type == ExchangeTypes.Consume || Type == ExchangeTypes.Produce)
            {
                frame.Parameters[1].UInt16 = 1500;
            }
            frame.Parent = this;
            Frames.Add(frame);
            // The data-changed event is raised before the command refresh, so listeners already
            // see the new frame in Frames.
            OnDataChanged();
            UpdateCommands();
        }

        /// <summary>
        /// A predefined exchange accepts no new data frames; the other constant and limit adders
        /// use the same test.
        /// </summary>
        public bool CanAddDataFrame(Object para = null)
        {
            if (IsPredefined == true)
                return false;
            else
                return true;
        }

        public void AddByteFrame(Object para = null)
        {
            var frame = PredefineObjects.Predefined.CreateFrame(FrameTypes.ByteConst);
            frame.Parent = this;
            Frames.Add(frame);
            OnDataChanged();
            UpdateCommands();
        }

        public bool CanAddByteFrame(Object para = null)
        {
            if (IsPredefined == true)
                return false;
            else
                return true;
        }

        public void AddWordFrame(Object para = null)
        {
            var frame = PredefineObjects.Predefined.CreateFrame(FrameTypes.WordConst);
            frame.Parent = this;
            Frames.Add(frame);
            OnDataChanged();
            UpdateCommands();
        }

        public bool CanAddWordFrame(Object para = null)
        {
            if (IsPredefined == true)
                return false;
            else
                return true;
        }

        public void AddDWordFrame(Object para = null)
        {
            var frame = PredefineObjects.Predefined.CreateFrame(FrameTypes.DWordConst);
            frame.Parent = this;
            Frames.Add(frame);
            OnDataChanged();
            UpdateCommands();
        }

        public bool CanAddDWordFrame(Object para = null)
        {
            if (IsPredefined == true)
                return false;
            else
                return true;
        }

        public void AddByteFrameLimit(Object para = null)
        {
            var frame = PredefineObjects.Predefined.CreateFrame(FrameTypes.ByteLimit);
            frame.Parent = this;
            Frames.Add(frame);
            OnDataChanged();
            UpdateCommands();
        }

        public bool CanAddByteFrameLimit(Object para = null)
        {
            if (IsPredefined == true)
                return false;
            else
                return true;
        }

        public void AddWordFrameLimit(Object para = null)
        {
            var frame = PredefineObjects.Predefined.CreateFrame(FrameTypes.WordLimit);
            frame.Parent = this;
            Frames.Add(frame);
            OnDataChanged();
            UpdateCommands();
        }

        public bool CanAddWordFrameLimit(Object para = null)
        {
            if (IsPredefined == true)
                return false;
            else
                return true;
        }

        public void AddDWordFrameLimit(Object para = null)
        {
            var frame = PredefineObjects.Predefined.CreateFrame(FrameTypes.DWordLimit);
            frame.Parent = this;
            Frames.Add(frame);
            OnDataChanged();
            UpdateCommands();
        }

        /// <summary>
        /// Returns true in every case, so unlike the other frame kinds, a checksum can be added
        /// even when IsPredefined is set.
        /// </summary>
        public bool CanAddChecksum(Object para = null)
        {
            if (ParentGroup != null)
            {
                switch (ParentGroup.Type)
                {
                    default:
                        return true;
                }
            }
            else
                return true;
        }

        public void AddChecksum(Object para = null)
        {
            var frame = PredefineObjects.Predefined.CreateFrame(FrameTypes.Checksum);
            frame.Parent = this;
            Frames.Add(frame);
            OnDataChanged();
            UpdateCommands();
        }

        public bool CanAddDWordFrameLimit(Object para = null)
        {
            if (IsPredefined == true)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Same as AddDataFrame, except that for Consume and Produce the value 1500 goes into the
        /// first parameter of the variable frame.
        /// </summary>
        public void AddVariableFrame(Object para = null)
        {
            var frame = PredefineObjects.Predefined.CreateFrame(FrameTypes.Variable);
            if (Type == ExchangeTypes.Consume || Type == ExchangeTypes.Produce)
            {
                frame.Parameters[0].UInt16 = 1500;
            }
            frame.Parent = this;
            Frames.Add(frame);
            OnDataChanged();
            UpdateCommands();
        }

        /// <summary>
        /// Allows at most one variable frame per exchange: with Frames = [Data, Variable] this
        /// returns false, with [Data] or no frames it returns true, and a predefined exchange
        /// always gets false.
        /// </summary>
        public bool CanAddVariableFrame(Object para = null)
        {
            if (IsPredefined == true)
                return false;
            if (!Frames.Any(frame =>
            {
                if (frame.Type == FrameTypes.Variable)
                    return true;
                else
                    return false;
            }))
                return true;
            else
                return false;
        }

        /// <summary>
        /// ParentNode is tried first, then ParentGroup, and a predefined exchange is never removed.
        /// The parent references themselves are not cleared afterwards.
        /// </summary>
        public void Remove(Object para = null)
        {
            if (ParentNode != null && this.IsPredefined == false)
            {
                ParentNode.Exchanges.Remove(this);
                OnDataChanged();
            }

            else if (ParentGroup != null && this.IsPredefined == false)
            {
                ParentGroup.Exchanges.Remove(this);
                OnDataChanged();
            }
        }

        /// <summary>
        /// Only the parent group's IsPredefined flag is checked here; the exchange's own flag is
        /// checked inside Remove.
        /// </summary>
        public bool CanRemove(Object para = null)
        {
            if (ParentGroup != null && ParentGroup.IsPredefined == true)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Opens a modal dialog owned by the main window and prefilled with Text. Only when
        /// ShowDialog returns true is Text replaced by the trimmed input; false or null leaves it
        /// unchanged.
        /// </summary>
        public void Rename(Object para = null)
        {
            RenameDialog dialog = new RenameDialog()
            {
                Owner = System.Windows.Application.Current.MainWindow,
            };
            dialog.Rename = Text;
            if (true == dialog.ShowDialog())
            {
                Text = dialog.Rename.Trim();
            }
        }

        private RenameTextControl textEditor;
        /// <summary>
        /// Created lazily on first read and bound to this exchange's Text; not serialized.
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

        /// <summary>
        /// Used by every frame add and by Remove to signal a model change app-wide.
        /// </summary>
        private void OnDataChanged()
        {
            DataChangeService.RaiseDataChanged();
        }

        private Node parentNode;
        /// <summary>
        /// Setting either parent refreshes the commands, since CanRemove and CanAddChecksum read
        /// ParentGroup.
        /// </summary>
        public Node ParentNode
        {
            get { return parentNode; }
            set
            {
                parentNode = value;
                UpdateCommands();
            }
        }

        private Group parentGroup;
        public Group ParentGroup
        {
            get { return parentGroup; }
            set
            {
                parentGroup = value;
                UpdateCommands();
            }
        }

        /// <summary>
        /// Called after every add and whenever a parent is assigned. Changing Type or IsPredefined
        /// alone does not call it, so command states reflect those changes only on the next call.
        /// </summary>
        public void UpdateCommands()
        {
            if (ParentGroup != null)
            {
                switch (ParentGroup.Type)
                {
                    default:
                        break;
                }
            }
            // Consume and Produce exchanges hide the three limit-frame commands at indexes 5, 6
            // and 7, and other types show them. Hiding changes only Visibility, not CanExecute,
            // which is what Frame's insert-limit commands query.
            if (Type == ExchangeTypes.Consume || Type == ExchangeTypes.Produce)
            {
                Commands[5].Visibility = Visibility.Collapsed;
                Commands[6].Visibility = Visibility.Collapsed;
                Commands[7].Visibility = Visibility.Collapsed;
            }
            else
            {
                Commands[5].Visibility = Visibility.Visible;
                Commands[6].Visibility = Visibility.Visible;
                Commands[7].Visibility = Visibility.Visible;
            }
            // Any with an always-false predicate visits every command, so each one raises
            // CanExecuteChanged.
            Commands.Any(item =>
            {
                item.RaiseCanExecuteChanged();
                return false;
            });
        }

        private bool isPredefined;
        /// <summary>
        /// Read by the can-execute predicates of the add commands and by Remove; Frame.CanRemove
        /// also reads it.
        /// </summary>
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
    }
}
