/*
 * Tests for CONF template parsing, the device tree, the download byte layout, password handling,
 * change tracking and JSON projects. Template() parses the Gateway.dds file beside the test binary
 * and fills the static TemplateService lists that the factory methods read, so each test calls it
 * before using the factories. Filled builds an edited device. Download turns a device into a
 * header block followed by one block per port, and the round-trip tests compare those block lists
 * byte for byte. Because TemplateService is static, every reload replaces what earlier tests put
 * there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CONF;
using CONF.Services;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    public class ConfTests
    {
        /// <summary>
        /// The template is looked up in the test output directory, so it must be copied there.
        /// </summary>
        private static readonly string TemplatePath = Path.Combine(AppContext.BaseDirectory, "Gateway.dds");

        /// <summary>
        /// Loads the shipped template as MainWindow.LoadTemplate does.
        /// </summary>
        private static Device Template()
        {
            var parser = new ParseHelper();
            var device = parser.Parse(TemplatePath);
            // The factory calls below read these statics, so they must be set after every parse.
            TemplateService.Cmds = parser.Cmds;
            TemplateService.nodes = parser.Nodes;
            TemplateService.Topics = parser.Topics;
            return device;
        }

        /// <summary>
        /// A template device with one node holding every command (as Insert adds them), edited values,
        /// a password and, if asked, one topic on the type-6 protocol.
        /// </summary>
        private static Device Filled(bool withTopic)
        {
            var device = Template();
            // These edits move values away from the template defaults, so a round trip that lost
            // them would produce different bytes.
            device.SetPassword("1234");
            device.Children[0]._interface.parameter.DataFields[0].selected_value = 3;
            device.Children[1]._interface.parameter.DataFields[0].ip_value = "10.1.2.3";
            var rtu = device.Children[0].protocol[0];
            var node = TemplateService.CreateNode();
            node.DataFields[0].unsigned_char_value = 7;
            // The node is linked to its protocol by hand; the change-tracking test relies on these
            // links.
            node.Parent = rtu;
            node.MonitorParent = rtu;
            foreach (var template in TemplateService.Cmds)
            {
                // Each command is recreated from its function code in field 0, and field 1 gets
                // 300 + type (305 for type 5), so every command carries a distinct value.
                var cmd = TemplateService.CreateCmdByFuncCode(template.pxs[0].unsigned_char_value);
                cmd.pxs[1].unsigned_short_value = (ushort)(300 + cmd.type);
                cmd.Parent = node;
                cmd.MonitorParent = node;
                node.Commands.Add(cmd);
            }
            rtu.nodes.Add(node);
            var mqtt = device.Children[1].protocol[0];
            mqtt.parameter.DataFields[0].string_value = "客户端";
            if (withTopic)
            {
                var topic = TemplateService.CreateTopicByType(0);
                topic.pxs[0].string_value = "a/b";
                topic.pxs[2].unsigned_short_value = 5000;
                topic.Parent = mqtt;
                topic.MonitorParent = mqtt;
                mqtt.topics.Add(topic);
            }
            else
            {
                // The round-trip test expects this null list to produce the same bytes as the
                // empty list parsed back into the target.
                mqtt.topics = null;
            }
            return device;
        }

        private static List<byte[]> Download(Device device)
        {
            // Block 0 is the device header, followed by the ports in Children order, matching the
            // order the tests parse them back in.
            return new[] { device.GetBytes() }.Concat(device.Children.Select(port => port.GetBytes())).ToList();
        }

        [Fact]
        public void TemplateParsesIntoTheDeviceTree()
        {
            var device = Template();
            Assert.Equal(new[] { 0, 1 }, device.Children.Select(p => p.index));
            // 0x14 is 20 bytes; Size must equal the actual length of GetBytes.
            Assert.Equal((uint)0x14, device.Size);
            Assert.Equal(device.GetBytes().Length, (int)device.Size);
            Assert.Equal("RS485", device.Children[0]._interface.InterfaceName);
            // Upload and import work on clones of the device.
            var clone = (Device)device.Clone();
            Assert.Equal("RS485串行接口", clone.Children[0]._interface.Description);
            Assert.Equal("Modbus RTU 主站，轮询各从站节点的指令", clone.Children[0].protocol[0].Description);
            var rtu = device.Children[0].protocol[0];
            Assert.Equal(0, rtu.Kind);
            Assert.Equal(32, rtu.NodeMaxNum);
            Assert.Equal(128, rtu.MaxCommandCount);
            Assert.Equal(6, device.Children[1].protocol[0].Kind);
            Assert.Equal(1, TemplateService.CreateNode().DataFields[0].type);
            // The template defines exactly command types 0 to 7, each with its own function code
            // in field 0.
            Assert.Equal(Enumerable.Range(0, 8), TemplateService.Cmds.Select(c => c.type).OrderBy(t => t));
            Assert.All(TemplateService.Cmds, c => Assert.Equal("功能码", c.pxs[0].showName));
            Assert.Equal(8, TemplateService.Cmds.Select(c => c.pxs[0].unsigned_char_value).Distinct().Count());
            Assert.Equal("发布主题", TemplateService.CreateTopicByType(0).name);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DownloadBytesParseBackIntoATemplateDevice(bool withTopic)
        {
            var device = Filled(withTopic);
            var blocks = Download(device);
            // Upload over serial parses into a clone of the open device; one without topics must
            // lose the topics of the open device.
            var target = (Device)(withTopic ? Template() : Filled(true)).Clone();
            int offset = 0;
            // Every block is parsed from offset 0 and must be consumed exactly, with no bytes left
            // over or missing.
            Assert.True(target.Parse(blocks[0], ref offset));
            for (int i = 0; i < target.Children.Count; i++)
            {
                offset = 0;
                Assert.True(target.Children[i].Parse(blocks[i + 1], ref offset));
                Assert.Equal(blocks[i + 1].Length, offset);
            }
            // Equal downloads show that every edited value survived the round trip; the last
            // assertion checks the same for a clone.
            Assert.Equal(Download(device), Download(target));
            Assert.True(target.ValidPassword("1234"));
            Assert.Equal(8, target.Children[0].protocol[0].nodes[0].Commands.Count);
            Assert.Equal(withTopic ? "a/b" : null, target.Children[1].protocol[0].topics.FirstOrDefault()?.pxs[0].string_value);
            Assert.Equal(Download(device), Download((Device)device.Clone()));
        }

        [Fact]
        public void CloneKeepsTheParameterDescription()
        {
            var device = Template();
            device.Children[0]._interface.parameter.Description = "串口参数";
            var clone = (Device)device.Clone();
            Assert.Equal("串口参数", clone.Children[0]._interface.parameter.Description);
        }

        [Fact]
        public void PasswordIsStoredHashedAndValidated()
        {
            var device = Template();
            Assert.False(device.NeedPassword);
            device.SetPassword("1234");
            Assert.True(device.NeedPassword);
            // Password holds the MD5 digest of the text, never the text itself.
            Assert.Equal(Utils.ComputeMd5("1234"), device.Password);
            Assert.True(device.ValidPassword("1234"));
            Assert.False(device.ValidPassword("4321"));
        }

        [Fact]
        public void AnEditDeepInTheTreeMarksTheDeviceChanged()
        {
            var device = Filled(true);
            // Three edits at different depths (interface parameter, command field, topic field)
            // each must set DataChanged on the device.
            device.DataChanged = false;
            device.Children[0]._interface.parameter.DataFields[1].selected_value = 2;
            Assert.True(device.DataChanged);
            device.DataChanged = false;
            device.Children[0].protocol[0].nodes[0].Commands[3].pxs[2].unsigned_short_value = 9;
            Assert.True(device.DataChanged);
            device.DataChanged = false;
            device.Children[1].protocol[0].topics[0].pxs[1].unsigned_char_value = 1;
            Assert.True(device.DataChanged);
        }

        [Fact]
        public void ProjectJsonRoundTrips()
        {
            var device = Filled(true);
            // Devices and the three template lists are serialized together, and
            // DeserializeAnonymousType reads them back in the same shape.
            var json = JsonConvert.SerializeObject(new { Devices = new[] { device }, Nodes = TemplateService.nodes, Cmds = TemplateService.Cmds, Topics = TemplateService.Topics });
            var back = JsonConvert.DeserializeAnonymousType(json, new { Devices = new List<Device>(), Nodes = new List<Node>(), Cmds = new List<Command>(), Topics = new List<topic>() });
            Assert.Equal(Download(device), Download(back.Devices[0]));
            Assert.Equal(device.Description, back.Devices[0].Description);
            Assert.Equal(8, back.Cmds.Count);
            // Editing a deserialized topic still marks its device changed, so the links that JSON
            // ignores are rebuilt on load.
            back.Devices[0].DataChanged = false;
            back.Devices[0].Children[1].protocol[0].topics[0].pxs[0].string_value = "c";
            Assert.True(back.Devices[0].DataChanged);
        }

        [Fact]
        public void ImportMergesRowsWhoseNodeFieldsAreEqual()
        {
            Template();
            var a = TemplateService.CreateNode();
            var b = TemplateService.CreateNode();
            // Node equality compares field values: two fresh nodes are equal until field 0 becomes
            // 9.
            Assert.True(a.Equals(b));
            b.DataFields[0].unsigned_char_value = 9;
            Assert.False(a.Equals(b));
        }

        [Theory]
        [InlineData(3)]
        [InlineData(7)]
        public void DeviceBlockOfAnotherConfigurationIsRefused(int index)
        {
            var data = Template().GetBytes();
            // Flipping bit 0x40 at header index 3 or 7 makes Parse return false rather than throw.
            data[index] ^= 0x40;
            int offset = 0;
            Assert.False(Template().Parse(data, ref offset));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(-1)]
        public void TruncatedPortDataIsRefused(int cut)
        {
            var data = Filled(true).Children[0].GetBytes();
            int offset = 0;
            // A cut of 1 keeps only the first byte, and -1 drops the last byte; either way Parse
            // returns false.
            Assert.False(Template().Children[0].Parse(data.Take(cut > 0 ? cut : data.Length + cut).ToArray(), ref offset));
        }

        [Theory]
        [InlineData(0, 3)]
        [InlineData(1, 1)]
        public void UnknownFunctionCodeIsRefused(int index, int skip)
        {
            var port = Filled(true).Children[index];
            var data = port.GetBytes();
            // interface and protocol parameters, then node count, station address, command count
            // before a function code, or the topic count before a topic type
            data[port._interface.GetBytes().Length + port.protocol[0].parameter.GetBytes().Length + skip] = 0x63;
            int offset = 0;
            Assert.False(Template().Children[index].Parse(data, ref offset));
        }

        [Fact]
        public void TemplateWithAFrameSectionParses()
        {
            var path = Path.GetTempFileName();
            // An appended [frame] section must parse without adding ports, leaving two children.
            File.WriteAllText(path, File.ReadAllText(TemplatePath) + "\n[frame]\ntype=1\n");
            try
            {
                Assert.Equal(2, new ParseHelper().Parse(path).Children.Count);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void TemplateWithAMissingDescriptionIsRefused()
        {
            var path = Path.GetTempFileName();
            // The description key points at an entry the file never defines, so parsing throws
            // KeyNotFoundException.
            File.WriteAllText(path, "[base]\ndevice_name=\"x\"\ndescription=99\n");
            try
            {
                Assert.Throws<KeyNotFoundException>(() => new ParseHelper().Parse(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void NotifiableValueTakesItsFirstReference()
        {
            var value = new NotifiableValue<string>();
            // A value set on a fresh instance must read back unchanged.
            value.Value = "a";
            Assert.Equal("a", value.Value);
        }
    }
}
