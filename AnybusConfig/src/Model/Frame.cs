/*
 * Models one frame inside an exchange's frame list, with parameters and eleven UI commands. These
 * mirror the exchange's add commands as insert-before-this-frame actions, plus remove and rename.
 * Each CanInsert predicate asks the parent exchange's command at the same index whether it could
 * execute, so a frame kind can be inserted exactly when the exchange would allow adding it.
 * InsertFrame builds the new frame, applies the same Consume and Produce defaults as Exchange,
 * places it at this frame's position and refreshes the exchange's commands. Without a Parent,
 * every command is disabled.
 */
using AnybusConfig.Controls;
using AnybusConfig.Services;
using DelegateCommand;
using ZALREVO.Dialogs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;

namespace AnybusConfig.Model
{
    [JsonObject(IsReference = true)]
    public class Frame : Notifier
    {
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

        private FrameTypes type;

        public FrameTypes Type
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

        /// <summary>
        /// Excluded from JSON and refilled by the constructor; replacing the whole list raises a
        /// property change.
        /// </summary>
        private IList<DelegateCommand<Object>> commands = new ObservableCollection<DelegateCommand<Object>>();
        [JsonIgnore]
        public IList<DelegateCommand<Object>> Commands
        {
            get { return commands; }
            set
            {
                if (commands != value)
                {
                    commands = value;
                    RaisePropertyChanged("Commands");
                }
            }
        }

        /// <summary>
        /// Plain auto-property: assigning it neither notifies nor refreshes commands, and it must
        /// be set for any insert or remove to take effect.
        /// </summary>
        public Exchange Parent { get; set; }

        /// <summary>
        /// The order matches the exchange's list for indexes 0 to 8, which the CanInsert predicates
        /// rely on; 9 is remove and 10 is rename.
        /// </summary>
        public Frame()
        {
            this.Commands.Add(new DelegateCommand<Object>(InsertDataFrame, CanInsertDataFrame) { Text = "Insert data frame" });
            this.Commands.Add(new DelegateCommand<Object>(InsertVariableFrame, CanInsertVariableFrame) { Text = "Insert variable frame" });
            this.Commands.Add(new DelegateCommand<Object>(InsertByteFrame, CanInsertByteFrame) { Text = "Insert byte frame" });
            this.Commands.Add(new DelegateCommand<Object>(InsertWordFrame, CanInsertWordFrame) { Text = "Insert word frame" });
            this.Commands.Add(new DelegateCommand<Object>(InsertDWordFrame, CanInsertDWordFrame) { Text = "Insert dword frame" });
            this.Commands.Add(new DelegateCommand<Object>(InsertByteFrameLimit, CanInsertByteFrameLimit) { Text = "Insert byte frame limit" });
            this.Commands.Add(new DelegateCommand<Object>(InsertWordFrameLimit, CanInsertWordFrameLimit) { Text = "Insert word frame limit" });
            this.Commands.Add(new DelegateCommand<Object>(InsertDWordFrameLimit, CanInsertDWordFrameLimit) { Text = "Insert dword frame limit" });
            this.Commands.Add(new DelegateCommand<Object>(InsertChecksum, CanInsertChecksum) { Text = "Insert checksum" });
            this.Commands.Add(new DelegateCommand<Object>(Remove, CanRemove) { Text = "Remove" });
            this.Commands.Add(new DelegateCommand<Object>(Rename, x => false) { Text = "Rename" });
        }

        public void InsertDataFrame(Object para = null)
        {
            InsertFrame(FrameTypes.Data);
        }

        /// <summary>
        /// Delegates to the exchange's data-frame command at index 0, so the IsPredefined rule
        /// applies here too; for example, a predefined parent disables this command.
        /// </summary>
        public bool CanInsertDataFrame(Object para = null)
        {
            if (Parent != null)
                return Parent.Commands[0].CanExecute(para);
            else
                return false;
        }

        public void InsertVariableFrame(Object para = null)
        {
            InsertFrame(FrameTypes.Variable);
        }

        /// <summary>
        /// Through index 1, this inherits the one-variable-frame rule: if the exchange already
        /// holds a variable frame, including this frame itself, insertion is refused.
        /// </summary>
        public bool CanInsertVariableFrame(Object para = null)
        {
            if (Parent != null)
                return Parent.Commands[1].CanExecute(para);
            else
                return false;
        }

        public void InsertByteFrame(Object para = null)
        {
            InsertFrame(FrameTypes.ByteConst);
        }

