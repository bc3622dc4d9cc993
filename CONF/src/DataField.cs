/*
 * Models one typed parameter field. The integer type selects which of the value properties holds
 * the data and how it is validated, compared and put on the wire. Every value setter fires
 * PropertyChanged only on a real change, then marks the owning tree as changed through Root or
 * MonitorParent. GetBytes and Parse read and write the fixed-width layout that ByteCount defines,
 * so a value survives a round trip. Clone gives a copy that is cut off from the original's
 * listeners and tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CONF.Services;
using Newtonsoft.Json;

namespace CONF
{
    /// <summary>
    /// 参数的字段(pX)，类型见px_type
    /// </summary>
    public class DataField : INotifyPropertyChanged, ICloneable, IDescriptionalObject, IChangeStateMonitor, IDataValidation
    {
        /// <summary>
        /// STRING字段在字节流中的固定长度，不足补0。
        /// 取16，与设备名称、版本字段的长度相同(Linker.ReadInfo按16字节补0读取)
        /// </summary>
        public const int StringLength = 16;

        /// <summary>
        /// 字段类型 0..5
        /// </summary>
        public int type { get; set; }

        /// <summary>
        /// 模板中的键名
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 显示的名称
        /// </summary>
        public string showName { get; set; }

        [JsonIgnore]
        private string m_string_value;
        public string string_value
        {
            get { return m_string_value; }
            set
            {
                if (m_string_value != value)
                {
                    m_string_value = value;
                    RaisePropertyChanged("string_value");
                }
            }
        }

        [JsonIgnore]
        private byte m_unsigned_char_value;
        public byte unsigned_char_value
        {
            get { return m_unsigned_char_value; }
            set
            {
                if (m_unsigned_char_value != value)
                {
                    m_unsigned_char_value = value;
                    RaisePropertyChanged("unsigned_char_value");
                }
            }
        }

        [JsonIgnore]
        private ushort m_unsigned_short_value;
        public ushort unsigned_short_value
        {
            get { return m_unsigned_short_value; }
            set
            {
                if (m_unsigned_short_value != value)
                {
                    m_unsigned_short_value = value;
                    RaisePropertyChanged("unsigned_short_value");
                }
            }
        }

        [JsonIgnore]
        private uint m_unsigned_int_value;
        public uint unsigned_int_value
        {
            get { return m_unsigned_int_value; }
            set
            {
                if (m_unsigned_int_value != value)
                {
                    m_unsigned_int_value = value;
                    RaisePropertyChanged("unsigned_int_value");
                }
            }
        }

        [JsonIgnore]
        private string m_ip_value;
        public string ip_value
        {
            get { return m_ip_value; }
            set
            {
                if (m_ip_value != value)
                {
                    m_ip_value = value;
                    RaisePropertyChanged("ip_value");
                }
            }
        }

        /// <summary>
        /// 可选项
        /// </summary>
        public List<string> enum_value { get; set; }

        /// <summary>
        /// Index into enum_value. On the wire it is written as one byte, so only 0..255 survive a
        /// round trip.
        /// </summary>
        [JsonIgnore]
        private int m_selected_value;
        /// <summary>
        /// 选中项的序号
        /// </summary>
        public int selected_value
        {
            get { return m_selected_value; }
            set
            {
                if (m_selected_value != value)
                {
                    m_selected_value = value;
                    RaisePropertyChanged("selected_value");
                }
            }
        }

        /// <summary>
        /// Inclusive bounds that Validate applies only to the three unsigned integer types. Setting
        /// or parsing a value never checks them.
        /// </summary>
        public int min { get; set; }

        public int max { get; set; }

        /// <summary>
        /// 字段的描述
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 所属的根节点
        /// </summary>
        [JsonIgnore]
        public IChangeStateMonitor Root { get; set; }

        /// <summary>
        /// 直属的父节点
        /// </summary>
        [JsonIgnore]
        public IChangeStateMonitor MonitorParent { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// All value setters end here, so a real change both notifies bindings and marks the tree
        /// as changed.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            SetChanged();
        }

        /// <summary>
        /// With a Root, the change is reported straight to it, and any child passed in gets that
        /// same Root. Without a Root, the call is forwarded to MonitorParent with this field as the
        /// child. With neither, nothing happens.
        /// </summary>
        public void SetChanged(IChangeStateMonitor child = null)
        {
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

        public object Clone()
        {
            // MemberwiseClone also copies the event delegate and the tree links. These are cleared
            // so that edits on the copy neither call the original's subscribers nor mark the
            // original's tree as changed.
            DataField px = (DataField)MemberwiseClone();
            px.PropertyChanged = null;
            px.Root = null;
            px.MonitorParent = null;
            // The options list is copied so that the clone and the original do not share one list
            // instance.
            if (enum_value != null)
            {
                px.enum_value = new List<string>(enum_value);
            }
            return px;
        }

        /// <summary>
        /// 数值范围检查(min..max)
        /// </summary>
        public bool Validate(object value, out string msg)
        {
            msg = null;
            // A null input becomes an empty string, which fails the numeric and IP checks but
            // passes the STRING length check.
            string text = value == null ? string.Empty : value.ToString();
            switch (type)
            {
                case (int)px_type.UNSIGNED_CHAR:
                case (int)px_type.UNSIGNED_SHORT:
                case (int)px_type.UNSIGNED_INT:
                    // The text is parsed as long so that negative or very large input reaches the
                    // range check instead of failing to parse. For example, with min 0 and max
                    // 255, "300" gives "out of range [0, 255]".
                    long number;
                    if (!long.TryParse(text, out number))
                    {
                        msg = "the input is invalid";
                    }
                    else if (number < min || number > max)
                    {
                        msg = string.Format("out of range [{0}, {1}]", min, max);
                    }
                    break;
                case (int)px_type.IP:
                    IPAddress address;
                    // Only IPv4 is accepted, which matches the four bytes the IP type takes in the
                    // byte stream.
                    if (!IPAddress.TryParse(text, out address) || address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        msg = "the ip address is invalid";
                    }
                    break;
                case (int)px_type.STRING:
                    // The limit counts UTF-8 bytes, not characters. For example, six CJK
                    // characters take 18 bytes and are rejected.
                    if (Encoding.UTF8.GetByteCount(text) > StringLength)
                    {
                        msg = "out of range";
                    }
                    break;
            }
            // SELECTION and any unlisted type get no check and always count as valid.
            return msg == null;
        }

        /// <summary>
        /// 类型与值相同即相等
        /// </summary>
        public override bool Equals(object obj)
        {
            DataField px = obj as DataField;
            // Fields of different types are never equal, even when their stored values look alike.
            if (px == null || px.type != type)
            {
                return false;
            }
            // Only the property belonging to the type is compared. Two UNSIGNED_CHAR fields with
            // the same byte are equal even if their other value properties differ.
            switch (type)
            {
                case (int)px_type.UNSIGNED_CHAR: return px.unsigned_char_value == unsigned_char_value;
                case (int)px_type.UNSIGNED_SHORT: return px.unsigned_short_value == unsigned_short_value;
                case (int)px_type.UNSIGNED_INT: return px.unsigned_int_value == unsigned_int_value;
                case (int)px_type.IP: return px.ip_value == ip_value;
                case (int)px_type.SELECTION: return px.selected_value == selected_value;
                default: return px.string_value == string_value;
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// 字段在字节流中的长度
        /// </summary>
        private int ByteCount
        {
            get
            {
                // Gives the width each type takes in the stream. STRING and any unknown type fall
                // into the default case and take StringLength bytes.
                switch (type)
                {
                    case (int)px_type.UNSIGNED_CHAR:
                    case (int)px_type.SELECTION: return 1;
                    case (int)px_type.UNSIGNED_SHORT: return 2;
                    case (int)px_type.UNSIGNED_INT:
                    case (int)px_type.IP: return 4;
                    default: return StringLength;
                }
            }
        }

        /// <summary>
        /// 将字段转为字节流(大端)
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] data;
            switch (type)
            {
                case (int)px_type.UNSIGNED_CHAR:
                    return new byte[] { unsigned_char_value };
                case (int)px_type.UNSIGNED_SHORT:
                    // BitConverter returns bytes in the machine's order. Only the short and int
                    // cases break out to Utils.EndianHandle; every other case returns early
                    // without it.
                    data = BitConverter.GetBytes(unsigned_short_value);
                    break;
                case (int)px_type.UNSIGNED_INT:
                    data = BitConverter.GetBytes(unsigned_int_value);
                    break;
                case (int)px_type.IP:
                    // IPAddress.Parse throws on a null or malformed ip_value. An IPv4 address
                    // yields exactly four bytes.
                    return IPAddress.Parse(ip_value).GetAddressBytes();
                case (int)px_type.SELECTION:
                    // The cast keeps only the low byte, so a selected_value of 300 is sent as 44.
                    return new byte[] { (byte)selected_value };
                default:
                    // The text is zero-padded to StringLength bytes. For example, "abc" gives
                    // three bytes followed by thirteen zeros, and longer text is cut at 16 bytes.
                    data = new byte[StringLength];
                    byte[] text = Encoding.UTF8.GetBytes(string_value ?? string.Empty);
                    Array.Copy(text, data, Math.Min(text.Length, StringLength));
                    return data;
            }
            Utils.EndianHandle(data, data.Length);
            return data;
        }

        /// <summary>
        /// 解析字段，数据不足时返回false
        /// </summary>
        public bool Parse(byte[] data, ref int offset)
        {
            int size = ByteCount;
            // If the field would run past the end, offset is left unchanged. For example, a 2-byte
            // UNSIGNED_SHORT at offset 10 needs data.Length of at least 12.
            if (offset + size > data.Length)
            {
                return false;
            }
            byte[] value = data.ToArray(offset, size);
            // The offset is moved past the field before decoding, so the caller can parse the next
            // field from where this one ends.
            offset += size;
            switch (type)
            {
                case (int)px_type.UNSIGNED_CHAR:
                    // Values are assigned through the properties, so parsing a different value
                    // fires PropertyChanged and marks the tree as changed.
                    unsigned_char_value = value[0];
                    break;
                case (int)px_type.UNSIGNED_SHORT:
                    // The same Utils.EndianHandle step as in GetBytes is applied before
                    // BitConverter reads the value, so GetBytes and Parse mirror each other.
                    Utils.EndianHandle(value, 2);
                    unsigned_short_value = BitConverter.ToUInt16(value, 0);
                    break;
                case (int)px_type.UNSIGNED_INT:
                    Utils.EndianHandle(value, 4);
                    unsigned_int_value = BitConverter.ToUInt32(value, 0);
                    break;
                case (int)px_type.IP:
                    ip_value = new IPAddress(value).ToString();
                    break;
                case (int)px_type.SELECTION:
                    selected_value = value[0];
                    break;
                default:
                    // Trailing zero padding is removed, so "abc" written by GetBytes reads back as
                    // "abc".
                    string_value = Encoding.UTF8.GetString(value).TrimEnd('\0');
                    break;
            }
            return true;
        }
    }
}
