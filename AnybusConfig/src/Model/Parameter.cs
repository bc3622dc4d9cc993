/*
 * Holds one configuration parameter: its label and description, a value in one of several typed
 * slots (String, Byte, UInt16, UInt32, IP, and Index for an enum list), and the WPF control that
 * edits it. Type picks which slot is used and which control Editor builds; the control is built on
 * first read of Editor and rebuilt when IsHex changes. The numeric and IP editors bind with an
 * explicit trigger, so typed text reaches the property only when focus leaves and the text parses;
 * otherwise the box is reset from the stored value. Value setters raise a property change and then
 * a data change through DataChangeService, while the label, type, list and flag setters raise only
 * the property change.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Newtonsoft.Json;
using AnybusConfig.Services;
using System.Globalization;

namespace AnybusConfig.Model
{
    /// <summary>
    /// Changing Type after the editor exists does not rebuild it; only IsHex triggers a rebuild.
    /// </summary>
    public class Parameter : Notifier
    {


        [JsonIgnore]
        private FrameworkElement editor;
        [JsonIgnore]
        public FrameworkElement Editor
        {
            // Built on first read. For a Type with no matching branch, this getter throws
            // NotSupportedException.
            get
            {
                if (editor == null)
                {
                    InitEditor();
                }
                return editor;
            }
        }
        /// <summary>
        /// Value slot used when Type is String; the slots for other types keep whatever they hold.
        /// </summary>
        private string _string;
        public string String
        {
            get { return _string; }
            set
            {
                if (_string != value)
                {
                    _string = value;
                    RaisePropertyChanged("String");
                    OnDataChanged();
                }
            }
        }
        private byte _byte;
        public byte Byte
        {
            get { return _byte; }
            set
            {
                if (_byte != value)
                {
                    _byte = value;
                    RaisePropertyChanged("Byte");
                    OnDataChanged();
                }
            }
        }
        private ushort uint16;
        public ushort UInt16
        {
            get { return uint16; }
            set
            {
                if (uint16 != value)
                {
                    uint16 = value;
                    RaisePropertyChanged("UInt16");
                    OnDataChanged();
                }
            }
        }
        private uint uint32;
        public uint UInt32
        {
            get { return uint32; }
            set
            {
                if (uint32 != value)
                {
                    uint32 = value;
                    RaisePropertyChanged("UInt32");
                    OnDataChanged();
                }
            }
        }
        private string ip;
        public string IP
        {
            get { return ip; }
            set
            {
                if (ip != value)
                {
                    ip = value;
                    RaisePropertyChanged("IP");
                    OnDataChanged();
                }
            }
        }

        /// <summary>
        /// Type decides which slot and editor apply, but changing it raises no data change.
        /// </summary>
        private ParameterTypes type;
        public ParameterTypes Type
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
        void InitEditor()
        {
            // notify is true only on a rebuild, where bindings still hold the old control and need
            // an Editor change notification; on a first build the getter returns the new control
            // directly.
            bool notify = (editor != null);
            if (Type == ParameterTypes.String)
            {
                editor = new TextBox { DataContext = this };
                // String edits reach the source on every keystroke, so this editor has no
                // LostFocus validation.
                editor.SetBinding(TextBox.TextProperty,
                    new Binding("String") { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            }
            else if (Type == ParameterTypes.Byte)
            {
                TextBox bytetextBox = new TextBox { DataContext = this };
                // In hex mode, ByteHexStringConverter formats the value: Byte 31 shows as "0x1F"
                // instead of "31".
                if (IsHex)
                {
                    bytetextBox.SetBinding(TextBox.TextProperty,
                    new Binding("Byte") { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit, Converter = new ByteHexStringConverter() });
                }
                else
                {
                    bytetextBox.SetBinding(TextBox.TextProperty,
                  new Binding("Byte") { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit });
                }
                // With the Explicit trigger, nothing reaches Byte until this handler validates the
                // text and calls UpdateSource.
                bytetextBox.LostFocus += (object sender, RoutedEventArgs e) =>
                {
                    string value = bytetextBox.Text;
                    if (IsHex)
                    {
                        try
                        {
                            // The parse only validates. Base 16 accepts an optional 0x prefix, so
                            // "0x1F" and "1F" both pass, while "1FF" overflows and "zz" fails to
                            // parse, and both land in the catch.
                            byte val = Convert.ToByte(value, 16);
                            bytetextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                            // UpdateTarget after UpdateSource rewrites the box from the stored
                            // value, so "1f" comes back as "0x1F".
                            bytetextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        }
                        catch
                        {
                            // Any parse failure restores the last stored value instead of pushing
                            // bad text.
                            bytetextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        }
                    }
                    else
                    {
                        // Decimal text must be 0 to 255; "256" or "-1" fails and the box reverts.
                        if (byte.TryParse(value, out byte val))
                        {
                            bytetextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                            bytetextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        }
                        else
                        {
                            bytetextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        }
                    }
                };
                editor = bytetextBox;
            }
            else if (Type == ParameterTypes.UInt16)
            {
                TextBox wordtextBox = new TextBox();
                // Same scheme as the byte editor, with the 16-bit range and WordHexStringConverter
                // in hex mode.
                if (IsHex)
                {
                    wordtextBox.SetBinding(TextBox.TextProperty,
                    new Binding("UInt16") { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit, Converter = new WordHexStringConverter() });
                }
                else
                {
                    wordtextBox.SetBinding(TextBox.TextProperty,
                  new Binding("UInt16") { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit });
                }

                wordtextBox.LostFocus += (object sender, RoutedEventArgs e) =>
                {
                    string value = wordtextBox.Text;
                    if (IsHex)
                    {
                        try
                        {
                            // Hex text must fit 0 to FFFF; "10000" overflows and the box reverts.
                            ushort val = Convert.ToUInt16(value, 16);
                            wordtextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                            wordtextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        }
                        catch
                        {
                            wordtextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        }
                    }
                    else
                    {
                        // Decimal text must be 0 to 65535; on success only UpdateSource runs, so
                        // the text is not rewritten.
                        if (ushort.TryParse(value, out ushort val))
                        {
                            wordtextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                        }
                        else
                        {
                            wordtextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        }
                    }
                };
                editor = wordtextBox;
            }
            else if (Type == ParameterTypes.UInt32)
            {
                TextBox dwordtextBox = new TextBox();
                if (IsHex)
                {
                    // 32-bit variant of the same scheme, using DWordHexStringConverter in hex
                    // mode.
                    dwordtextBox.SetBinding(TextBox.TextProperty,
                      new Binding("UInt32") { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit, Converter = new DWordHexStringConverter() });
                }
                else
                {
                    dwordtextBox.SetBinding(TextBox.TextProperty,
                  new Binding("UInt32") { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit });
                }


                dwordtextBox.LostFocus += (object sender, RoutedEventArgs e) =>
                {
                    string value = dwordtextBox.Text;
                    if (IsHex)
                    {
                        try
                        {
                            uint val = Convert.ToUInt32(value, 16);
                            dwordtextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                            dwordtextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        }
                        catch
                        {
                            dwordtextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        }
                    }
                    else
                    {
                        // Decimal text must be 0 to 4294967295; anything else reverts to the
                        // stored value.
                        if (uint.TryParse(value, out uint val))
                        {
                            dwordtextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                        }
                        else
                        {
                            dwordtextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        }
                    }

                };
                editor = dwordtextBox;
            }
            else if (Type == ParameterTypes.EnumIndex)
            {
                // ItemsSource is assigned, not bound, so the box keeps the Items list held at
                // build time. The selection is stored as a position in Index, not as the item
                // text. If the style resource is missing, the cast yields null and the default
                // style applies.
                ComboBox combox = new ComboBox()
                {
                    IsReadOnly = true,
                    ItemsSource = Items,
                    Style = Application.Current.TryFindResource("ComboBoxEditorStyle") as Style,
                };
                combox.SetBinding(ComboBox.SelectedIndexProperty,
                    new Binding("Index") { Source = this, Mode = BindingMode.TwoWay });
                // 对于协议模式，现场总线类型，参数值发生改变时，需要进行修改参数说明
                if (Text == "Protocol Mode" || Text == "Fieldbus Type" || Text == "现场总线类型" || Text == "工作模式")
                {
                    // The handler is attached only when Text matches one of these labels at build
                    // time; a later change to Text does not add or remove it.
                    combox.SelectionChanged += (object sender, SelectionChangedEventArgs e) =>
                    {

                        // Raised from the combo box with this parameter as the source, so a
                        // handler for SpecifyParameterEvent on the event's route can tell which
                        // parameter changed.
                        RoutedEventArgs args = new RoutedEventArgs(SpecifyParameterTarget.SpecifyParameterEvent, this);
                        combox.RaiseEvent(args);
                    };
                }
                editor = combox;
            }
            else if (Type == ParameterTypes.IPAddress)
            {
                TextBox iptextBox = new TextBox { DataContext = this };
                iptextBox.SetBinding(TextBox.TextProperty,
                    new Binding("IP") { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit });
                iptextBox.LostFocus += (object sender, RoutedEventArgs e) =>
                {
                    string ipstr = iptextBox.Text;
                    if (IPAddress.TryParse(ipstr, out IPAddress _) && Regex.IsMatch(ipstr, @"^(\d{1,3}\.){3}\d{1,3}$"))
                    {
                        iptextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    }
                    else
                    {
                        // Rejected text is replaced by the last stored IP.
                        iptextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    }
                };
                editor = iptextBox;
            }
            else
            {
                throw new NotSupportedException($"Type({Type})");
            }
            // Whatever its type, every editor built here follows IsEnabled.
            editor.SetBinding(FrameworkElement.IsEnabledProperty, new Binding("IsEnabled") { Source = this });

            if (notify)
            {
                RaisePropertyChanged("Editor");
            }
        }

        private int index;
        public int Index
        {
            get { return index; }
            set
            {
                if (index != value)
                {
                    // Index is the stored value of an EnumIndex parameter, so it raises a data
                    // change like the other value slots.
                    index = value;
                    RaisePropertyChanged("Index");
                    OnDataChanged();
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

        /// <summary>
        /// Defaults to true so new editors start enabled.
        /// </summary>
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

        /// <summary>
        /// Items supplies the choices of an EnumIndex editor; Index selects among them by position.
        /// </summary>
        private IList<string> items = new List<string>();
        public IList<string> Items
        {
            get { return items; }
            set
            {
                if (items != value)
                {
                    items = value;
                    RaisePropertyChanged("Items");
                }
            }
        }
        private bool isHex;
        public bool IsHex
        {
            get { return isHex; }
            set
            {
                if (isHex != value)
                {
                    isHex = value;
                    RaisePropertyChanged("IsHex");
                    // Changing IsHex rebuilds an editor already built, so it uses the matching
                    // converter and validation. Otherwise Editor builds it on first use, on the UI
                    // thread, as copies made on worker threads (upload) must not build controls.
                    if (editor != null)
                        InitEditor();
                }
            }
        }

        private void OnDataChanged()
        {
            DataChangeService.RaiseDataChanged();
        }
        /// <summary>
        /// Starts empty rather than null, unlike the other strings here.
        /// </summary>
        private string description = string.Empty;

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
    }


    /// <summary>
    /// Used by the byte editor in hex mode to show the value as "0x" followed by two uppercase hex
    /// digits.
    /// </summary>
    internal class ByteHexStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Integral inputs are cast to byte in the default unchecked context, keeping the low 8
            // bits: int 300 becomes 44 and shows as "0x2C". Any other value, null included, passes
            // through unchanged.
            if (value is long lval)
            {
                byte sv = (byte)lval;
                return $"0x{sv:X2}";
            }
            else if (value is int ival)
            {
                byte sv = (byte)ival;
                return $"0x{sv:X2}";
            }
            else if (value is short sval)
            {
                byte sv = (byte)sval;
                return $"0x{sv:X2}";
            }
            else if (value is byte)
            {
                byte sv = (byte)value;
                return $"0x{sv:X2}";
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string v)
            {
                // The base-16 parse accepts an optional 0x prefix and throws on bad text; the byte
                // editor only pushes text that already passed the same parse in its LostFocus
                // handler.
                return System.Convert.ToByte(v, 16);
            }
            return value;
        }
    }

}
