/*
 * Reads a sectioned text configuration file and builds a Device object graph from it in two
 * stages. ParseFile turns the file into raw string maps, one per known section name, each keyed by
 * the number its section declares. ParseDevice then converts those maps into typed objects,
 * loading descriptions first so later description-index lookups resolve. Interfaces, protocols and
 * parameters are built on demand when a port or interface names them, and are cached by index.
 * Commands, topics and nodes are built for every entry and exposed through properties. No cache is
 * ever cleared, so one instance serves one parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace CONF
{
    public class ParseHelper
    {
        /// <summary>
        /// The port, command, node, topic and description caches are filled with Add. Parsing a
        /// second file on the same instance therefore throws on any index already stored.
        /// </summary>
        private Dictionary<int, Port> ports;
        private Dictionary<int, Interface> interfaces;
        private Dictionary<int, Protocol> protocols;
        private Dictionary<int, Parameter> parameters;
        private Dictionary<int, Node> nodes;
        private Dictionary<int, Command> cmds;
        private Dictionary<int, string> descriptions;
        private Dictionary<int, topic> topics;
        /// <summary>
        /// Each section is numbered by its own content. Interface, protocol, parameter, port and
        /// description sections use their index entry. Cmd, topic, rr, req, rsp, pc and frame
        /// sections use their type entry. Base and node sections always use 0. Keys and values are
        /// trimmed of spaces, but quotes are left in place.
        /// </summary>
        public Dictionary<string, Dictionary<int, Dictionary<string, string>>> ParseFile(string filePath)
        {
            // All fourteen section names are added up front, so later code can index ret by any of
            // them even when the file lacks that section.
            var ret = new Dictionary<string, Dictionary<int, Dictionary<string, string>>>();
            using (var fs = File.OpenRead(filePath))
            {
                ret.Add("base", new Dictionary<int, Dictionary<string, string>>());
                ret.Add("port", new Dictionary<int, Dictionary<string, string>>());
                ret.Add("interface", new Dictionary<int, Dictionary<string, string>>());
                ret.Add("protocol", new Dictionary<int, Dictionary<string, string>>());
                ret.Add("parameter", new Dictionary<int, Dictionary<string, string>>());
                ret.Add("node", new Dictionary<int, Dictionary<string, string>>());
                ret.Add("cmd", new Dictionary<int, Dictionary<string, string>>());
                ret.Add("description", new Dictionary<int, Dictionary<string, string>>());
                ret.Add("topic", new Dictionary<int, Dictionary<string, string>>());
                ret.Add("rr", new Dictionary<int, Dictionary<string, string>>());
                ret.Add("req", new Dictionary<int, Dictionary<string, string>>());
                ret.Add("rsp", new Dictionary<int, Dictionary<string, string>>());
                ret.Add("pc", new Dictionary<int, Dictionary<string, string>>());
                ret.Add("frame", new Dictionary<int, Dictionary<string, string>>());
                var sr = new StreamReader(fs);
                // Before the first header, dic belongs to no section, so any pairs read there are
                // collected and then dropped.
                var dic = new Dictionary<string, string>();
                string currentKey = null;
                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    // Everything from the first ';' on is a comment, so "addr = 1000 ; x" keeps
                    // only "addr = 1000 ". Lines holding only spaces pass the empty test but match
                    // no branch below, so they are ignored like lines with no header, '=' or ':'.
                    var commentIndex = line.IndexOf(';');
                    if (commentIndex != -1)
                        line = line.Substring(0, commentIndex);
                    if (!string.IsNullOrEmpty(line))
                    {
                        // Matches the text between a '[' that opens the line and the last ']' on
                        // it, so "[port]" gives "port" and a value holding "[...]" stays a value.
                        // A header line with no text after its ']' other than spaces still
                        // counts as a header.
                        var m = Regex.Match(line, "(?<=^\\s*\\[).*(?=\\])");
                        if (m.Success)
                        {
                            currentKey = m.Value;
                            // Each header starts a fresh map. Base and node maps are filed under 0
                            // at once, so a second [base] or [node] header makes Add throw on the
                            // duplicate key. Other sections are filed only when their numbering
                            // entry is read.
                            dic = new Dictionary<string, string>();
                            if (currentKey == "node")
                                ret[currentKey].Add(0, dic);
                            else if (currentKey == "base")
                                ret[currentKey].Add(0, dic);
                        }
                        else if (line.Contains("="))
                        {
                            // '=' is tested before ':', so a line holding both is split on '='.
                            // The key comes before the first separator, and the value is the text
                            // up to any second separator.
                            var s = line.Split(new char[] { '=' });
                            var type = s[0].Trim();
                            if (currentKey == "base")
                                dic.Add(type, s[1].Trim());
                            else if (currentKey == "interface" || currentKey == "protocol" || currentKey == "parameter" || currentKey == "port" || currentKey == "description")
                            {
                                // The numbering entry files the current map under its decimal
                                // value. Because the map is filed by reference, pairs read
                                // afterwards still land in it. For example, "[port]", "index = 2",
                                // "addr = 100" gives ret["port"][2] = {index: "2", addr: "100"}. A
                                // section without this entry is left out of the result, and a
                                // repeated or non-numeric number throws.
                                if (type == "index")
                                {
                                    commentIndex = Convert.ToInt32(s[1].Trim());
                                    ret[currentKey].Add(commentIndex, dic);
                                }
                                dic.Add(type, s[1].Trim());
                            }
                            else if (currentKey == "cmd")
                            {
                                // Cmd, topic and the rr, req, rsp, pc and frame sections are
                                // numbered by "type" rather than "index".
                                if (type == "type")
                                {
                                    commentIndex = Convert.ToInt32(s[1].Trim());
                                    ret[currentKey].Add(commentIndex, dic);
                                }
                                dic.Add(type, s[1].Trim());
                            }
                            else if (currentKey == "topic")
                            {
                                if (type == "type")
                                {
                                    commentIndex = Convert.ToInt32(s[1].Trim());
                                    ret[currentKey].Add(commentIndex, dic);
                                }
                                dic.Add(type, s[1].Trim());
                            }
                            else if (currentKey == "rr" || currentKey == "req" || currentKey == "rsp" || currentKey == "pc" || currentKey == "frame")
                            {
                                if (type == "type")
                                {
                                    commentIndex = Convert.ToInt32(s[1].Trim());
                                    ret[currentKey].Add(commentIndex, dic);
                                }
                                dic.Add(type, s[1].Trim());
                            }
                            else
                                dic.Add(type, s[1].Trim());
                        }
                        else if (line.Contains(":"))
                        {
                            var s = line.Split(new char[] { ':' });
                            var type = s[0].Trim();
                            // Lines using ':' follow the same numbering rules. Base pairs have no
                            // branch of their own here and are stored by the final else.
                            if (currentKey == "interface" || currentKey == "protocol" || currentKey == "parameter" || currentKey == "port" || currentKey == "description")
                            {
                                if (type == "index")
                                {
                                    commentIndex = Convert.ToInt32(s[1].Trim());
                                    ret[currentKey].Add(commentIndex, dic);
                                }
                                dic.Add(type, s[1].Trim());
                            }
                            else if (currentKey == "cmd")
                            {
                                if (type == "type")
                                {
                                    commentIndex = Convert.ToInt32(s[1].Trim());
                                    ret[currentKey].Add(commentIndex, dic);
                                }
                                dic.Add(type, s[1].Trim());
                            }
                            else if (currentKey == "topic")
                            {
                                if (type == "type")
                                {
                                    commentIndex = Convert.ToInt32(s[1].Trim());
                                    ret[currentKey].Add(commentIndex, dic);
                                }
                                dic.Add(type, s[1].Trim());
                            }
                            else if (currentKey == "rr" || currentKey == "req" || currentKey == "rsp" || currentKey == "pc" || currentKey == "frame")
                            {
                                if (type == "type")
                                {
                                    commentIndex = Convert.ToInt32(s[1].Trim());
                                    ret[currentKey].Add(commentIndex, dic);
                                }
                                dic.Add(type, s[1].Trim());
                            }
                            else
                                dic.Add(type, s[1].Trim());
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Each get copies the cache into a new list, as Cmds and Topics do, so changing the
        /// returned list leaves the cache untouched. The lists stay empty until ParseDevice has
        /// run.
        /// </summary>
        public IList<Node> Nodes
        {
            get
            {
                var l = new List<Node>();
                foreach (var n in nodes.Values)
                {
                    l.Add(n);
                }
                return l;
            }
        }

        public IList<Command> Cmds
        {
            get
            {
                var l = new List<Command>();
                foreach (var n in cmds.Values)
                {
                    l.Add(n);
                }
                return l;
            }
        }

        public IList<topic> Topics
        {
            get
            {
                var l = new List<topic>();
                foreach (var n in topics.Values)
                {
                    l.Add(n);
                }
                return l;
            }
        }

        /// <summary>
        /// Runs both stages on one file. A malformed number or a missing referenced index surfaces
        /// as an exception, not as a null result.
        /// </summary>
        public Device Parse(string filePath)
        {
            var dic = ParseFile(filePath);
            return ParseDevice(dic);
        }

        public ParseHelper()
        {

            ports = new Dictionary<int, Port>();
            interfaces = new Dictionary<int, Interface>();
            protocols = new Dictionary<int, Protocol>();
            parameters = new Dictionary<int, Parameter>();
            nodes = new Dictionary<int, Node>();
            cmds = new Dictionary<int, Command>();
            descriptions = new Dictionary<int, string>();
            topics = new Dictionary<int, topic>();
        }

        /// <summary>
        /// Descriptions load first because base, port, interface, protocol and field entries look
        /// up their text by index, and an unknown index throws. A [base] section is required, since
        /// dic["base"][0] is read unconditionally.
        /// </summary>
        public Device ParseDevice(Dictionary<string, Dictionary<int, Dictionary<string, string>>> dic)
        {
            ParseDescription(dic);
            var device = new Device();
            var d = dic["base"][0];
            // Keys are matched by substring in this order, and the first match wins; for example,
            // any key containing "addr" sets BaseAddress. Branches given radix 16 read hex, so
            // version "1A" gives 26. PortNum, description, input_len and output_len are decimal.
            foreach (var k in d.Keys)
            {
                if (k.Contains("version"))
                {
                    device.version = Convert.ToInt32(d[k].Trim().Trim('"'), 16);
                }
                else if (k.Contains("vendor_name"))
                {
                    device.vendor_name = d[k].Trim().Trim('"');
                }
                else if (k.Contains("device_name"))
                {
                    device.device_name = d[k].Trim().Trim('"');
                }
                else if (k.Contains("identification"))
                {
                    device.Identification = Convert.ToUInt32(d[k].Trim().Trim('"'), 16);
                }
                else if (k.Contains("PortNum"))
                {
                    device.PortNum = Convert.ToInt32(d[k].Trim().Trim('"'));
                }
                else if (k.Contains("conf_ver"))
                {
                    device.conf_ver = Convert.ToUInt32(d[k].Trim().Trim('"'), 16);
                }
                else if (k.Contains("addr"))
                {
                    device.BaseAddress = Convert.ToUInt32(d[k].Trim().Trim('"'), 16);
                }
                else if (k.Contains("description"))
                {
                    var i = Convert.ToInt32(d[k].Trim().Trim('"'));
                    device.Description = descriptions[i];
                }
                else if (k.Contains("input_len"))
                {
                    device.input_len = Convert.ToInt32(d[k].Trim().Trim('"'));
                }
                else if (k.Contains("output_len"))
                {
                    device.output_len = Convert.ToInt32(d[k].Trim().Trim('"'));
                }
                else if (k.Contains("size"))
                {
                    device.Size = Convert.ToUInt32(d[k].Trim().Trim('"'), 16);
                }
            }

            // ParsePort builds only the interfaces, protocols and parameters that some port
            // reaches. Commands, nodes and topics stay in the caches and are not attached to the
            // device.
            ParsePort(dic);
            Parsecmd(dic);
            Parsenode(dic);
            ParseTopic(dic);
            device.Children = new System.Collections.ObjectModel.ObservableCollection<Port>();
            foreach (var port in ports.Values)
            {
                port.MonitorParent = device;
                device.Children.Add(port);
            }
            return device;
        }

        /// <summary>
        /// Builds one Port per port section, indexed by its section number. Every key containing
        /// "protocol" adds another protocol, so a port may carry several.
        /// </summary>
        public void ParsePort(Dictionary<string, Dictionary<int, Dictionary<string, string>>> dic)
        {
            foreach (var k in dic["port"].Keys)
            {
                var port = new Port();
                port.index = k;
                port.protocol = new System.Collections.ObjectModel.ObservableCollection<Protocol>();
                var d = dic["port"][k];
                foreach (var key in d.Keys)
                {
                    if (key.Contains("interface"))
                    {
                        var i = Convert.ToInt32(d[key].Trim().Trim('"'));
                        // Ports naming the same interface index share one cached instance, and an
                        // index with no section leaves _interface null.
                        port._interface = ParseInterface(dic, i);
                    }
                    else if (key.Contains("protocol"))
                    {
                        var i = Convert.ToInt32(d[key].Trim().Trim('"'));
                        // Protocols are cloned per port so each copy can carry its own
                        // MonitorParent; the cached original is never attached to a port. An index
                        // with no protocol section yields null, and Clone on it throws.
                        var protocol = (Protocol)ParseProtocol(dic, i).Clone();
                        protocol.MonitorParent = port;
                        port.protocol.Add(protocol);
                    }
                    else if (key.Contains("addr"))
                    {
                        var i = Convert.ToUInt32(d[key].Trim().Trim('"'), 16);
                        port.BaseAddress = i;
                    }
                    else if (key.Contains("size"))
                    {
                        var i = Convert.ToUInt32(d[key].Trim().Trim('"'), 16);
                        port.Size = i;
                    }
                    else if (key.Contains("description"))
                    {
                        var i = Convert.ToInt32(d[key].Trim().Trim('"'));
                        port.Description = descriptions[i];
                    }
                }
                ports.Add(k, port);
            }
        }

        /// <summary>
        /// Returns the cached interface for the index, or builds it from the matching section and
        /// caches it. Returns null when no such section exists. The interface receives a Clone of
        /// the cached parameter rather than the cached object itself.
        /// </summary>
        public Interface ParseInterface(Dictionary<string, Dictionary<int, Dictionary<string, string>>> dic, int interfaceIndex)
        {
            if (interfaces.ContainsKey(interfaceIndex))
            {
                return interfaces[interfaceIndex];
            }
            else if (dic["interface"].ContainsKey(interfaceIndex))
            {
                var interf = new Interface();
                interf.index = interfaceIndex;
                var d = dic["interface"][interfaceIndex];
                foreach (var key in d.Keys)
                {
                    if (key.Contains("name"))
                    {
                        interf.InterfaceName = d[key].Trim().Trim('"');
                    }
                    else if (key.Contains("parameter"))
                    {
                        var i = Convert.ToInt32(d[key].Trim().Trim('"'));
                        var p = ParseParameter(dic, i);
                        if (p != null)
                            interf.parameter = (Parameter)p.Clone();
                    }
                    else if (key.Contains("index"))
                    {
                        // For the entry named index, this is the same number the section was filed
                        // under.
                        interf.index = Convert.ToInt32(d[key].Trim().Trim('"'));
                    }
                    else if (key.Contains("description"))
                    {
                        var i = Convert.ToInt32(d[key].Trim().Trim('"'));
                        interf.Description = descriptions[i];
                    }
                }
                interfaces.Add(interfaceIndex, interf);
                return interf;
            }
            else
                return null;
        }

        /// <summary>
        /// Uses the same cache-or-build pattern as ParseInterface. Here the parameter is the cached
        /// instance itself, so protocols naming one parameter index share one Parameter object.
        /// </summary>
        public Protocol ParseProtocol(Dictionary<string, Dictionary<int, Dictionary<string, string>>> dic, int protocolIndex)
        {
            if (protocols.ContainsKey(protocolIndex))
            {
                return protocols[protocolIndex];
            }
            else if (dic["protocol"].ContainsKey(protocolIndex))
            {
                var protocol = new Protocol();
                protocol.index = protocolIndex;
                var d = dic["protocol"][protocolIndex];
                foreach (var key in d.Keys)
                {
                    if (key.Contains("type"))
                    {
                        protocol.Kind = Convert.ToInt32(d[key].Trim().Trim('"'));
                    }
                    else if (key.Contains("name"))
                    {
                        protocol.ProtocolName = d[key].Trim().Trim('"');
                    }
                    else if (key.Contains("parameter"))
                    {
                        var i = Convert.ToInt32(d[key].Trim().Trim('"'));
                        protocol.parameter = ParseParameter(dic, i);
                    }
                    else if (key.Contains("NodeNum"))
                    {
                        protocol.NodeNum = Convert.ToInt32(d[key].Trim().Trim('"'));
                    }
                    else if (key.Contains("cmdNum"))
                    {
                        protocol.CommandCount = Convert.ToInt32(d[key].Trim().Trim('"'));
                    }
                    else if (key.Contains("NodeMaxNum"))
                    {
                        protocol.NodeMaxNum = Convert.ToInt32(d[key].Trim().Trim('"'));
                    }
                    else if (key.Contains("cmdMaxNum"))
                    {
                        protocol.MaxCommandCount = Convert.ToInt32(d[key].Trim().Trim('"'));
                    }
                    else if (key.Contains("description"))
                    {
                        var i = Convert.ToInt32(d[key].Trim().Trim('"'));
                        protocol.Description = descriptions[i];
                    }
                }
                protocols.Add(protocolIndex, protocol);
                return protocol;
            }
            else
                return null;
        }

        /// <summary>
        /// Every key containing the letter "p" becomes a DataField through Parse, while keys such
        /// as index are skipped. A section with no such keys gives an empty field list.
        /// </summary>
        public Parameter ParseParameter(Dictionary<string, Dictionary<int, Dictionary<string, string>>> dic, int parameterIndex)
        {
            if (parameters.ContainsKey(parameterIndex))
            {
                return parameters[parameterIndex];
            }
            else if (dic["parameter"].ContainsKey(parameterIndex))
            {
                var para = new Parameter();
                para.index = parameterIndex;
                para.DataFields = new List<DataField>();
                var d = dic["parameter"][parameterIndex];
                foreach (var key in d.Keys)
                {
                    if (key.Contains("p"))
                    {
                        para.DataFields.Add(Parse(key, d[key]));
                    }
                }
                parameters.Add(parameterIndex, para);
                return para;
            }
            else
                return null;
        }

        /// <summary>
        /// Builds a Command per cmd section, keyed by its type number. The "type" test must precede
        /// the "p" test, because "type" contains a "p" and would otherwise be parsed as a data
        /// field.
        /// </summary>
        public void Parsecmd(Dictionary<string, Dictionary<int, Dictionary<string, string>>> dic)
        {
            foreach (var k in dic["cmd"].Keys)
            {
                var cm = new Command();
                cm.type = k;
                cm.pxs = new List<DataField>();
                var d = dic["cmd"][k];
                foreach (var key in d.Keys)
                {
                    if (key.Contains("name"))
                    {
                        cm.name = d[key].Trim().Trim('"');
                    }
                    else if (key.Contains("type"))
                    {
                        cm.type = Convert.ToInt32(d[key].Trim().Trim('"'));
                    }
                    else if (key.Contains("p"))
                    {
                        cm.pxs.Add(Parse(key, d[key]));
                    }
                }
                cmds.Add(k, cm);
            }
        }

        /// <summary>
        /// Mirrors Parsecmd for topic sections, filling the topics cache under each type number.
        /// </summary>
        public void ParseTopic(Dictionary<string, Dictionary<int, Dictionary<string, string>>> dic)
        {
            foreach (var k in dic["topic"].Keys)
            {
                var cm = new topic();
                cm.type = k;
                cm.pxs = new List<DataField>();
                var d = dic["topic"][k];
                foreach (var key in d.Keys)
                {
                    if (key.Contains("name"))
                    {
                        cm.name = d[key].Trim().Trim('"');
                    }
                    else if (key.Contains("type"))
                    {
                        cm.type = Convert.ToInt32(d[key].Trim().Trim('"'));
                    }
                    else if (key.Contains("p"))
                    {
                        cm.pxs.Add(Parse(key, d[key]));
                    }
                }
                topics.Add(k, cm);
            }
        }

        /// <summary>
        /// ParseFile files node data only under 0, so at most one Node is built. Keys with empty
        /// values, such as "p1 =", are skipped. DataFields is not created here, so Node must supply
        /// it.
        /// </summary>
        public void Parsenode(Dictionary<string, Dictionary<int, Dictionary<string, string>>> dic)
        {
            foreach (var k in dic["node"].Keys)
            {
                var d = dic["node"][k];
                var n = new Node();
                foreach (var key in d.Keys)
                {
                    var v = d[key];
                    if (!string.IsNullOrEmpty(v) && key.Contains("p"))
                    {
                        var p = Parse(key, v);
                        n.DataFields.Add(p);
                    }
                }
                nodes.Add(k, n);
            }
        }
    

        /// <summary>
        /// Reads a comma-separated field: type number, display name, value, min, max and
        /// description index, each trimmed of spaces and quotes. Only as many items are read as are
        /// present. For example, "2, \"Speed\", 10, 0, 100" sets type 2, showName Speed, a value of
        /// 10 read per type 2, min 0 and max 100.
        /// </summary>
        public DataField Parse(string name, string value)
        {
            DataField ret = new DataField();
            ret.name = name;
            var dataArray = value.Split(new char[] { ',' });
            // Split returns at least one element even for an empty string, so the type is always
            // read. An empty or non-numeric type throws FormatException.
            if (dataArray.Length > 0)
            {
                ret.type = Convert.ToInt32(dataArray[0].Trim().Trim('"'));
            }
            if (dataArray.Length > 1)
            {
                ret.showName = dataArray[1].Trim().Trim('"');
            }
            if (dataArray.Length > 2)
            {
                // The third item is read according to the type. Strings and IP text are kept as
                // text. Unsigned kinds are parsed as decimal, so 300 for a byte throws
                // OverflowException. A selection is split on spaces with empty pieces dropped, so
                // "a  b" gives ["a", "b"]. Other type numbers leave the value unset.
                switch (ret.type)
                {
                    case (int)px_type.STRING:
                        ret.string_value = dataArray[2].Trim().Trim('"');
                        break;
                    case (int)px_type.UNSIGNED_CHAR:
                        ret.unsigned_char_value = Convert.ToByte(dataArray[2].Trim().Trim('"'));
                        break;
                    case (int)px_type.UNSIGNED_SHORT:
                        ret.unsigned_short_value = Convert.ToUInt16(dataArray[2].Trim().Trim('"'));
                        break;
                    case (int)px_type.UNSIGNED_INT:
                        ret.unsigned_int_value = Convert.ToUInt32(dataArray[2].Trim().Trim('"'));
                        break;
                    case (int)px_type.IP:
                        ret.ip_value = dataArray[2].Trim().Trim('"');
                        break;
                    case (int)px_type.SELECTION:
                        ret.enum_value = new List<string>();
                        dataArray[2].Trim().Trim('"').Split(new char[] { ' ' }).ToList().ForEach(str =>
                        {
                            var ss = str.Trim().Trim('"');
                            if (!string.IsNullOrEmpty(ss))
                            {
                                ret.enum_value.Add(ss);
                            }
                        });
                        break;
                    default:
                        break;
                }
            }
            if (dataArray.Length > 3)
            {
                ret.min = Convert.ToInt32(dataArray[3].Trim().Trim('"'));
            }
            if (dataArray.Length > 4)
            {
                ret.max = Convert.ToInt32(dataArray[4].Trim().Trim('"'));
            }
            if (dataArray.Length > 5)
            {
                // The sixth item is resolved against the descriptions loaded by ParseDescription,
                // and an unknown index throws.
                var i = Convert.ToInt32(dataArray[5].Trim().Trim('"'));
                ret.Description = descriptions[i];
            }
            return ret;
        }

        /// <summary>
        /// Stores each description section's text under its index, with quotes removed. A section
        /// lacking a text entry, or an index already cached, makes the call throw.
        /// </summary>
        public void ParseDescription(Dictionary<string, Dictionary<int, Dictionary<string, string>>> dic)
        {
            foreach (var k in dic["description"])
            {
                descriptions.Add(k.Key, dic["description"][k.Key]["text"].Trim().Trim('"'));
            }
        }
    }
}
