/*
 * xUnit tests for the MainViewModel enable rules and for the little-endian, IP, fixed-name and
 * type-tag helpers that lay out parameters and components. Theories feed whole scenarios as inline
 * rows. The layout facts save parameters or components to a MemoryStream, then compare the exact
 * bytes or load them back and check how far the read position moved. The WithField helper uses
 * reflection to put a value into a private field.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AnybusConfig;
using AnybusConfig.Model;
using Xunit;

namespace Tests
{
    // Only code that loads without WPF: MainViewModel's enable rules (its command bodies name
    // Application or a dialog, so they cannot be JIT-compiled here) and the binary helpers under
    // the .abcdata and download layout. Setting a parameter value raises DataChangeService (WPF),
    // so parameters here keep their default values or get one in the backing field.
    public class AnybusConfigViewModelTests
    {
        [Theory]
        [InlineData(false, true, "COM3", null, true)]
        [InlineData(true, true, "COM3", null, false)]
        [InlineData(false, true, "", "127.0.0.1", false)]
        [InlineData(false, false, null, "127.0.0.1", true)]
        [InlineData(false, false, "COM3", "256.0.0.1", false)]
        [InlineData(false, false, "COM3", "127.0.0", false)]
        public void DownloadAndUploadNeedAProjectAndAUsableLink(bool noProject, bool isCOM, string com, string ip, bool expected)
        {
            // Download and upload are expected to follow the same rule, so both are checked
            // against one value.
            var vm = new MainViewModel { Root = noProject ? null : new Root(), IsCOM = isCOM, ComName = com, IP = ip };
            Assert.Equal(expected, vm.CanCONFDownload());
            Assert.Equal(expected, vm.CanCONFUpload());
        }

        [Fact]
        public void SaveNeedsANewOrChangedProject_LanguageOnlyWithoutOne()
        {
            var vm = new MainViewModel();
            // Without a project, saving is off but switching language is allowed.
            Assert.False(vm.CanSaveProject());
            Assert.True(vm.EnglishCommand.CanExecute(null));
            vm.Root = new Root();
            Assert.True(vm.CanSaveProject());
            // Once a project is open, ChineseCommand can no longer execute.
            Assert.False(vm.ChineseCommand.CanExecute(null));
            vm.ProjectPath = "a.abcprj";
            // A pathless new project can be saved; one with a path needs DataChanged set first.
            Assert.False(vm.CanSaveProject());
            vm.DataChanged = true;
            Assert.True(vm.CanSaveProject());
        }
    }

    public class AnybusConfigLayoutTests
    {
        [Fact]
        public void NumbersAreLittleEndianAndReadAtAnOffset()
        {
            // Numbers are written low byte first: 0x12345678 becomes 78 56 34 12.
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, 0x12345678u.ToArray());
            Assert.Equal(new byte[] { 0x34, 0x12 }, ((ushort)0x1234).ToArray());
            var data = new byte[] { 0xFF, 0x78, 0x56, 0x34, 0x12 };
            // Reads start at index 1, past the 0xFF; ToUInt16 takes only 78 56, giving 0x5678.
            Assert.Equal(0x12345678u, data.ToUInt32(1));
            Assert.Equal(0x5678, data.ToUInt16(1));
        }

        [Fact]
        public void IPAddressIsOneBigEndianValue()
        {
            Assert.Equal(0xC0A80001u, "192.168.0.1".ToIPValue());
            Assert.Equal("192.168.0.1", 0xC0A80001u.ToIPString());
        }

        [Fact]
        public void NameFieldsAreFixed32Bytes()
        {
            // Each name is padded or cut to 32 bytes: the 40-character string keeps 32, so the two
            // names together fill 64 bytes.
            var field = "PNIO".ToArray(32).Concat("x".PadRight(40, 'y').ToArray(32)).ToArray();
            Assert.Equal(64, field.Length);
            int pos = 0;
            // ToDevName returns the text without padding but moves pos past the whole 32 bytes.
            Assert.Equal("PNIO", field.ToDevName(ref pos));
            Assert.Equal(32, pos);
            Assert.Equal(32, field.ToVendorName(ref pos).Length);
        }

        [Fact]
        public void TypeTagsAreFourBytesAndExchangeTypeReadsBack()
        {
            // Enum tags are 4 bytes wide; a string has no fixed size, so Sizeof throws
            // NotSupportedException.
            Assert.Equal(4, ComponentTypes.FieldBus.Sizeof());
            Assert.Equal(4, ExchangeTypes.Consume.ToArray().Length);
            Assert.Equal(ExchangeTypes.Consume, ExchangeTypes.Consume.ToArray().ToExchangeType(0));
            Assert.Throws<NotSupportedException>(() => "x".Sizeof());
        }

        // One stored tag per subnet kind: saved, downloaded, edited and built under different names.
        [Fact]
        public void SubnetNamesShareOneValue()
        {
            Assert.Equal(ComponentTypes.MasterSubNetwork, ComponentTypes.ProcessDataSubNetwork);
            Assert.Equal(ComponentTypes.ABCCMSubNetwork, ComponentTypes.DataExchange);
            Assert.Equal(ComponentTypes.MasterSubNetwork, ComponentTypes.ABCCMSubNetwork);
            Assert.Equal(SubNetworkTypes.RS232, SubNetworkTypes.GenericDataSubNetwork);
            Assert.Equal(SubNetworkTypes.RS485, SubNetworkTypes.ABCCMSubNetwork);
            // Master Mode (index 0) must pick SubNetworks[0], the master template.
            Assert.Equal(0, (int)SubNetworkTypes.GenericDataSubNetwork);
            Assert.Equal(NodeTypes.ProcessData, NodeTypes.Fieldbus);
            Assert.Equal(NodeTypes.Default, NodeTypes.ProcessData);
        }

        [Fact]
        public void ParameterWithoutAValidIPIsSavedAsZero()
        {
            var mem = new MemoryStream();
            // A default IP parameter writes its 4-byte type tag followed by four zero bytes.
            new Parameter { Type = ParameterTypes.IPAddress }.SaveToStream(mem);
            Assert.Equal(((int)ParameterTypes.IPAddress).ToArray().Concat(new byte[4]), mem.ToArray());
            // A type with no layout, such as 99, throws instead of writing.
            Assert.Throws<NotSupportedException>(() => new Parameter { Type = (ParameterTypes)99 }.SaveToStream(new MemoryStream()));
        }

        static Parameter WithField(ParameterTypes type, string field, string value)
        {
            var para = new Parameter { Type = type };
            // Writes the named private field through reflection, so the value arrives without
            // going through the property setter.
            typeof(Parameter).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(para, value);
            return para;
        }

        [Fact]
        public void ShortIPv4IsSavedAsItsValueAndIPv6AsZero()
        {
            var mem = new MemoryStream();
            // Both saves go to one stream as two 8-byte records, each a 4-byte tag and a 4-byte
            // value, so the values sit at offsets 4 and 12. "10.1" is stored as 0x0A000001, and
            // "::1" is not IPv4, so it is stored as 0.
            WithField(ParameterTypes.IPAddress, "ip", "10.1").SaveToStream(mem);
            WithField(ParameterTypes.IPAddress, "ip", "::1").SaveToStream(mem);
            Assert.Equal(0x0A000001u, mem.ToArray().ToUInt32(4));
            Assert.Equal(0u, mem.ToArray().ToUInt32(12));
        }

        // Loading the value the parameter already holds raises no DataChangeService.
        [Fact]
        public void NonAsciiStringLoadsBackUnchanged()
        {
            // A non-ASCII character checks that saving and loading use matching text encodings.
            var para = WithField(ParameterTypes.String, "_string", "Gerät");
            var mem = new MemoryStream();
            para.SaveToStream(mem);
            int pos = 0;
            para.LoadFromData(mem.ToArray(), ref pos);
            Assert.Equal("Gerät", para.String);
        }

        [Fact]
        public void ParameterOfAnotherTypeIsRefusedAndNothingIsConsumed()
        {
            var mem = new MemoryStream();
            new Parameter { Type = ParameterTypes.UInt16 }.SaveToStream(mem);
            int pos = 0;
            // The stored UInt16 tag does not match the UInt32 parameter, so loading fails and pos
            // stays at 0.
            Assert.ThrowsAny<Exception>(() => new Parameter { Type = ParameterTypes.UInt32 }.LoadFromData(mem.ToArray(), ref pos));
            Assert.Equal(0, pos);
        }

        [Fact]
        public void SubnetLayoutLoadsBackToItsEnd()
        {
            Component Make()
            {
                var c = new Component { Type = ComponentTypes.GenericDataSubNetwork };
                foreach (var t in new[] { ParameterTypes.EnumIndex, ParameterTypes.Byte, ParameterTypes.UInt16, ParameterTypes.UInt32 })
                    c.Parameters.Add(new Parameter { Type = t });
                return c;
            }
            var mem = new MemoryStream();
            Make().SaveToStream(mem);
            var data = mem.ToArray();
            // The 8, 5, 6 and 8 match the four parameters, each a 4-byte tag plus 4, 1, 2 or 4
            // value bytes for EnumIndex, Byte, UInt16 and UInt32; the two outer 4s belong to the
            // component, 35 bytes in all.
            Assert.Equal(4 + 8 + 5 + 6 + 8 + 4, data.Length);
            int pos = 0;
            Make().LoadComponentFromData(data, ref pos);
            // Loading into an identically built component must consume every byte, ending exactly
            // at the end.
            Assert.Equal(data.Length, pos);
            pos = 0;
            // A component of another type refuses the same data.
            Assert.ThrowsAny<Exception>(() => new Component { Type = ComponentTypes.Communicator }.LoadComponentFromData(data, ref pos));
        }
    }
}