        /// <summary>
        /// Does nothing without a Parent. The new frame takes this frame's index, pushing this
        /// frame and later ones down: with Frames = [A, B, C], inserting from B gives [A, new, B,
        /// C].
        /// </summary>
        private void InsertFrame(FrameTypes type)
        {
            if (Parent != null)
            {
                var frame = PredefineObjects.Predefined.CreateFrame(type);
                // Mirrors Exchange.AddDataFrame and AddVariableFrame: 1500 goes into the second
                // parameter of a data frame or the first parameter of a variable frame, and only
                // for Consume and Produce parents.
                if (Parent.Type == ExchangeTypes.Consume || Parent.Type == ExchangeTypes.Produce)
                {
                    if (type == FrameTypes.Data)
                    {
                        // The private field is the same list the Parameters property returns; it
                        // is reachable because frame is also a Frame.
                        frame.parameters[1].UInt16 = 1500;
                    }
                    else if (type == FrameTypes.Variable)
                    {
                        frame.Parameters[0].UInt16 = 1500;
                    }
                }
                frame.Parent = Parent;
                Parent.Frames.Insert(this.Parent.Frames.IndexOf(this), frame);
                OnDataChanged();
                // Only the exchange's commands raise CanExecuteChanged here; this frame's own
                // commands are not notified.
                Parent.UpdateCommands();
            }
        }

        public bool CanInsertByteFrame(Object para = null)
        {
            if (Parent != null)
                return Parent.Commands[2].CanExecute(para);
            else
                return false;
        }

        public void InsertWordFrame(Object para = null)
        {
            InsertFrame(FrameTypes.WordConst);
        }

        public bool CanInsertWordFrame(Object para = null)
        {
            if (Parent != null)
                return Parent.Commands[3].CanExecute(para);
            else
                return false;
        }

        public void InsertDWordFrame(Object para = null)
        {
            InsertFrame(FrameTypes.DWordConst);
        }

        public bool CanInsertDWordFrame(Object para = null)
        {
            if (Parent != null)
                return Parent.Commands[4].CanExecute(para);
            else
                return false;
        }

        public void InsertByteFrameLimit(Object para = null)
        {
            InsertFrame(FrameTypes.ByteLimit);
        }

        /// <summary>
        /// Limit inserts follow the exchange's commands 5 to 7; hiding those commands for Consume
        /// and Produce does not change what CanExecute returns.
        /// </summary>
        public bool CanInsertByteFrameLimit(Object para = null)
        {
            if (Parent != null)
                return Parent.Commands[5].CanExecute(para);
            else
                return false;
        }

        public void InsertWordFrameLimit(Object para = null)
        {
            InsertFrame(FrameTypes.WordLimit);
        }

        public bool CanInsertWordFrameLimit(Object para = null)
        {
            if (Parent != null)
                return Parent.Commands[6].CanExecute(para);
            else
                return false;
        }

        public void InsertDWordFrameLimit(Object para = null)
        {
            InsertFrame(FrameTypes.DWordLimit);
        }

        public bool CanInsertDWordFrameLimit(Object para = null)
        {
            if (Parent != null)
                return Parent.Commands[7].CanExecute(para);
            else
                return false;
        }

        public void InsertChecksum(Object para = null)
        {
            InsertFrame(FrameTypes.Checksum);
        }

        /// <summary>
        /// Index 8 is the checksum adder, which is enabled in every case, so this depends only on
        /// Parent being set.
        /// </summary>
        public bool CanInsertChecksum(Object para = null)
        {
            if (Parent != null)
                return Parent.Commands[8].CanExecute(para);
            else
                return false;
        }

        /// <summary>
        /// Removes this frame from its exchange if there is one, and raises the data-changed event
        /// either way. The exchange's UpdateCommands is not called, so its command states, such as
        /// whether a variable frame may be added again, refresh only on its next call.
        /// </summary>
        public void Remove(Object para = null)
        {
            Parent?.Frames.Remove(this);
            OnDataChanged();
        }

        /// <summary>
        /// Disabled without a parent or when the parent exchange is predefined.
        /// </summary>
        public bool CanRemove(Object para = null)
        {
            if (Parent != null)
            {
                if (Parent.IsPredefined == true)
                    return false;
                else
                    return true;
            }
            else
                return false;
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
        private RenameTextControl textEditor;
        /// <summary>
        /// Lazily created editor bound to Text; excluded from JSON.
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
        /// Same modal rename as Exchange.Rename: Text changes only when the dialog returns true,
        /// and then to the trimmed input. Its command is never enabled.
        /// </summary>
        private void Rename(Object para = null)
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

        /// <summary>
        /// Routes every insert and remove through the app-wide data-changed event.
        /// </summary>
        private void OnDataChanged()
        {
            DataChangeService.RaiseDataChanged();
        }
    }
}
