/*
 * Writes the configuration tree (root, components, nodes, groups, exchanges, frames and
 * parameters) to a stream as a flat run of 4-byte type tags, parameter values and Int32 counts,
 * and reads it back from a byte array. Each writer emits its own tag and parameters, then a count
 * and its children, and recurses. The matching loader reads in the same order. Loaders pass one
 * shared ref index down the recursion; each copies it to a local and writes it back at the end.
 * Some loaders build a new object from the predefined template for the tag; others fill an object
 * the caller already holds after checking its tag. The last part holds the byte helpers:
 * little-endian conversion, field sizes, fixed 32-byte ASCII names and dotted IPv4 conversion.
 */
using AnybusConfig.Model;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;

namespace AnybusConfig
{
    /// <summary>
    /// Binary save and load for the project tree. Every multi-byte value is written little-endian,
    /// whatever the host byte order.
    /// </summary>
    public static class ExtendMethods
    {
        public static void SaveToStream(this Parameter para, Stream stream)
        {
            // Each parameter is written as a 4-byte type tag followed by its value; the loader
            // checks that tag against the expected type.
            stream.Write(para.Type.ToArray(), 0, para.Type.Sizeof());
            // Each case writes the same bytes that the matching case in LoadFromData reads back,
            // so the two switches have to change together or every later field shifts.
            switch (para.Type)
            {
                case ParameterTypes.String:
                    {
                        // Encoding.UTF8.GetBytes throws on a null string, so a String parameter
                        // has to hold text, even empty, before it is saved.
                        var data = Encoding.UTF8.GetBytes(para.String);
                        // The length is one byte, so the UTF-8 form must be at most 255 bytes;
                        // longer text wraps the prefix and the stream can't be read back in step.
                        stream.WriteByte((byte)data.Length);
                        stream.Write(data, 0, data.Length);
                    }
                    break;

                case ParameterTypes.Byte:
                    stream.WriteByte(para.Byte);
                    break;

                case ParameterTypes.UInt16:
                    // These sizes are literal 2 and 4 instead of Sizeof calls, so they must stay
                    // equal to the advances in LoadFromData.
                    stream.Write(para.UInt16.ToArray(), 0, 2);
                    break;

                case ParameterTypes.UInt32:
                    stream.Write(para.UInt32.ToArray(), 0, 4);
                    break;

                case ParameterTypes.EnumIndex:
                    stream.Write(para.Index.ToArray(), 0, 4);
                    break;

                case ParameterTypes.IPAddress:
                    {
                        string buf = "0.0.0.0";
                        if (IPAddress.TryParse(para.IP, out IPAddress ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            buf = ip.ToString();

                        uint value = buf.ToIPValue();
                        stream.Write(value.ToArray(), 0, value.Sizeof());
                    }
                    break;

                default:
                    // The 4-byte tag has already gone into the stream when this throws, so the
                    // stream is left holding part of a record.
                    throw new NotSupportedException($"SaveToStream not support Parameters'type {para.Type}");
            }
        }

        /// <summary>
        /// A frame has no count of its own. On load, the frame template chosen by the tag sets how
        /// many parameters are read.
        /// </summary>
        public static void SaveToStream(this Frame frame, Stream stream)
        {
            stream.Write(frame.Type.ToArray(), 0, frame.Type.Sizeof());

            foreach(var para in frame.Parameters)
            {
                SaveToStream(para, stream);
            }
        }
        /// <summary>
        /// Layout is tag, parameters, Int32 frame count, then each frame. Both exchange loaders
        /// read it back in that order.
        /// </summary>
        public static void SaveToStream(this Exchange exchange, Stream stream)
        {
            stream.Write(exchange.Type.ToArray(), 0, exchange.Type.Sizeof());

            foreach (var para in exchange.Parameters)
            {
                SaveToStream(para, stream);
            }

            // The count is written even for predefined exchanges. There the loader does not use it
            // to build frames; it only compares it with the template's frame count.
            stream.Write(exchange.Frames.Count.ToArray(), 0, exchange.Frames.Count.Sizeof());
            foreach(var frame in exchange.Frames)
            {
                SaveToStream(frame, stream);
            }
        }
        /// <summary>
        /// A group writes no parameters, only its tag, an Int32 exchange count and the exchanges.
        /// </summary>
        public static void SaveToStream(this Group group, Stream stream)
        {
            stream.Write(group.Type.ToArray(), 0, group.Type.Sizeof());

            stream.Write(group.Exchanges.Count.ToArray(), 0, group.Exchanges.Count.Sizeof());
            foreach(var exchange in group.Exchanges)
            {
                SaveToStream(exchange, stream);
            }
        }
        /// <summary>
        /// Layout is tag, parameters, then children chosen by node type. A type other than the
        /// three below throws only after the tag and parameters are already written.
        /// </summary>
        public static void SaveToStream(this Node node, Stream stream)
        {
            stream.Write(node.Type.ToArray(), 0, node.Type.Sizeof());

            foreach(var para in node.Parameters)
            {
                SaveToStream(para, stream);
            }

            // Process-data nodes store groups, while broadcast and generic-data nodes store
            // exchanges; each list is preceded by an Int32 count.
            if (node.Type == NodeTypes.ProcessData)
            {
                stream.Write(node.Groups.Count.ToArray(), 0, node.Groups.Count.Sizeof());
                foreach (var group in node.Groups)
                {
                    SaveToStream(group, stream);
                }
            }
            else if (node.Type == NodeTypes.Broadcast)
            {
                stream.Write(node.Exchanges.Count.ToArray(), 0, node.Exchanges.Count.Sizeof());
                foreach (var exchange in node.Exchanges)
                {
                    SaveToStream(exchange, stream);
                }
            }
            else if (node.Type == NodeTypes.GenericData)
            {
                stream.Write(node.Exchanges.Count.ToArray(), 0, node.Exchanges.Count.Sizeof());
                foreach (var exchange in node.Exchanges)
                {
                    SaveToStream(exchange, stream);
                }
            }
            else
                throw new NotSupportedException($"SaveToStream not support node's type {node.Type}");
        }
        /// <summary>
        /// No type tag is written; the type is recovered on load from the field-bus device.
        /// </summary>
        public static void SaveToStream(this Profinet profinet, Stream stream)
        {
            foreach(var para in profinet.Parameters)
            {
                SaveToStream(para, stream);
            }
        }
        /// <summary>
        /// Layout is tag and parameters, then data that depends on the component type. A
        /// communicator writes nothing more.
        /// </summary>
        public static void SaveToStream(this Component component, Stream stream)
        {
            stream.Write(component.Type.ToArray(), 0, component.Type.Sizeof());
            foreach(var para in component.Parameters)
            {
                SaveToStream(para, stream);
            }

            // Field-bus components write their profinet parameters with no count, so the loader
            // must know how many profinets to expect.
            if(component.Type == ComponentTypes.FieldBus)
            {
                // No profinet count is written. The loaders rebuild one profinet from the selected
                // device and read that profinet's parameters, so the bytes here have to match that
                // single template.
                foreach(var profinet in component.Profinets)
                {
                    SaveToStream(profinet, stream);
                }
            }
            else if (component.Type == ComponentTypes.Communicator)
            {

            }
            else if (component.Type == ComponentTypes.ProcessDataSubNetwork)
            {
                // Both subnetwork kinds use the same layout: Int32 node count, then each node.
                stream.Write(component.Nodes.Count.ToArray(), 0, component.Nodes.Count.Sizeof());
                foreach (var node in component.Nodes)
                {
                    SaveToStream(node, stream);
                }
            }
            else if (component.Type == ComponentTypes.GenericDataSubNetwork)
            {
                stream.Write(component.Nodes.Count.ToArray(), 0, component.Nodes.Count.Sizeof());
                foreach (var node in component.Nodes)
                {
                    SaveToStream(node, stream);
                }
            }
        }
        /// <summary>
        /// The root writes no type tag, only an Int32 component count and then each component in
        /// list order.
        /// </summary>
        public static void SaveToStream(this Root root, Stream stream)
        {
            stream.Write(root.Components.Count.ToArray(), 0, root.Components.Count.Sizeof());
            foreach(var component in root.Components)
            {
                SaveToStream(component, stream);
            }
        }

        /// <summary>
        /// Fills a parameter that already exists. Its Type comes from the template and is checked
        /// against the tag in the stream before any value is read.
        /// </summary>
        public static void LoadFromData(this Parameter para, byte[] data, ref int startIndex)
        {
            var index = startIndex;
            var type = data.ToParameterType(index); index += type.Sizeof();
            // The model's parameter layout must match the stream; any drift throws here instead of
            // misreading the later fields.
            if (para.Type != type)
                throw new Exception($"Parameter's type not match: expect {para.Type}, but {type}");

            switch (type)
            {
                case ParameterTypes.String:
                    {
                        // The length is one byte, so at most 255 bytes are read. A length running
                        // past the end of data makes GetString throw, and startIndex stays where
                        // it was.
                        byte size = data[index++];
                        para.String = Encoding.UTF8.GetString(data, index, size);
                        index += size;
                    }
                    break;
                case ParameterTypes.Byte:
                    {
                        para.Byte = data[index++];
                    }
                    break;
                case ParameterTypes.UInt16:
                    {
                        para.UInt16 = data.ToUInt16(index);
                        index += 2;
                    }
                    break;
                case ParameterTypes.UInt32:
                    {
                        para.UInt32 = data.ToUInt32(index);
                        index += 4;
                    }
                    break;
                case ParameterTypes.EnumIndex:
                    {
                        // EnumIndex is read back as a signed Int32 from the same 4 bytes that
                        // SaveToStream wrote.
                        para.Index = data.ToInt32(index);
                        index += 4;
                    }
                    break;
                case ParameterTypes.IPAddress:
                    {
                        // Bytes 01 00 A8 C0 read as 0xC0A80001, which ToIPString turns into
                        // 192.168.0.1.
                        para.IP = data.ToUInt32(index).ToIPString();
                        index += 4;
                    }
                    break;
                default:
                    throw new NotSupportedException($"not support parameter's type {type}");
            }
            // The caller's index moves on only after the whole parameter is read, so a throw
            // leaves startIndex unchanged.
            startIndex = index;
        }

        /// <summary>
        /// Builds a new frame from the predefined template for the tag. The template's parameter
        /// list decides how many parameters are read.
        /// </summary>
        public static Frame LoadFrameFromData(this byte[] data, ref int startIndex)
        {
            var index = startIndex;
            var type = data.ToFrameType(index); index += type.Sizeof();
            var frame = PredefineObjects.Predefined.CreateFrame(type);

            foreach(var para in frame.Parameters)
            {
                para.LoadFromData(data, ref index);
            }

            startIndex = index;
            return frame;
        }
        /// <summary>
        /// Fills an existing frame in place, such as one inside a predefined exchange. A different
        /// tag throws instead of replacing the frame.
        /// </summary>
        public static void LoadFrameFromData(this Frame frame, byte[] data, ref int startIndex)
        {
            var index = startIndex;
            var type = data.ToFrameType(index); index += type.Sizeof();
            if (type != frame.Type)
                throw new Exception($"frame's type error: expect {frame.Type}, but {type}");

            foreach(var para in frame.Parameters)
            {
                para.LoadFromData(data, ref index);
            }

            startIndex = index;
        }

        /// <summary>
        /// Builds a new exchange from the template for the tag, then reads its parameters and
        /// frames.
        /// </summary>
        public static Exchange LoadExchangeFromData(this byte[] data, ref int startIndex)
        {
            var index = startIndex;
            var type = data.ToExchangeType(index); index += type.Sizeof();
            var exchange = PredefineObjects.Predefined.CreateExchange(type);

            foreach(var para in exchange.Parameters)
            {
                para.LoadFromData(data, ref index);
            }
            // The frame count is read for both branches. Which branch runs depends on the
            // template's IsPredefined flag, not on the stream.
            int count = data.ToInt32(index); index += 4;

            // Predefined exchanges already hold their frames, so the stream must carry exactly
            // that many and they are filled in place. Other exchanges get their frames built from
            // the stream.
            if(!exchange.IsPredefined)
            {
                // Frames built here get Parent set to this exchange, so they link back to it.
                for(int i = 0; i < count; i++)
                {
                    var frame = data.LoadFrameFromData(ref index);
                    frame.Parent = exchange;
                    exchange.Frames.Add(frame);
                }
            }
            else
            {
                // A different count means the template and the saved data no longer agree, so the
                // load stops here instead of pairing frames wrongly.
                if(count != exchange.Frames.Count)
                    throw new Exception($"frames' count do not match: expect {exchange.Frames.Count} but {count}");

                foreach(var frame in exchange.Frames)
                {
                    frame.LoadFrameFromData(data, ref index);
                }
            }


            startIndex = index;
            return exchange;
        }
        /// <summary>
        /// Fills an exchange in place. LoadGroupFromData uses this for the exchanges a predefined
        /// group already holds.
        /// </summary>
        public static void LoadExchangeFromData(this Exchange exchange, byte[] data, ref int startIndex)
        {
            var index = startIndex;
            var type = data.ToExchangeType(index); index += type.Sizeof();

            if(exchange.Type != type)
                throw new Exception($"exchange's type not match: expect {exchange.Type}, but {type}");

            foreach (var para in exchange.Parameters)
            {
                para.LoadFromData(data, ref index);
            }
            int count = data.ToInt32(index); index += 4;

            // Frames read here are added to whatever Frames already holds, so an exchange that is
            // not empty keeps its old frames ahead of the loaded ones.
            if(!exchange.IsPredefined)
            {
                for (int i = 0; i < count; i++)
                {
                    var frame = data.LoadFrameFromData(ref index);
                    frame.Parent = exchange;
                    exchange.Frames.Add(frame);
                }
            }
            else
            {
                if (count != exchange.Frames.Count)
                    throw new Exception($"exchange's frames' count not match: expect {exchange.Frames.Count} but {count}");

                foreach(var frame in exchange.Frames)
                {
                    frame.LoadFrameFromData(data, ref index);
                }
            }

            startIndex = index;
        }

        /// <summary>
        /// A group has no parameters. The stream holds the tag, then an Int32 exchange count, then
        /// the exchanges.
        /// </summary>
        public static Group LoadGroupFromData(this byte[] data, ref int startIndex)
        {
            var index = startIndex;
            var type = data.ToGroupType(index); index += type.Sizeof();
            var group = PredefineObjects.Predefined.CreateGroup(type);

            int count = data.ToInt32(index); index += 4;

            // Predefined groups keep their exchanges and must match the saved count exactly. Other
            // groups build their exchanges from the stream.
            if(!group.IsPredefined)
            {
                for (int i = 0; i < count; i++)
                {
                    var exchange = data.LoadExchangeFromData(ref index);
                    // Exchanges under a group are linked through ParentGroup. Exchanges loaded
                    // directly under a node use ParentNode instead.
                    exchange.ParentGroup = group;
                    group.Exchanges.Add(exchange);
                }
            }
            else
            {
                if (group.Exchanges.Count != count)
                    throw new Exception($"group's exchanges' count not match: expect {group.Exchanges.Count} but {count}");

                foreach(var exchange in group.Exchanges)
                {
                    exchange.LoadExchangeFromData(data, ref index);
                }
            }

            startIndex = index;
            return group;
        }

        /// <summary>
        /// Builds a node from the template for its tag. A node type other than the three handled
        /// reads only its parameters and no children.
        /// </summary>
        public static Node LoadNodeFromData(this byte[] data, ref int startIndex)
        {
            var index = startIndex;
            var type = data.ToNodeType(index); index += type.Sizeof();
            var node = PredefineObjects.Predefined.CreateNode(type);

            foreach(var para in node.Parameters)
            {
                para.LoadFromData(data, ref index);
            }

            if(type == NodeTypes.ProcessData)
            {
                // Each count is read inside its branch because only these node types wrote one.
                int count = data.ToInt32(index); index += 4;
                for(int i = 0; i < count; i++)
                {
                    var group = data.LoadGroupFromData(ref index);
                    group.Parent = node;
                    node.Groups.Add(group);
                }
            }
            else if(type == NodeTypes.Broadcast)
            {
                int count = data.ToInt32(index); index += 4;
                for(int i = 0; i < count; i++)
                {
                    var exchange = data.LoadExchangeFromData(ref index);
                    exchange.ParentNode = node;
                    node.Exchanges.Add(exchange);
                }
            }
            else if(type == NodeTypes.GenericData)
            {
                int count = data.ToInt32(index); index += 4;
                for(int i = 0; i < count; i++)
                {
                    var exchange = data.LoadExchangeFromData(ref index);
                    exchange.ParentNode = node;
                    node.Exchanges.Add(exchange);
                }
            }


            startIndex = index;
            return node;
        }

        /// <summary>
        /// Builds a new component chosen by its tag. A tag that matches no branch returns null,
        /// with startIndex moved only past the tag.
        /// </summary>
        public static Component LoadComponentFromData(this byte[] data, ref int startIndex)
        {
            int index = startIndex;
            var type = data.ToComponentType(index); index += type.Sizeof();
            Component component = null;

            if(type == ComponentTypes.FieldBus)
            {
                component = PredefineObjects.Predefined.CreateFieldBus();
                // Only the first parameter is read at this point, because it selects the device,
                // and the device decides which profinet template the following bytes fill.
                component.Parameters[0].LoadFromData(data, ref index);
                // The device is looked up by the text of the selected enum item, so the first
                // parameter must be an EnumIndex whose Index is in range.
                component.Device = PredefineObjects.Predefined.GetDeviceByName(component.Parameters[0].Items[component.Parameters[0].Index]);

                // Any existing profinets are replaced by one built for this device, matching the
                // single profinet the writer's bytes describe.
                var profinet = PredefineObjects.Predefined.CreateProfinet(component.Device.ProfinetType);
                component.Profinets.Clear();
                component.Profinets.Add(profinet);
                foreach(var para in profinet.Parameters)
                {
                    para.LoadFromData(data, ref index);
                }
            }
            else if(type == ComponentTypes.Communicator)
            {
                component = PredefineObjects.Predefined.CreateCommunicator();
                foreach(var para in component.Parameters)
                {
                    para.LoadFromData(data, ref index);
                }
            }
            else if(type == ComponentTypes.ProcessDataSubNetwork)
            {
                component = PredefineObjects.Predefined.CreateSubNetwork(SubNetworkTypes.GenericDataSubNetwork);

                foreach(var para in component.Parameters)
                {
                    para.LoadFromData(data, ref index);
                }

                // Nodes follow the subnetwork's parameters as an Int32 count. Each node is built
                // from its own tag and linked back through Parent.
                int count = data.ToInt32(index); index += 4;
                for(int i = 0; i < count; i++)
                {
                    var node = data.LoadNodeFromData(ref index);
                    node.Parent = component;
                    component.Nodes.Add(node);
                }
            }
            else if(type == ComponentTypes.GenericDataSubNetwork)
            {
                component = PredefineObjects.Predefined.CreateSubNetwork(SubNetworkTypes.ABCCMSubNetwork);

                foreach (var para in component.Parameters)
                {
                    para.LoadFromData(data, ref index);
                }

                int count = data.ToInt32(index); index += 4;
                for (int i = 0; i < count; i++)
                {
                    var node = data.LoadNodeFromData(ref index);
                    node.Parent = component;
                    component.Nodes.Add(node);
                }
            }

            startIndex = index;
            return component;
        }
        /// <summary>
        /// Fills a component that already exists. LoadRootFromData uses it for the communicator and
        /// for each subnet. A tag that differs from component.Type throws before anything is read.
        /// </summary>
        public static void LoadComponentFromData(this Component component, byte[] data, ref int startIndex)
        {
            int index = startIndex;
            var type = data.ToComponentType(index); index += type.Sizeof();

            if (type != component.Type)
                throw new Exception($"component's type not match: expect {component.Type} but {type}");

            if(type == ComponentTypes.FieldBus)
            {
                foreach (var para in component.Parameters)
                {
                    para.LoadFromData(data, ref index);
                }


                // The profinet is rebuilt after the parameters load, because its type depends on
                // the device chosen in the first parameter.
                component.Profinets.Clear();
                // Items[Index] throws if the loaded Index is outside the item list. The device has
                // to be found by that name before its ProfinetType can be used.
                component.Device = PredefineObjects.Predefined.GetDeviceByName(component.Parameters[0].Items[component.Parameters[0].Index]);
                component.Profinets.Add(PredefineObjects.Predefined.CreateProfinet(component.Device.ProfinetType));
                foreach (var profinet in component.Profinets)
                {
                    foreach (var para in profinet.Parameters)
                    {
                        para.LoadFromData(data, ref index);
                    }
                }
            }
            else if(type == ComponentTypes.Communicator)
            {
                foreach ( var para in component.Parameters)
                {
                    para.LoadFromData(data, ref index);
                }
            }
            else if(type == ComponentTypes.ProcessDataSubNetwork)
            {
                foreach(var para in component.Parameters)
                {
                    para.LoadFromData(data, ref index);
                }

                // Nodes are added after any nodes the component already holds. The templates that
                // LoadRootFromData passes in start from CreateSubNetwork.
                int count = data.ToInt32(index); index += 4;
                for(int i = 0; i < count; i++)
                {
                    var node = data.LoadNodeFromData(ref index);
                    node.Parent = component;
                    component.Nodes.Add(node);
                }
            }
            else if(type == ComponentTypes.GenericDataSubNetwork)
            {
                foreach(var para in component.Parameters)
                {
                    para.LoadFromData(data, ref index);
                }

                int count = data.ToInt32(index); index += 4;
                for(int i = 0; i < count; i++)
                {
                    var node = data.LoadNodeFromData(ref index);
                    node.Parent = component;
                    component.Nodes.Add(node);
                }
            }

            startIndex = index;
        }

        /// <summary>
        /// Expects one whole project starting at byte 0: a leading count, the field bus, the
        /// communicator, then one subnet per subnet of the loaded device.
        /// </summary>
        public static Root LoadRootFromData(this byte[] data)
        {
            int index = 0;
            int count = data.ToInt32(index); index += 4;
            // The root's text is looked up in the running application's resources. FindResource
            // throws if the key is missing, so the load needs Application.Current.
            Root root = new Root()
            {
                Text = Application.Current.FindResource("Uploaded Project") as string
            };

            // The first component is read as whatever its tag says. Its Device is then used for
            // the subnet count below, so this component has to be a field bus.
            var bus = LoadComponentFromData(data, ref index);
            bus.Parent = root;
            root.Components.Add(bus);

            // The communicator template is added first so it sits at index 1, where the subnet
            // choice below reads its third parameter.
            root.Components.Add(PredefineObjects.Predefined.CreateCommunicator());
            // The communicator is filled in place from the stream, so its parameter list must
            // match the saved order exactly.
            LoadComponentFromData(root.Components[1], data, ref index);

            // The subnet count comes from the loaded device, not from the stream; the leading
            // count read above is not used to drive this loop.
            for(int i = 0; i < bus.Device.Subnets.Count; i++)
            {
                // The communicator's Protocol Mode picks the subnet template, as on upload.
                var subnet = PredefineObjects.Predefined.CreateSubNetwork(root.Components[1].Parameters[2].Index == 0 ? SubNetworkTypes.GenericDataSubNetwork : SubNetworkTypes.ABCCMSubNetwork);
                // Each subnet template is filled in place, so the stored tag has to match the type
                // that Protocol Mode chose, or this throws.
                subnet.LoadComponentFromData(data, ref index);
                subnet.Parent = root;
                root.Components.Add(subnet);
            }

            return root;
        }

        /// <summary>
        /// Each overload returns the bytes low byte first. For example 1 gives 01 00 00 00, and
        /// each enum is written as its Int32 value in 4 bytes.
        /// </summary>
        public static byte[] ToArray(this int value) => Endian(BitConverter.GetBytes(value));
        public static byte[] ToArray(this uint value) => Endian(BitConverter.GetBytes(value));
        public static byte[] ToArray(this short value) => Endian(BitConverter.GetBytes(value));
        public static byte[] ToArray(this ushort value) => Endian(BitConverter.GetBytes(value));
        /// <summary>
        /// A byte has no order to fix, so it is wrapped in a one-element array.
        /// </summary>
        public static byte[] ToArray(this byte value) => new byte[] { value };
        public static byte[] ToArray(this ExchangeTypes type) => ((int)type).ToArray();
        public static byte[] ToArray(this NodeTypes type) => ((int)type).ToArray();
        public static byte[] ToArray(this ComponentTypes type) => ((int)type).ToArray();
        public static byte[] ToArray(this ParameterTypes type) => ((int)type).ToArray();
        public static byte[] ToArray(this GroupTypes type) => ((int)type).ToArray();
        public static byte[] ToArray(this FrameTypes type) => ((int)type).ToArray();

        /// <summary>
        /// Endian reverses the caller's array in place on big-endian hosts, so the source buffer is
        /// changed by the read.
        /// </summary>
        public static int ToInt32(this byte[] data, int startIndex) => BitConverter.ToInt32(Endian(data, startIndex, 4), startIndex);
        /// <summary>
        /// These readers read from startIndex in the caller's array and do not advance any index;
        /// callers add the size themselves.
        /// </summary>
        public static uint ToUInt32(this byte[] data, int startIndex) => BitConverter.ToUInt32(Endian(data, startIndex, 4), startIndex);
        public static short ToInt16(this byte[] data, int startIndex) => BitConverter.ToInt16(Endian(data, startIndex, 2), startIndex);
        public static ushort ToUInt16(this byte[] data, int startIndex) => BitConverter.ToUInt16(Endian(data, startIndex, 2), startIndex);
        /// <summary>
        /// The enum readers cast without checking that the value is defined. An unknown tag is only
        /// caught later, when a template or switch rejects it.
        /// </summary>
        public static FrameTypes ToFrameType(this byte[] data, int startIndex) => (FrameTypes)data.ToInt32(startIndex);
        public static GroupTypes ToGroupType(this byte[] data, int startIndex) => (GroupTypes)data.ToInt32(startIndex);
        public static ParameterTypes ToParameterType(this byte[] data, int startIndex) => (ParameterTypes)data.ToInt32(startIndex);
        public static ComponentTypes ToComponentType(this byte[] data, int startIndex) => (ComponentTypes)data.ToInt32(startIndex);
        public static NodeTypes ToNodeType(this byte[] data, int startIndex) => (NodeTypes)data.ToInt32(startIndex);
        /// <summary>
        /// Exchange types are read as 2 bytes here but written as 4 by ToArray, so the reader does
        /// not advance by the same amount it reads.
        /// </summary>
        public static ExchangeTypes ToExchangeType(this byte[] data, int startIndex) => (ExchangeTypes)data.ToInt16(startIndex);

        /// <summary>
        /// Fixed 32-byte ASCII field with trailing NULs removed; the index always advances by 32.
        /// </summary>
        public static string ToUserName(this byte[] value, ref int startIndex)
        {
            string buf = Encoding.ASCII.GetString(value, startIndex, 32).TrimEnd('\0');
            startIndex += 32;
            return buf;
        }
        /// <summary>
        /// Same fixed 32-byte ASCII layout as ToUserName. GetString throws if fewer than 32 bytes
        /// remain after startIndex.
        /// </summary>
        public static string ToDevName(this byte[] value, ref int startIndex)
        {
            string buf = Encoding.ASCII.GetString(value, startIndex, 32).TrimEnd('\0');
            startIndex += 32;
            return buf;
        }
        /// <summary>
        /// Same fixed 32-byte layout as ToUserName and ToDevName.
        /// </summary>
        public static string ToVendorName(this byte[] value, ref int startIndex)
        {
            string buf = Encoding.ASCII.GetString(value, startIndex, 32).TrimEnd('\0');
            startIndex += 32;
            return buf;
        }
        /// <summary>
        /// Copies count bytes starting at index into a new array, so later changes to the result
        /// leave data untouched.
        /// </summary>
        public static byte[] ToArray(this byte[] data, int index, int count)
        {
            var buf = new byte[count];
            Array.Copy(data, index, buf, 0, count);
            return buf;
        }
        public static byte[] ToArray(this string value, int limitLength)
        {
            // Null is treated as empty, so ToArray(null, 8) gives eight zero bytes.
            value = value ?? "";
            var buf = Encoding.UTF8.GetBytes(value);
            // Pads with zeros or truncates to limitLength bytes, which can split a multi-byte
            // UTF-8 character.
            Array.Resize(ref buf, limitLength);
            return buf;
        }
        public static byte[] ToArray(this string value)
        {
            value = value ?? "";
            return Encoding.UTF8.GetBytes(value);
        }

        public static uint ToIPValue(this string value)
        {
            string[] array = value.Split('.');
            uint buf = 0;
            for (int i = 0; i < 4; i++)
            {
                buf |= (uint.Parse(array[i]) << (24 - i * 8));
            }

            return buf;
        }
        /// <summary>
        /// Inverse of ToIPValue: the high byte is the first octet, so 0x0A000001 gives 10.0.0.1.
        /// </summary>
        public static string ToIPString(this uint value) => $"{(value >> 24) & 0xFF}.{(value >> 16) & 0xFF}.{(value >> 8) & 0xFF}.{value & 0xFF}";

        /// <summary>
        /// Byte sizes of the wire fields. Enum types are counted as 4 bytes, and any other type
        /// throws.
        /// </summary>
        public static int Sizeof<T>(this T value)
        {
            if (value is byte)
                return 1;
            if (value is ushort || value is short)
                return 2;
            if (value is int || value is uint || value is FrameTypes || value is ExchangeTypes || value is NodeTypes || value is ComponentTypes || value is ParameterTypes || value is GroupTypes)
                return 4;

            throw new NotSupportedException($"{value.GetType().Name} not support Sizeof()");
        }

        /// <summary>
        /// BitConverter.GetBytes returns host byte order, so reversing on a big-endian host yields
        /// little-endian. On a little-endian host the array comes back unchanged.
        /// </summary>
        public static byte[] Endian(byte[] data)
        {
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(data);

            return data;
        }
        /// <summary>
        /// Reverses only data[startIndex..startIndex+count) in place, leaving the rest of the
        /// buffer as it was.
        /// </summary>
        public static byte[] Endian(byte[] data, int startIndex, int count)
        {
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(data, startIndex, count);

            return data;
        }
    }
}
