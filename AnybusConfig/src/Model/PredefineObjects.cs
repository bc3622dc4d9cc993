/*
 * Builds, once per process, one store of configuration templates: frame kinds, exchanges, function
 * groups, nodes, serial subnets, a communicator, a fieldbus, and devices and PROFINET settings
 * loaded from JSON files. The static constructor fills the lists in a fixed order, and later
 * entries are built from copies of earlier ones, so list positions must match the enum values that
 * the Create methods use as indexes. Callers get templates only through the Create methods, which
 * deep-copy through a JSON round trip. CreateRoot then combines a fieldbus, a communicator and one
 * subnet per device region into a new project.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Newtonsoft.Json;


namespace AnybusConfig.Model
{
    /// <summary>
    /// IsReference makes Json.NET write $id/$ref markers, so shared objects and Parent back-links
    /// survive the serialize/deserialize copies made by the Create* methods.
    /// </summary>
    [JsonObject(IsReference = true)]
    public class PredefineObjects
    {
        /// <summary>
        /// CreateFrame(FrameTypes) reads this list by position, so its order (Byte, Word, DWord,
        /// the three limits, Data, Variable Data Object, Checksum) is what makes each enum value
        /// reach the right frame kind.
        /// </summary>
        public IList<Frame> Frames
        {
            get
            {
                return frames;
            }
            set
            {
                frames = value;
            }
        }
        /// <summary>
        /// Indexed by (int)ExchangeTypes in CreateExchange and in the group templates, so a new
        /// exchange has to sit at the position its enum value names.
        /// </summary>
        public IList<Exchange> Exchanges
        {
            get
            {
                return exchanges;
            }
            set
            {
                exchanges = value;
            }
        }
        /// <summary>
        /// Lookups here go by Group.Type in CreateGroup, not by position, so the order of groups
        /// only decides which one wins when two share a type.
        /// </summary>
        public IList<Group> Groups
        {
            get
            {
                return groups;
            }
            set
            {
                groups = value;
            }
        }
        /// <summary>
        /// CreateNode(NodeTypes) reads position (int)type: Default at 0, Broadcast at 1 and
        /// GenericData at 2, in the order the static constructor adds them.
        /// </summary>
        public IList<Node> Nodes
        {
            get
            {
                return nodes;
            }
            set
            {
                nodes = value;
            }
        }
        /// <summary>
        /// Holds two subnet templates, master first and generic data second, which CreateSubNetwork
        /// indexes by (int)SubNetworkTypes.
        /// </summary>
        public IList<Component> SubNetworks
        {
            get
            {
                return subNetworks;
            }
            set
            {
                subNetworks = value;
            }
        }
        /// <summary>
        /// CreateCommunicator always copies element 0 of this list.
        /// </summary>
        public IList<Component> Communicators
        {
            get
            {
                return communicator;
            }
            set
            {
                communicator = value;
            }
        }
        /// <summary>
        /// CreateFieldBus copies element 0 and then rewrites its first parameter with device names.
        /// </summary>
        public IList<Component> FieldBuss
        {
            get
            {
                return fieldBuss;
            }
            set
            {
                fieldBuss = value;
            }
        }
        /// <summary>
        /// Filled by LoadDevicesFromFile, either with two built-in devices or by replacing the
        /// whole list with the parsed file; CreateFieldBus offers each device Name as a choice.
        /// </summary>
        public IList<Device> Devices
        {
            get
            {
                return devices;
            }
            set
            {
                devices = value;
            }
        }
        /// <summary>
        /// Matched by Profinet.Type in CreateProfinet, not by position, so entries may be in any
        /// order.
        /// </summary>
        public IList<Profinet> Profinets
        {
            get
            {
                return profinets;
            }
            set
            {
                profinets = value;
            }
        }
        /// <summary>
        /// Each list starts empty rather than null, so the static constructor can add to it at
        /// once; the setters can still swap in another list.
        /// </summary>
        IList<Frame> frames = new List<Frame>();
        IList<Exchange> exchanges = new List<Exchange>();
        IList<Group> groups = new List<Group>();
        IList<Node> nodes = new List<Node>();
        IList<Component> subNetworks = new List<Component>();
        IList<Component> communicator = new List<Component>();
        IList<Component> fieldBuss = new List<Component>();
        IList<Device> devices = new List<Device>();
        IList<Profinet> profinets = new List<Profinet>();
        /// <summary>
        /// Private constructor: the only instance comes from the static constructor and is
        /// published through Predefined.
        /// </summary>
        PredefineObjects()
        {
        }

        /// <summary>
        /// Template store for the whole program. Every Create* method hands out a deep copy of an
        /// entry here, never the entry itself, so user edits never reach the templates.
        /// </summary>
        public static PredefineObjects Predefined { get; private set; }
        /// <summary>
        /// Builds every template once, on first use of the type. Order matters throughout: list
        /// positions must line up with the enum values used as indexes in CreateFrame,
        /// CreateExchange, CreateNode and CreateSubNetwork.
        /// </summary>
        static PredefineObjects()
        {
            // Built through the private constructor and filled step by step; the static property
            // is assigned only once every built-in template is in place.
            var root = new PredefineObjects();

            #region predefine Frames

            #region Byte
            // Index 0 of Frames. Each frame kind carries its value in Parameters[0], which the
            // code further down writes to directly.
            var frame = new Frame()
            {
                Text = "Byte",
                Description = "Byte",
                Type = FrameTypes.ByteConst
            };

            // A constant frame has exactly one parameter. Code below relies on Parameters[0] being
            // this value.
            frame.Parameters.Add(new Parameter()
            {
                Text = "Value",
                Type = ParameterTypes.Byte,
                Byte = 0
            });

            root.Frames.Add(frame);
            #endregion

            #region Word
            // The variable name is reused for every frame kind. Only Type and Parameters decide
            // what each frame is.
            frame = new Frame()
            {
                Text = "Word",
                Description = "Word",
                Type = FrameTypes.WordConst
            };

            // A Word frame keeps its value in UInt16 and a DWord frame in UInt32; each Parameter
            // is given the Type that matches the value property set on it.
            frame.Parameters.Add(new Parameter()
            {
                Text = "Value",
                Type = ParameterTypes.UInt16,
                UInt16 = 0
            });

            root.Frames.Add(frame);

            #endregion

            #region DWord
            // Index 2 of Frames.
            frame = new Frame()
            {
                Text = "DWord",
                Description = "DWord",
                Type = FrameTypes.DWordConst
            };

            frame.Parameters.Add(new Parameter()
            {
                Text = "Value",
                Type = ParameterTypes.UInt32,
                UInt32 = 0
            });

            root.Frames.Add(frame);
            #endregion

            #region ByteLimit
            frame = new Frame()
            {
                Text = "Byte Limit",
                Description = "Byte Limit",
                Type = FrameTypes.ByteLimit
            };

            // Maximum is added before Minimum, so Parameters[0] is the maximum and Parameters[1]
            // the minimum.
            frame.Parameters.Add(new Parameter()
            {
                Text = "Maximum Value",
                Type = ParameterTypes.Byte,
                Byte = 0
            });

            frame.Parameters.Add(new Parameter()
            {
                Text = "Minimum Value",
                Type = ParameterTypes.Byte,
                Byte = 0
            });
            // Lands at index 3; the Word and DWord limits follow at 4 and 5, each with the same
            // maximum-then-minimum order.
            root.Frames.Add(frame);
            #endregion

            #region WordLimit
            frame = new Frame()
            {
                Text = "Word Limit",
                Description = "Word Limit",
                Type = FrameTypes.WordLimit
            };

            frame.Parameters.Add(new Parameter()
            {
                Text = "Maximum Value",
                Type = ParameterTypes.UInt16,
                UInt16 = 0
            });

            frame.Parameters.Add(new Parameter()
            {
                Text = "Minimum Value",
                Type = ParameterTypes.UInt16,
                UInt16 = 0
            });

            root.Frames.Add(frame);
            #endregion

            #region DWordLimit
            frame = new Frame()
            {
                Text = "DWord Limit",
                Description = "DWord Limit",
                Type = FrameTypes.DWordLimit
            };

            frame.Parameters.Add(new Parameter()
            {
                Text = "Maximum Value",
                Type = ParameterTypes.UInt32,
                UInt32 = 0
            });

            frame.Parameters.Add(new Parameter()
            {
                Text = "Minimum Value",
                Type = ParameterTypes.UInt32,
                UInt32 = 0
            });

            root.Frames.Add(frame);
            #endregion

            #region Data
            // Index 6 of Frames, the frame kind every group template uses for its payload.
            frame = new Frame()
            {
                Text = "Data",
                Description = "Data",
                Type = FrameTypes.Data
            };

            // Parameters[0] of a Data frame is the length and Parameters[1] the location. The
            // Write Single Coil template sets them by these indexes.
            frame.Parameters.Add(new Parameter()
            {
                Text = "Data Length",
                Type = ParameterTypes.UInt16,
                UInt16 = 1
            });

            frame.Parameters.Add(new Parameter()
            {
                Text = "Data Location",
                Type = ParameterTypes.UInt16,
                UInt16 = 0
            });

            // Index is an enum value used as a position in Items, so this list must stay in the
            // same order as ByteSwapTypes.
            frame.Parameters.Add(new Parameter()
            {
                Text = "Byte Swap",
                Index = (int)ByteSwapTypes.NoSwap,
                Type = ParameterTypes.EnumIndex,
                Items = new List<String>(new String[] {
                    "No Swapping",
                    "Swap 2 Bytes",
                    "Swap 4 Bytes Register",
                    "Swap 4 Bytes Little Endian"
                })

            });

            // A Data frame carries three parameters: length 1, location 0, no byte swap. Every
            // Data frame copied later starts from these values.
            root.Frames.Add(frame);

            #endregion

            #region VariableLengthData
            // Index 7 of Frames. Its parameter order differs from the Data frame, with location
            // first and maximum length second, so code that reads Parameters by position has to
            // check the frame Type first.
            frame = new Frame()
            {
                Text = "Variable Data Object",
                Description = "Variable Data Object",
                Type = FrameTypes.Variable
            };

            frame.Parameters.Add(new Parameter()
            {
                Text = "Data Location",
                Type = ParameterTypes.UInt16,
                UInt16 = 0
            });

            frame.Parameters.Add(new Parameter()
            {
                Text = "Maximum Data Length",
                Type = ParameterTypes.UInt16,
                UInt16 = 1
            });

            // Same four swap choices as the Data frame, here at Parameters[2].
            frame.Parameters.Add(new Parameter()
            {
                Text = "Byte Swap",
                Index = (int)ByteSwapTypes.NoSwap,
                Type = ParameterTypes.EnumIndex,
                Items = new List<String>(new String[] {
                    "No Swapping",
                    "Swap 2 Bytes",
                    "Swap 4 Bytes Register",
                    "Swap 4 Bytes Little Endian"
                })
            });

            frame.Parameters.Add(new Parameter()
            {
                Text = "End Character Value",
                Type = ParameterTypes.Byte,
                Byte = 0x00
            });

            // The Items order, Enabled then Disabled, must match FillUnusedBytesTypes, because
            // Index stores the enum value.
            frame.Parameters.Add(new Parameter()
            {
                Text = "Fill Unused Bytes",
                Index = (int)FillUnusedBytesTypes.Disabled,
                Type = ParameterTypes.EnumIndex,
                Items = new List<String>(new String[] {
                    "Enabled",
                    "Disabled",
                })
            });

            // Parameters[5], right after the Fill Unused Bytes choice at Parameters[4]; the Object
            // Delimiter that follows is the seventh and last parameter.
            frame.Parameters.Add(new Parameter()
            {
                Text = "Fillter Value",
                Type = ParameterTypes.Byte,
                Byte = 0x00
            });

            // Index 4 selects the fifth item, "No Character".
            frame.Parameters.Add(new Parameter()
            {
                Text = "Object Delimiter",
                Type = ParameterTypes.EnumIndex,
                Index = 4,
                Items = new List<String>(new String[] {
                    "Length Character",
                    "Length Character Visible",
                    "End Character",
                    "End Character Visible",
                    "No Character"
                })
            });
            root.Frames.Add(frame);
            #endregion

            #region Checksum
            // Index 8, the last frame kind; every group's query and response ends with a copy of
            // it.
            frame = new Frame()
            {
                Text = "Checksum",
                Type = FrameTypes.Checksum,
                Description = "Checksum"
            };

            // Parameters[0] of the Checksum frame, default 0; the error check type, the
            // combination and the representation follow at 1 to 3.
            frame.Parameters.Add(new Parameter()
            {
                Text = "Error Check Start Byte",
                UInt16 = 0,
                Type = ParameterTypes.UInt16
            });

            // Items order must match ErrorCheckTypes, because Index holds the enum value.
            frame.Parameters.Add(new Parameter()
            {
                Text = "Error Check Type",
                Type = ParameterTypes.EnumIndex,
                Index = (int)ErrorCheckTypes.CRC,
                Items = new List<String>(new String[] {
                    "CRC",
                    "LRC",
                    "XOR",
                    "ADD"
                })
            });

            frame.Parameters.Add(new Parameter()
            {
                Text = "Error Check Type Combined With",
                Type = ParameterTypes.EnumIndex,
                Items = new List<String>(new String[] {
                    "None",
                    "One's Complement",
                    "Two's Complement"
                }),
                Index = (int)ErrorCheckTypeCombindedWithTypes.None
            });

            // Binary is the default representation, so a copied checksum starts as CRC, combined
            // with None, in Binary.
            frame.Parameters.Add(new Parameter()
            {
                Text = "Representation",
                Type = ParameterTypes.EnumIndex,
                Items = new List<String>(new String[] {
                    "Binary",
                    "ASCII",
                }),
                Index = (int)CheckSumRepresentationTypes.Binary
            });

            // Uses the backing field, which is the same list as Frames.
            root.frames.Add(frame);
            #endregion
            #endregion

            #region predefine Exchanges

            #region Query
            // Query is index 0. It stays first for the whole build.
            var query = new Exchange()
            {
                Text = "Query",
                IsPredefined = true,
                Description = "Query",
                Type = ExchangeTypes.Query
            };

            // Parameters[0] of Query, defaulting to the first item, Clear.
            query.Parameters.Add(new Parameter()
            {
                Text = "Offline Options For Fieldbus",
                Index = (int)OfflineOptionForFieldBus.Clear,
                Type = ParameterTypes.EnumIndex,
                Items = new List<string>(new string[]{
                    "Clear",
                    "Freeze",
                    "No Scanning"
                })
            });

            // This choice has two items against three for the fieldbus option above, so each enum
            // has to keep its own item order.
            query.Parameters.Add(new Parameter()
            {
                Text = "Offline Options For Subnetwork",
                Index = (int)OfflineOptionForSubNetwork.Clear,
                Type = ParameterTypes.EnumIndex,
                Items = new List<string>(new string[] {
                    "Clear",
                    "Freeze"
                })
            });

            // Index 0 selects "Cyclically".
            query.Parameters.Add(new Parameter()
            {
                Text = "Update Mode",
                Index = (int)UpdateModeTypes.Cyclically,
                Type = ParameterTypes.EnumIndex,
                Items = new List<string>(new string[]{
                    "Cyclically",
                    "On Data Change",
                    "Single Shot",
                    "Change Of State On Trigger"
                })
            });

            // Values in 10 ms units: 100 means 1 s, 1000 means 10 s.
            query.Parameters.Add(new Parameter()
            {
                Text = "Minimum Time Between Broadcasts (10ms)",
                Type = ParameterTypes.UInt16,
                UInt16 = 100
            });

            query.Parameters.Add(new Parameter()
            {
                Text = "Reconnect Time (10ms)",
                Type = ParameterTypes.UInt16,
                UInt16 = 1000
            });

            // Retries is a plain count, not a value in 10 ms units.
            query.Parameters.Add(new Parameter()
            {
                Text = "Retries",
                Type = ParameterTypes.UInt16,
                UInt16 = 3
            });

            query.Parameters.Add(new Parameter()
            {
                Text = "Timeout Time (10ms)",
                Type = ParameterTypes.UInt16,
                UInt16 = 100
            });

            query.Parameters.Add(new Parameter()
            {
                Text = "Update Time (10ms)",
                Type = ParameterTypes.UInt16,
                UInt16 = 100
            });

            // Query uses 1500 here, Produce reuses the same default, and Response uses 1535.
            query.Parameters.Add(new Parameter()
            {
                Text = "Trigger Byte Address",
                Type = ParameterTypes.UInt16,
                UInt16 = 1500
            });

            // Query now has nine parameters and no frames. Every exchange copied from it inherits
            // those nine parameters, and IsPredefined true as well.
            root.Exchanges.Add(query);
            #endregion

            #region Write Single Coil
            // Deep copy of the bare Query template. Its frames are added below in wire order:
            // address, function, address/value, data, checksum.
            var writeSingleCoil = root.CreateExchange(query);
            // The copy keeps Query's Description; only Type and Text are changed here.
            writeSingleCoil.Type = ExchangeTypes.WriteSingleCoil;
            writeSingleCoil.Text = "Write Single Coil";

            // Frame templates are copied by index. This needs all frames above to be in place
            // already.
            var outputAddress = root.CreateFrame(FrameTypes.ByteConst);
            // The frames in Frames never had Parent set, so each copy is linked to its exchange
            // here.
            outputAddress.Parent = writeSingleCoil;
            outputAddress.Parameters[0].Byte = 0;
            // Only the slave address and function frames clear Parameters[0].IsEnabled; the
            // address and value frames below keep the value they were copied with.
            outputAddress.Parameters[0].IsEnabled = false;
            outputAddress.Text = "Slave Address";
            writeSingleCoil.Frames.Add(outputAddress);

            outputAddress = root.CreateFrame(FrameTypes.ByteConst);
            outputAddress.Parent = writeSingleCoil;
            // The function code is ProtocolFunctionTypes cast to a byte, and IsHex marks it for
            // hexadecimal display.
            outputAddress.Parameters[0].Byte = (byte)ProtocolFunctionTypes.WriteSingleCoil;
            outputAddress.Parameters[0].IsEnabled = false;
            outputAddress.Parameters[0].IsHex = true;
            outputAddress.Text = "Function";
            writeSingleCoil.Frames.Add(outputAddress);

            outputAddress = root.CreateFrame(FrameTypes.WordConst);
            outputAddress.Parent = writeSingleCoil;
            outputAddress.Parameters[0].UInt16 = 5;
            outputAddress.Text = "Output Address";
            writeSingleCoil.Frames.Add(outputAddress);

            // Parameters[0] is Data Length and Parameters[1] is Data Location on a Data frame.
            outputAddress = root.CreateFrame(FrameTypes.Data);
            outputAddress.Parent = writeSingleCoil;
            outputAddress.Parameters[0].UInt16 = 1;
            // Data Length was already 1 in the Data frame kind, so location 512 is the only value
            // here that differs from the copy.
            outputAddress.Parameters[1].UInt16 = 512;
            outputAddress.Text = "Output Value";
            writeSingleCoil.Frames.Add(outputAddress);

            // Keeps the checksum defaults and becomes the fifth and last frame, giving Frames 0 to
            // 4: slave address, function, output address, output value, checksum.
            var check = root.CreateFrame(FrameTypes.Checksum);
            check.Parent = writeSingleCoil;

            writeSingleCoil.Frames.Add(check);
            // Lands at Exchanges index 1 for now; the later Response insert moves it to 2.
            root.Exchanges.Add(writeSingleCoil);

            #endregion

            #region Write Single Register
            // Copies the whole Write Single Coil exchange, frames included, then changes only the
            // parts that differ. Frames[1] is the function byte, Frames[2] the address and
            // Frames[3] the value.
            var writeSingleRegs = root.CreateExchange(writeSingleCoil);
            // Only Type, Text, the function byte and two frame texts change, so this exchange
            // keeps the same five frames as its source.
            writeSingleRegs.Type = ExchangeTypes.WriteSingleRegister;
            writeSingleRegs.Text = "Write Single Register";
            writeSingleRegs.Frames[1].Parameters[0].Byte = (byte)ProtocolFunctionTypes.WriteSingleRegister;
            writeSingleRegs.Frames[2].Text = "Register Address";
            writeSingleRegs.Frames[3].Text = "Register Value";
            // Index 2 for now, 3 once Response is inserted.
            root.Exchanges.Add(writeSingleRegs);

            #endregion

            #region Write Multiple Coils

            // At this point index 1 is Write Single Coil, because Response is not inserted yet.
            // Moving the Response insert above this line would make this copy the Response
            // instead.
            var writeMultipleCoils = root.CreateExchange(root.exchanges[1]);
            writeMultipleCoils.Type = ExchangeTypes.WriteMultipleCoils;
            writeMultipleCoils.Text = "Write Multiple Coils";
            writeMultipleCoils.Frames[1].Parameters[0].Byte = (byte)ProtocolFunctionTypes.WriteMultipleCoils;
            writeMultipleCoils.Frames[2].Text = "Starting Address (Hi,Lo)";

            // A WordConst copy with value 0. It is inserted rather than appended so that the
            // checksum stays the last frame.
            var qtyOfOutputs = root.CreateFrame(FrameTypes.WordConst);
            qtyOfOutputs.Parent = writeMultipleCoils;
            qtyOfOutputs.Text = "Quantity Of Outputs (Hi,Lo)";
            // After inserting at 3 and at 4, the original Data frame moves from index 3 to index
            // 5, which the next rename relies on.
            writeMultipleCoils.Frames.Insert(3, qtyOfOutputs);

            // ByteConst copy left at 0; nothing here works out the count from the data length.
            var byteCount = root.CreateFrame(FrameTypes.ByteConst);
            byteCount.Parent = writeMultipleCoils;
            byteCount.Text = "Byte Count";
            writeMultipleCoils.Frames.Insert(4, byteCount);

            writeMultipleCoils.Frames[5].Text = "Data";
            // Now seven frames: slave address, function, starting address, quantity, byte count,
            // data, and the checksum at 6.
            root.Exchanges.Add(writeMultipleCoils);
            #endregion

            #region Write Multiple Registers
            // Starts from the coil version, so it inherits the inserted quantity and byte count
            // frames at 3 and 4.
            var writeMultipleRegs = root.CreateExchange(writeMultipleCoils);
            // Only texts and the function byte change; the frame count and positions stay as in
            // the coil version.
            writeMultipleRegs.Type = ExchangeTypes.WriteMultipleRegisters;
            writeMultipleRegs.Text = "Write Multiple Registers";
            writeMultipleRegs.Frames[1].Parameters[0].Byte = (byte)ProtocolFunctionTypes.WriteMultipleRegister;
            writeMultipleRegs.Frames[2].Text = "Starting Address";
            writeMultipleRegs.Frames[3].Text = "Quantity Of Registers";
            writeMultipleRegs.Frames[5].Text = "Registers Value";
            root.exchanges.Add(writeMultipleRegs);
            #endregion

            #region Response
            // Built last but inserted at position 1, so the final order is Query, Response, Write
            // Single Coil, Write Single Register, Write Multiple Coils, Write Multiple Registers,
            // then Produce and Consume appended.
            var response = new Exchange()
            {
                IsPredefined = false,
                Description = "Response",
                Text = "Response",
            };
            // IsPredefined is false on this template, so group copies keep false unless they set
            // it again, as the function groups do.
            response.Type = ExchangeTypes.Response;

            response.Parameters.Add(new Parameter()
            {
                Text = "Trigger Byte",
                Type = ParameterTypes.EnumIndex,
                Index = (int)TriggerByteTypes.Disabled,
                Items = new List<string>(new string[]{
                    "Enabled",
                    "Disabled"
                }),
            });

            // Response ends with two parameters and no frames.
            response.Parameters.Add(new Parameter()
            {
                Text = "Trigger Byte Address",
                Type = ParameterTypes.UInt16,
                UInt16 = 1535
            });

            // The insert shifts the four write exchanges up by one. Lookups by ExchangeTypes from
            // here on expect this final order.
            root.Exchanges.Insert(1, response);
            #endregion

            #region Produce
            // Produce and Consume set neither IsPredefined nor Description, so both keep whatever
            // a new Exchange starts with.
            var produce = new Exchange()
            {
                Text = "Produce",
            };
            produce.Type = ExchangeTypes.Produce;
            produce.Parameters.Add(new Parameter()
            {
                Text = "Offline Option For Fieldbus",
                Type = ParameterTypes.EnumIndex,
                Index = (int)OfflineOptionForFieldBus.Clear,
                Items = new List<string>(new string[]{
                    "Clear",
                    "Freeze",
                    "No Scanning"
                }),
            });

            produce.Parameters.Add(new Parameter()
            {
                Text = "Update Mode",
                Type = ParameterTypes.EnumIndex,
                Index = (int)UpdateModeTypes.Cyclically,
                Items = new List<string>(new string[]{
                    "Cyclically",
                    "On Data Change",
                    "Single Shot",
                    "Change Of State On Trigger"
                }),
            });

            // Parameters[2] of Produce; its four parameters are a subset of Query's, in a
            // different order, so they are not at the same positions.
            produce.Parameters.Add(new Parameter()
            {
                Text = "Update Time (10ms)",
                UInt16 = 100,
                Type = ParameterTypes.UInt16,
            });

            produce.Parameters.Add(new Parameter()
            {
                Text = "Trigger Byte Address",
                UInt16 = 1500,
                Type = ParameterTypes.UInt16,
            });

            // Appended after the insert, so Produce is index 6.
            root.exchanges.Add(produce);
            #endregion

            #region Consume
            var consume = new Exchange()
            {
                Text = "Consume",
            };

            consume.Type = ExchangeTypes.Consume;

            consume.Parameters.Add(new Parameter()
            {
                Text = "Offline Option For Subnetwork",
                Type = ParameterTypes.EnumIndex,
                Index = (int)OfflineOptionForSubNetwork.Clear,
                Items = new List<string>(new string[]{
                    "Clear",
                    "Freeze",
                }),
            });

            // Parameters[1] of Consume, defaulting to 100, which is 1 s in 10 ms units.
            consume.Parameters.Add(new Parameter()
            {
                Text = "Offline Timeout Time (10ms)",
                UInt16 = 100,
                Type = ParameterTypes.UInt16,
            });

            consume.Parameters.Add(new Parameter()
            {
                Text = "Trigger Byte",
                Type = ParameterTypes.EnumIndex,
                Index = (int)TriggerByteTypes.Disabled,
                Items = new List<string>(new string[]{
                    "Enabled",
                    "Disabled"
                }),
            });

            consume.Parameters.Add(new Parameter()
            {
                Text = "Trigger Byte Address",
                UInt16 = 0,
                Type = ParameterTypes.UInt16,

            });
            // Consume is index 7, the last exchange.
            root.exchanges.Add(consume);
            #endregion

            #endregion

            #region Predefine Groups

            #region Query & Response
            // Groups index 0: a plain Exchange group with one Query and one Response and no
            // frames, both marked IsPredefined false, unlike the function groups below.
            var queryGroup = new Group()
            {
                Text = "Exchange",
                IsPredefined = true,
                Type = GroupTypes.Exchange
            };

            // Copies of the bare Query and Response templates. They depend on the Response insert
            // above having fixed the indexes.
            query = root.CreateExchange(ExchangeTypes.Query);
            // ParentGroup links each copy back to its group, and the group's Exchanges list holds
            // the forward link, so both sides are set.
            query.ParentGroup = queryGroup;
            query.IsPredefined = false;
            queryGroup.Exchanges.Add(query);

            response = root.CreateExchange(ExchangeTypes.Response);
            response.ParentGroup = queryGroup;
            response.IsPredefined = false;
            queryGroup.Exchanges.Add(response);

            // CreateGroup finds groups by Type, so this position matters only to code that walks
            // the list.
            root.Groups.Add(queryGroup);

            #endregion

            #region ReadCoils

            // Each function group marks itself and both of its exchanges IsPredefined true, unlike
            // the Exchange group above.
            var group = new Group()
            {
                Text = "Read Coils",
                Type = GroupTypes.ReadCoils,
                Description = "Read Coils",
                IsPredefined = true
            };

            // Each function group gets fresh copies of Query and Response, filled with its own
            // frames in request and reply byte order.
            query = root.CreateExchange(root.Exchanges[(int)ExchangeTypes.Query]);
            // Text and Description are already "Query" in the copy; setting them again changes
            // nothing.
            query.IsPredefined = true;
            query.Text = "Query";
            query.Description = "Query";
            
            // The request frames go in wire order: slave address, function, starting address,
            // quantity, checksum, five frames in all.
            var slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = slaveAddress.Description = "Slave Address";
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            // This clears IsEnabled on the frame itself; later groups clear
            // Parameters[0].IsEnabled instead, and the two flags are separate properties on
            // separate objects.
            slaveAddress.IsEnabled = false;
            slaveAddress.Parent = query;
            query.Frames.Add(slaveAddress);

            var function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = function.Description = "Function";
            function.Parameters[0].IsHex = true;
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.ReadCoils;
            function.IsEnabled = false;
            function.Parent = query;
            query.Frames.Add(function);

            var startAdd = root.CreateFrame(FrameTypes.WordConst);
            startAdd.Text = startAdd.Description = "Starting Address (Hi,Lo)";
            // IsHex is set on the parameter only; the stored UInt16 stays at the copied 0.
            startAdd.Parameters[0].IsHex = true;
            startAdd.Parent = query;
            query.Frames.Add(startAdd);

            var qtyOfInputAddr = root.CreateFrame(FrameTypes.WordConst);
            qtyOfInputAddr.Text = qtyOfInputAddr.Description = "Quantity Of Inputs (Hi,Lo)";
            qtyOfInputAddr.Parameters[0].IsHex = true;
            qtyOfInputAddr.Parent = query;
            query.Frames.Add(qtyOfInputAddr);

            // Every query and response ends with a checksum frame, copied with CRC as its default
            // error check.
            check = root.CreateFrame(FrameTypes.Checksum);
            check.Parent = query;
            check.IsEnabled = false;
            query.Frames.Add(check);

            // ParentGroup is set before the query joins the group; the response below gets its
            // ParentGroup right after it is copied.
            query.ParentGroup = group;
            group.Exchanges.Add(query);

            // The Response template has no frames, so every frame is added below.
            response = root.CreateExchange(root.Exchanges[(int)ExchangeTypes.Response]);
            response.ParentGroup = group ;
            response.IsPredefined = true;


            // The response slave address keeps the copied byte 0, not
            // ReadDataAddressTypes.Default, because only its texts and flags are set.
            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = "Slave Address";
            slaveAddress.Description = "Slave Address";
            slaveAddress.IsEnabled = false;
            slaveAddress.Parent = response;
            response.Frames.Add(slaveAddress);

            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = "Function";
            function.Description = "Function";
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.ReadCoils;
            function.IsEnabled = false;
            function.Parameters[0].IsHex = true;
            function.Parent = response;
            response.Frames.Add(function);

            // Byte count is a ByteConst copy left at 0.
            var byteCount1 = root.CreateFrame(FrameTypes.ByteConst);
            byteCount1.Text = "Byte Count";
            byteCount1.Description = "Byte count";
            byteCount1.Parent = response;
            response.Frames.Add(byteCount1);

            // The reply payload is a Data frame with the copied defaults: length 1, location 0, no
            // swap.
            var coilStatus = root.CreateFrame(FrameTypes.Data);
            coilStatus.Text = "Coil Status";
            coilStatus.Description = "Coil Status";
            coilStatus.Parent = response;
            response.Frames.Add(coilStatus);

            check = root.CreateFrame(FrameTypes.Checksum);
            check.Parent = response;
            check.IsEnabled = false;
            response.Frames.Add(check);

            // Response frames are slave address, function, byte count, coil status, checksum; the
            // group's Exchanges list ends as Query, then Response.
            group.Exchanges.Add(response);
            // Groups index 1.
            root.Groups.Add(group);
            #endregion

            #region ReadDiscreateInputs

            group = new Group();
            group.Text = group.Description = "Read Discreate Inputs";
            group.Type = GroupTypes.ReadDiscreteInputs;
            group.IsPredefined = true;


            // exchanges and Exchanges are the same list, so this copies the same Query as the
            // Exchanges form used in the other groups.
            query = root.CreateExchange(root.exchanges[(int)ExchangeTypes.Query]);
            query.IsPredefined = true;
            query.Text = "Query";
            query.Description = "Query";


            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = slaveAddress.Description = "Slave Address";
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            slaveAddress.IsEnabled = false;
            slaveAddress.Parent = query;
            query.Frames.Add(slaveAddress);

            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = function.Description = "Function";
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.ReadDiscreateInputs;
            function.Parameters[0].IsHex = true;
            // From this group on, the function byte is locked through Parameters[0].IsEnabled
            // rather than the frame's IsEnabled.
            function.Parameters[0].IsEnabled = false;
            function.Parent = query;
            query.Frames.Add(function);

            startAdd = root.CreateFrame(FrameTypes.WordConst);
            startAdd.Text = startAdd.Description = "Starting Address (Hi,Lo)";
            startAdd.Parameters[0].IsHex = true;
            startAdd.Parent = query;
            query.Frames.Add(startAdd);

            qtyOfInputAddr = root.CreateFrame(FrameTypes.WordConst);
            qtyOfInputAddr.Text = qtyOfInputAddr.Description = "Quantity Of Inputs (Hi,Lo)";
            qtyOfInputAddr.Parameters[0].IsHex = true;
            qtyOfInputAddr.Parent = query;

            query.Frames.Add(qtyOfInputAddr);
            // This checksum does not clear IsEnabled, so it keeps whatever value the Checksum
            // frame kind carried.
            check = root.CreateFrame(FrameTypes.Checksum);
            check.Parent = query;
            query.Frames.Add(check);

            query.ParentGroup = group;
            group.Exchanges.Add(query);

            // Text and Description are not set on this response, so they stay "Response" from the
            // copy; ParentGroup is assigned just before it joins the group.
            response = root.CreateExchange(root.exchanges[(int)ExchangeTypes.Response]);
            response.IsPredefined = true;


            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = slaveAddress.Description = "Slave Address";
            // Unlike the Read Coils response, this slave address is set to
            // ReadDataAddressTypes.Default.
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            slaveAddress.Parameters[0].IsEnabled = false;
            slaveAddress.Parent = response;
            response.Frames.Add(slaveAddress);


            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = function.Description = "Function";
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.ReadDiscreateInputs;
            function.Parameters[0].IsHex = true;
            function.Parameters[0].IsEnabled = false;
            function.Parent = response;
            response.Frames.Add(function);

            byteCount = root.CreateFrame(FrameTypes.ByteConst);
            byteCount.Text = byteCount.Description = "Byte Count";
            byteCount.Parent = response;
            response.Frames.Add(byteCount);

            var inputStatus = root.CreateFrame(FrameTypes.Data);
            inputStatus.Text = inputStatus.Description = "Input Status";
            inputStatus.Parent = response;
            response.Frames.Add(inputStatus);

            check = root.CreateFrame(FrameTypes.Checksum);
            check.Parent = response;
            response.Frames.Add(check);

            response.ParentGroup = group;
            group.Exchanges.Add(response);

            // Groups index 2.
            root.Groups.Add(group);

            #endregion

            #region ReadHoldingRegisters

            group = new Group();
            group.Text = "Read Holding Registers";
            group.Description = "Read Holding Registers";
            group.Type = GroupTypes.ReadHoldingRegisters;
            group.IsPredefined = true;

            // Text and Description are not reassigned on this query, so they stay "Query" from the
            // copy.
            query = root.CreateExchange(root.Exchanges[(int)ExchangeTypes.Query]);
            query.IsPredefined = true;

            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = "Slave Address";
            slaveAddress.Description = "Slave Address";
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            slaveAddress.Parameters[0].IsEnabled = false;
            slaveAddress.Parent = query;
            query.Frames.Add(slaveAddress);

            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = "Function";
            function.Description = "Function";
            function.Parent = query;
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.ReadHoldingRegs;
            function.Parameters[0].IsHex = true;
            function.Parameters[0].IsEnabled = false;
            query.Frames.Add(function);

            startAdd = root.CreateFrame(FrameTypes.WordConst);
            startAdd.Text = "Starting Address (Hi,Lo)";
            startAdd.Description = "Starting Address (Hi,Lo)";
            startAdd.Parameters[0].IsHex = true;
            startAdd.Parent = query;
            query.Frames.Add(startAdd);

            qtyOfInputAddr = root.CreateFrame(FrameTypes.WordConst);
            // The quantity counts registers instead of inputs; otherwise the query has the same
            // five frames as Read Coils.
            qtyOfInputAddr.Text = "Quantity Of Registers (Hi,Lo)";
            qtyOfInputAddr.Description = "Quantity Of Registers (Hi,Lo)";
            qtyOfInputAddr.Parameters[0].IsHex = true;

            qtyOfInputAddr.Parent = query;
            query.Frames.Add(qtyOfInputAddr);

            check = root.CreateFrame(FrameTypes.Checksum);
            check.Parent = query;
            query.Frames.Add(check);

            query.ParentGroup = group;
            group.Exchanges.Add(query);

            response = root.CreateExchange(root.Exchanges[(int)ExchangeTypes.Response]);
            response.IsPredefined = true;
            response.Text = "Response";
            response.Description = "Response";
            response.IsPredefined = true;

            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = "Slave Address";
            slaveAddress.Description = "Slave Address";
            slaveAddress.Parent = response;
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            slaveAddress.Parameters[0].IsEnabled = false;
            response.Frames.Add(slaveAddress);

            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = "Function";
            function.Description = "Function";
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.ReadHoldingRegs;
            function.Parameters[0].IsEnabled = false;
            function.Parameters[0].IsHex = true;
            function.Parent = response;
            response.Frames.Add(function);

            // Byte count and then register value follow the function byte, as in the other read
            // responses.
            byteCount1 = root.CreateFrame(FrameTypes.ByteConst);
            byteCount1.Text = "Byte Count";
            byteCount1.Description = "Byte count";
            byteCount1.Parent = response;
            response.Frames.Add(byteCount1);

            var regValue = root.CreateFrame(FrameTypes.Data);
            regValue.Text = "Register Value";
            regValue.Description = "Register Value";
            regValue.Parent = response;
            response.Frames.Add(regValue);

            check = root.CreateFrame(FrameTypes.Checksum);
            check.Parent = response;
            response.Frames.Add(check);

            response.ParentGroup = group;
            group.Exchanges.Add(response);

            // Groups index 3.
            root.Groups.Add(group);

            #endregion

            #region ReadInputRegisters
            // The read and write groups below follow the same pattern: a query and a response,
            // each with slave address and function frames fixed by the template.
            group = new Group
            {
                Type = GroupTypes.ReadInputRegisters,
                IsPredefined = true,
                Description = "Read Input Registers",
                Text = "Read Input Registers"
            };

            query = root.CreateExchange(root.Exchanges[(int)ExchangeTypes.Query]);
            query.IsPredefined = true;
            query.Text = "Query";
            query.Description = "Query";

            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = "Slave Address";
            slaveAddress.Description = "Slave Address";
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            slaveAddress.Parameters[0].IsEnabled = false;
            slaveAddress.Parent = query;
            query.Frames.Add(slaveAddress);

            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = "Function";
            function.Description = "Function";
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.ReadInputRegister;
            function.Parameters[0].IsEnabled = false;
            function.Parameters[0].IsHex = true;
            function.Parent = query;
            query.Frames.Add(function);

            startAdd = root.CreateFrame(FrameTypes.WordConst);
            startAdd.Text = "Starting Address";
            startAdd.Description = "Starting Address";
            startAdd.Parent = query;
            query.Frames.Add(startAdd);

            // Here only the quantity is marked hex; the starting address above keeps the copied
            // display flag.
            qtyOfInputAddr = root.CreateFrame(FrameTypes.WordConst);
            qtyOfInputAddr.Text = "Quantity Of Input Registers";
            qtyOfInputAddr.Description = "Quantity Of Input Registers";
            qtyOfInputAddr.Parameters[0].IsHex = true;
            qtyOfInputAddr.Parent = query;
            query.Frames.Add(qtyOfInputAddr);

            check = root.CreateFrame(FrameTypes.Checksum);
            check.Parent = query;
            query.Frames.Add(check);

            query.ParentGroup = group;
            group.Exchanges.Add(query);

            response = root.CreateExchange(root.exchanges[(int)ExchangeTypes.Response]);
            response.IsPredefined = true;

            response.Text = "Response";
            response.Description = "Response";

            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = "Slave Address";
            slaveAddress.Description = "Slave Address";
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            slaveAddress.Parameters[0].IsEnabled = false;
            slaveAddress.Parent = response;
            response.Frames.Add(slaveAddress);

            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = "Function";
            function.Description = "Function";
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.ReadInputRegister;
            function.Parameters[0].IsEnabled = false;
            function.Parameters[0].IsHex = true;
            function.Parent = response;
            response.Frames.Add(function);

            byteCount1 = root.CreateFrame(FrameTypes.ByteConst);
            byteCount1.Text = "Byte Count";
            byteCount1.Description = "Byte Count";
            byteCount1.Parent = response;
            response.Frames.Add(byteCount1);

            var inputReg = root.CreateFrame(FrameTypes.Data);
            inputReg.Text = "Input Registers";
            inputReg.Description = "Input Registers";
            inputReg.Parent = response;
            response.Frames.Add(inputReg);

            // The checksum frame's own IsEnabled is cleared on this response, as in the Read Coils
            // group.
            check = root.CreateFrame(FrameTypes.Checksum);
            check.IsEnabled = false;
            check.Parent = response;
            response.Frames.Add(check);
            response.ParentGroup = group;
            group.Exchanges.Add(response);
            // Groups index 4.
            root.Groups.Add(group);

            #endregion

            #region WriteSingleCoil

            // This group builds its frames from fresh copies instead of copying the Write Single
            // Coil exchange, so that exchange's location 512 and other edits do not carry over
            // here.
            group = new Group();
            group.IsPredefined = true;
            group.Text = "Write Single Coil";
            group.Description = "Write Single Coil";
            group.Type = GroupTypes.WriteSingleCoil;

            query = root.CreateExchange(root.exchanges[(int)ExchangeTypes.Query]);
            query.Text = "Query";
            query.Description = "Query";
            query.IsPredefined = true;


            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = "Slave Address";
            slaveAddress.Description = "Slave Address";
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            slaveAddress.Parameters[0].IsEnabled = false;
            slaveAddress.Parent = query;
            query.Frames.Add(slaveAddress);

            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = "Function";
            function.Description = "Function";
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.WriteSingleCoil;
            function.Parameters[0].IsEnabled = false;
            function.Parameters[0].IsHex = true;
            function.Parent = query;
            query.Frames.Add(function);

            outputAddress = root.CreateFrame(FrameTypes.WordConst);
            outputAddress.Text = "Output Address";
            outputAddress.Description = "Output Address";
            outputAddress.Parameters[0].IsHex = true;
            outputAddress.Parent = query;
            query.Frames.Add(outputAddress);

            // Output Value keeps the Data defaults, location 0, unlike the exchange built earlier,
            // which set location 512.
            var outptuValue = root.CreateFrame(FrameTypes.Data);
            outptuValue.Text = "Output Value";
            outptuValue.Description = "Output Value";
            outptuValue.Parent = query;
            query.Frames.Add(outptuValue);

            check = root.CreateFrame(FrameTypes.Checksum);
            check.IsEnabled = false;
            check.Parent = query;
            query.Frames.Add(check);

            query.ParentGroup = group;
            group.Exchanges.Add(query);


            response = root.CreateExchange(root.exchanges[(int)ExchangeTypes.Response]);
            response.IsPredefined = true;
            response.Text = "Response";
            response.Description = "Response";

            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = "Slave Address";
            slaveAddress.Description = "Slave Address";
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            slaveAddress.Parameters[0].IsEnabled = false;
            slaveAddress.Parent = response;
            response.Frames.Add(slaveAddress);

            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = "Function";
            function.Description = "Function";
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.WriteSingleCoil;
            function.Parameters[0].IsEnabled = false;
            function.Parameters[0].IsHex = true;
            function.Parent = response;
            response.Frames.Add(function);

            // The response repeats the query's address and value frames, so it has the same five
            // frames.
            outputAddress = root.CreateFrame(FrameTypes.WordConst);
            outputAddress.Text = "Output Address";
            outputAddress.Description = "Output Address";
            outputAddress.Parent = response;
            response.Frames.Add(outputAddress);

            var reg = root.CreateFrame(FrameTypes.Data);
            reg.Parent = response;
            reg.Text = "Output Value";
            reg.Description = "Output Value";
            response.Frames.Add(reg);

            check = root.CreateFrame(FrameTypes.Checksum);
            check.IsEnabled = false;
            check.Parent = response;
            response.Frames.Add(check);

            response.ParentGroup = group;
            group.Exchanges.Add(response);

            // Groups index 5.
            root.groups.Add(group);

            #endregion

            #region WriteSingleRegister

            // Same five-frame query and response as Write Single Coil; only the texts and the
            // function byte differ.
            group = new Group();
            group.Text = "Write Single Register";
            group.Description = "Write Single Register";
            group.Type = GroupTypes.WriteSingleRegister;
            group.IsPredefined = true;


            query = root.CreateExchange(root.exchanges[(int)ExchangeTypes.Query]);
            query.Text = "Query";
            query.Description = "Query";
            query.IsPredefined = true;

            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = "Slave Address";
            slaveAddress.Description = "Slave Address";
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            slaveAddress.Parameters[0].IsEnabled = false;
            slaveAddress.Parent = query;
            query.Frames.Add(slaveAddress);

            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = "Function";
            function.Description = "Function";
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.WriteSingleRegister;
            function.Parameters[0].IsEnabled = false;
            function.Parameters[0].IsHex = true;
            function.Parent = query;
            query.Frames.Add(function);

            outputAddress = root.CreateFrame(FrameTypes.WordConst);
            outputAddress.Text = "Register Address";
            outputAddress.Description = "Register Address";
            outputAddress.Parameters[0].IsHex = true;
            outputAddress.Parent = query;
            query.Frames.Add(outputAddress);

            var registerValue = root.CreateFrame(FrameTypes.Data);
            registerValue.Text = "Register Value";
            registerValue.Description = "Register Value";
            registerValue.Parent = query;
            query.Frames.Add(registerValue);

            check = root.CreateFrame(FrameTypes.Checksum);
            check.IsEnabled = false;
            check.Parent = query;
            query.Frames.Add(check);

            query.ParentGroup = group;
            group.Exchanges.Add(query);


            response = root.CreateExchange(root.exchanges[(int)ExchangeTypes.Response]);
            response.IsPredefined = true;
            response.Text = "Response";
            response.Description = "Response";

            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = "Slave Address";
            slaveAddress.Description = "Slave Address";
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            slaveAddress.Parameters[0].IsEnabled = false;
            slaveAddress.Parent = response;
            response.Frames.Add(slaveAddress);

            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = "Function";
            function.Description = "Function";
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.WriteSingleRegister;
            function.Parameters[0].IsHex = true;
            function.Parameters[0].IsEnabled = false;
            function.Parent = response;
            response.Frames.Add(function);

            outputAddress = root.CreateFrame(FrameTypes.WordConst);
            outputAddress.Text = "Register Address";
            outputAddress.Description = "Register Address";
            outputAddress.Parent = response;
            response.Frames.Add(outputAddress);

            reg = root.CreateFrame(FrameTypes.Data);
            reg.Text = "Register Value";
            reg.Description = "Register Value";
            reg.Parent = response;
            response.Frames.Add(reg);

            check = root.CreateFrame(FrameTypes.Checksum);
            check.IsEnabled = false;
            check.Parent = response;
            response.Frames.Add(check);

            response.ParentGroup = group;
            group.Exchanges.Add(response);
            // Groups index 6.
            root.groups.Add(group);
            #endregion

            #region WriteMultipleCoils

            // The query adds quantity, byte count and data between the address and the checksum,
            // seven frames in all.
            group = new Group();
            group.IsPredefined = true;
            group.Text = "Write Multiple Coils";
            group.Description = "Write Multiple Coils";
            group.Type = GroupTypes.WriteMultipleCoils;
            query = root.CreateExchange(root.exchanges[(int)ExchangeTypes.Query]);
            query.Text = "Query";
            query.Description = "Query";
            query.IsPredefined = true;

            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = "Slave Address";
            slaveAddress.Description = "Slave Address";
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            slaveAddress.Parameters[0].IsEnabled = false;
            slaveAddress.Parent = query;
            query.Frames.Add(slaveAddress);

            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = "Function";
            function.Description = "Function";
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.WriteMultipleCoils;
            function.Parameters[0].IsEnabled = false;
            function.Parameters[0].IsHex = true;
            function.Parent = query;
            query.Frames.Add(function);

            startAdd = root.CreateFrame(FrameTypes.WordConst);
            startAdd.Text = "Starting Address (Hi,Lo)";
            startAdd.Description = "Starting Address (Hi,Lo)";
            startAdd.Parent = query;
            query.Frames.Add(startAdd);

            qtyOfInputAddr = root.CreateFrame(FrameTypes.WordConst);
            qtyOfInputAddr.Text = "Quantity Of Outputs (Hi,Lo)";
            qtyOfInputAddr.Description = "Quantity Of Outputs (Hi,Lo)";
            qtyOfInputAddr.Parent = query;
            query.Frames.Add(qtyOfInputAddr);

            byteCount = root.CreateFrame(FrameTypes.ByteConst);
            byteCount.Text = "Byte Count";
            byteCount.Description = "Byte Count";
            byteCount.Parent = query;
            query.Frames.Add(byteCount);

            var data = root.CreateFrame(FrameTypes.Data);
            data.Text = "Data";
            data.Description = "Data";
            data.Parent = query;
            query.Frames.Add(data);

            check = root.CreateFrame(FrameTypes.Checksum);
            check.IsEnabled = false;
            check.Parent = query;
            query.Frames.Add(check);

            query.ParentGroup = group;
            group.Exchanges.Add(query);


            response = root.CreateExchange(root.exchanges[(int)ExchangeTypes.Response]);
            response.IsPredefined = true;
            response.Text = "Response";
            response.Description = "Response";

            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = "Slave Address";
            slaveAddress.Description = "Slave Address";
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            slaveAddress.Parameters[0].IsEnabled = false;
            slaveAddress.Parent = response;
            response.Frames.Add(slaveAddress);

            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = "Function";
            function.Description = "Function";
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.WriteMultipleCoils;
            function.Parameters[0].IsEnabled = false;
            function.Parameters[0].IsHex = true;
            function.Parent = response;
            response.Frames.Add(function);

            // The response stops after starting address and quantity, with no byte count or data,
            // so it has five frames.
            startAdd = root.CreateFrame(FrameTypes.WordConst);
            startAdd.Text = "Starting Address (Hi,Lo)";
            startAdd.Description = "Starting Address (Hi,Lo)";
            startAdd.Parent = response;
            response.Frames.Add(startAdd);

            qtyOfInputAddr = root.CreateFrame(FrameTypes.WordConst);
            qtyOfInputAddr.Text = "Quantity Of Outputs (Hi,Lo)";
            qtyOfInputAddr.Description = "Quantity Of Output (Hi,Lo)";
            qtyOfInputAddr.Parent = response;
            response.Frames.Add(qtyOfInputAddr);

            check = root.CreateFrame(FrameTypes.Checksum);
            check.IsEnabled = false;
            check.Parent = response;
            response.Frames.Add(check);

            response.ParentGroup = group;
            group.Exchanges.Add(response);

            // Groups index 7.
            root.groups.Add(group);

            #endregion

            #region WriteMultipleRegisters

            // Same layout as Write Multiple Coils: a seven-frame query and a five-frame response.
            group = new Group();
            group.IsPredefined = true;
            group.Text = "Write Multiple Registers";
            group.Description = "Write Multiple Registers";
            group.Type = GroupTypes.WriteMultipleRegisters;

            query = root.CreateExchange(root.exchanges[(int)ExchangeTypes.Query]);
            query.Text = "Query";
            query.Description = "Query";
            query.IsPredefined = true;

            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = "Slave Address";
            slaveAddress.Description = "Slave Address";
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            slaveAddress.Parameters[0].IsEnabled = false;
            slaveAddress.Parent = query;
            query.Frames.Add(slaveAddress);

            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = "Function";
            function.Description = "Function";
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.WriteMultipleRegister;
            function.Parameters[0].IsHex = true;
            function.Parameters[0].IsEnabled = false;
            function.Parent = query;
            query.Frames.Add(function);

            startAdd = root.CreateFrame(FrameTypes.WordConst);
            startAdd.Text = "Starting Address";
            startAdd.Description = "Starting Address";
            startAdd.Parent = query;
            query.Frames.Add(startAdd);

            qtyOfInputAddr = root.CreateFrame(FrameTypes.WordConst);
            qtyOfInputAddr.Text = "Quantity Of Registers";
            qtyOfInputAddr.Description = "Quantity Of Registers";
            qtyOfInputAddr.Parent = query;
            query.Frames.Add(qtyOfInputAddr);

            byteCount = root.CreateFrame(FrameTypes.ByteConst);
            byteCount.Text = "Byte Count";
            byteCount.Description = "Byte Count";
            byteCount.Parent = query;
            query.Frames.Add(byteCount);

            // Reuses the registerValue variable from the single-register group, but CreateFrame
            // returns a new copy, so the earlier frame is not touched.
            registerValue = root.CreateFrame(FrameTypes.Data);
            registerValue.Text = "Registers Value";
            registerValue.Description = "Registers Value";
            registerValue.Parent = query;
            query.Frames.Add(registerValue);

            check = root.CreateFrame(FrameTypes.Checksum);
            check.IsEnabled = false;
            check.Parent = query;
            query.Frames.Add(check);

            query.ParentGroup = group;
            group.Exchanges.Add(query);


            response = root.CreateExchange(root.exchanges[(int)ExchangeTypes.Response]);
            response.IsPredefined = true;
            response.Text = "Response";
            response.Description = "Response";

            slaveAddress = root.CreateFrame(FrameTypes.ByteConst);
            slaveAddress.Text = "Slave Address";
            slaveAddress.Description = "Slave Address";
            slaveAddress.Parameters[0].Byte = (byte)ReadDataAddressTypes.Default;
            slaveAddress.Parameters[0].IsEnabled = false;
            slaveAddress.Parent = response;
            response.Frames.Add(slaveAddress);

            function = root.CreateFrame(FrameTypes.ByteConst);
            function.Text = "Function";
            function.Description = "Function";
            function.Parameters[0].Byte = (byte)ProtocolFunctionTypes.WriteMultipleRegister;
            function.Parameters[0].IsEnabled = false;
            function.Parameters[0].IsHex = true;
            function.Parent = response;
            response.Frames.Add(function);

            startAdd = root.CreateFrame(FrameTypes.WordConst);
            startAdd.Text = "Starting Address";
            startAdd.Description = "Starting Address";
            startAdd.Parent = response;
            response.Frames.Add(startAdd);

            qtyOfInputAddr = root.CreateFrame(FrameTypes.WordConst);
            qtyOfInputAddr.Text = "Quantity Of Registers";
            qtyOfInputAddr.Description = "Quantity Of Registers";
            qtyOfInputAddr.Parent = response;
            response.Frames.Add(qtyOfInputAddr);

            check = root.CreateFrame(FrameTypes.Checksum);
            check.IsEnabled = false;
            check.Parent = response;

            response.Frames.Add(check);

            response.ParentGroup = group;
            group.Exchanges.Add(response);

            // Groups index 8, the last group.
            root.groups.Add(group);

            #endregion

            #endregion

            #region Predefine Nodes

            // Node templates are added in NodeTypes order because CreateNode(NodeTypes) reads
            // Nodes[(int)type]; Default goes to 0.
            var defaultNode = new Node()
            {
                Text = "Node",
                Type = NodeTypes.Default
            };
            // Slave Address defaults to 1 and is this node's only parameter.
            defaultNode.Parameters.Add(new Parameter()
            {
                Text = "Slave Address",
                Type = ParameterTypes.Byte,
                Byte = 1
            });
            root.Nodes.Add(defaultNode);

            // The broadcast node has no slave address parameter.
            defaultNode = new Node()
            {
                Text = "Node",
                Type = NodeTypes.Broadcast
            };
            // Index 1.
            root.Nodes.Add(defaultNode);

            defaultNode = new Node()
            {
                Text = "Node",
                Type = NodeTypes.GenericData
            };
            defaultNode.Parameters.Add(new Parameter()
            {
                Text = "Slave Address",
                Type = ParameterTypes.Byte,
                Byte = 1,
            });
            // Index 2, with the same single Slave Address parameter as the default node.
            root.Nodes.Add(defaultNode);

            #endregion

            #region Predefine sub-networks

            // SubNetworks index 0. Its eight parameters are Bitrate, Data Bits, Parity, Stop Bits,
            // delimiter, receive counter location, Statistics and transmit counter location.
            var masterSubNetwork = new Component()
            {
                Text = "Subnet",
                Description = "Subnet",
                Type = ComponentTypes.MasterSubNetwork,
            };

            // Index 3 selects "9600".
            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Bitrate",
                Index = 3,
                Type = ParameterTypes.EnumIndex,
                Items = new List<string>(new string[] {
                    "1200",
                    "2400",
                    "4800",
                    "9600",
                    "19200",
                    "35700",
                    "38400",
                    "57600",
                    "115200"
                })
            });

            // Items holds 7 then 8, so the default only shows "8" if ModbusDataBitTypes.Eight is
            // 1.
            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Data Bits",
                Type = ParameterTypes.EnumIndex,
                Index = (int)ModbusDataBitTypes.Eight,
                Items = new List<string>(new string[] {
                    "7",
                    "8"
                })
            });

            // The items None, Odd and Even must follow the ParityTypes order for Index to name the
            // right choice.
            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Parity",
                Type = ParameterTypes.EnumIndex,
                Index = (int)ParityTypes.None,
                Items = new List<String>(new string[] {
                    "None",
                    "Odd",
                    "Even",
                })
            });

            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Stop Bits",
                Type = ParameterTypes.EnumIndex,
                Index = (int)StopBitTypes.One,
                Items = new List<string>(new string[] {
                    "1",
                    "2"
                })
            });
            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Message Delimiter (10ms)",
                UInt16 = 0,
                Type = ParameterTypes.UInt16,
                IsHex = false
            });

            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Receive Counter Location",
                UInt16 = 0,
                IsHex = false,
                Type = ParameterTypes.UInt16
            });

            // Sits between the two counter locations, at Parameters[6] in this template.
            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Statistics",
                Items = new List<String>(new String[] {
                    "Disabled",
                    "Enable Receive Counter",
                    "Enable Transmit Counter",
                    "Enable Transmit/Receive Counter"
                }),
                Index = (int)StatisticsTypes.Disable,
                Type = ParameterTypes.EnumIndex
            });

            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Transmit Counter Location",
                UInt16 = 0,
                IsHex = false,
                Type = ParameterTypes.UInt16
            });

            // Index 0.
            root.SubNetworks.Add(masterSubNetwork);

            // SubNetworks index 1. It adds End Character Value and Use End Character after Stop
            // Bits, giving ten parameters, so every position from the delimiter on differs from
            // the first template.
            masterSubNetwork = new Component()
            {
                Text = "Subnet",
                Description = "Subnet",
                Type = ComponentTypes.GenericDataSubNetwork,
            };

            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Bitrate",
                Type = ParameterTypes.EnumIndex,
                Index = 3,
                Items = new List<string>(new string[] {
                    "1200",
                    "2400",
                    "4800",
                    "9600",
                    "19200",
                    "35700",
                    "38400",
                    "57600",
                    "115200"
                })
            });

            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Data Bits",
                Type = ParameterTypes.EnumIndex,
                Index = (int)ModbusDataBitTypes.Eight,
                Items = new List<string>(new string[] {
                    "7",
                    "8"
                })
            });

            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Parity",
                Type = ParameterTypes.EnumIndex,
                Index = (int)ParityTypes.None,
                Items = new List<String>(new string[] {
                    "None",
                    "Odd",
                    "Even",
                })
            });

            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Stop Bits",
                Type = ParameterTypes.EnumIndex,
                Index = (int)StopBitTypes.One,
                Items = new List<string>(new string[] {
                    "1",
                    "2"
                })
            });

            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "End Character Value",
                UInt16 = 0,
                Type = ParameterTypes.UInt16,
                IsHex = false
            });

            // Index 1 selects "Disabled".
            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Use End Character",
                Index = 1,
                Type = ParameterTypes.EnumIndex,
                Items = new List<String>(new String[] {
                    "Enabled",
                    "Disabled"
                })
            });

            // This subnet's delimiter is counted in 10 us units, while the first subnet uses 10
            // ms.
            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Message Delimiter (10us)",
                UInt16 = 1,
                Type = ParameterTypes.UInt16,
            });

            // The delimiter above defaults to 1, that is 10 us, while the first subnet's defaults
            // to 0.
            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Receive Counter Location",
                UInt16 = 0,
                IsHex = false,
                Type = ParameterTypes.UInt16
            });

            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Statistics",
                Items = new List<String>(new String[] {
                    "Disabled",
                    "Enable Receive Counter",
                    "Enable Transmit Counter",
                    "Enable Transmit/Receive Counter"
                }),
                Index = (int)StatisticsTypes.Disable,
                Type = ParameterTypes.EnumIndex
            });

            masterSubNetwork.Parameters.Add(new Parameter()
            {
                Text = "Transmit Counter Location",
                UInt16 = 0,
                IsHex = false,
                Type = ParameterTypes.UInt16
            });
            // Index 1.
            root.SubNetworks.Add(masterSubNetwork);

            #endregion

            #region Predefine communicator

            // The single communicator template copied by CreateCommunicator; all four of its
            // parameters are EnumIndex choices.
            var communicator = new Component()
            {
                Text = "Communicator",
                Type = ComponentTypes.Communicator
            };

            // With one item, Index 0 is the only valid choice.
            communicator.Parameters.Add(new Parameter()
            {
                Text = "Physical Interface",
                Items = new List<string>(new string[]
                {
                    "Serial"
                }),
                Index = 0,
                Type = ParameterTypes.EnumIndex
            });

            // Index 1 selects "Disabled".
            communicator.Parameters.Add(new Parameter()
            {
                Text = "Control Status Word",
                Index = 1,
                Items = new List<string>(new string[]
                {
                    "Enabled",
                    "Disabled"
                }),
                Type = ParameterTypes.EnumIndex
            });

            // Index 0 selects "Master Mode".
            communicator.Parameters.Add(new Parameter()
            {
                Text = "Protocol Mode",
                Items = new List<string>(new string[]
                {
                    "Master Mode",
                    "Generic Data Mode"
                }),
                Index = 0,
                Type = ParameterTypes.EnumIndex
            });

            // Parameters[3] is read by CreateRoot to pick the subnet template, so it must stay the
            // fourth parameter.
            communicator.Parameters.Add(new Parameter()
            {
                Text = "Physical Standard",
                Type = ParameterTypes.EnumIndex,
                Index = 0,
                Items = new List<String>(new String[] {
                    "RS232",
                    "RS485",
                    "RS422"
                }),
            });

            root.Communicators.Add(communicator);
            #endregion

            #region fieldBuss predefine
            // The single fieldbus template, which CreateFieldBus copies.
            var profibus = new Component
            {
                Text = "Fieldbus",
                Type = ComponentTypes.FieldBus
            };

            // The single item here is replaced with the device names by CreateFieldBus.
            profibus.Parameters.Add(new Parameter()
            {
                Text = "Fieldbus Type",
                Type = ParameterTypes.EnumIndex,
                Index = 0,
                Items = new List<string>(new string[] {
                    "PROFINET IO"
                })
            });


            root.FieldBuss.Add(profibus);
            #endregion

            // Published before the loaders run. The loaders fill this same instance, since root
            // and Predefined refer to one object.
            Predefined = root;

            // Devices load before Profinets, but neither loader reads the other's list; the two
            // lists only meet later, in CreateFieldBus.
            Predefined.LoadDevicesFromFile();
            root.LoadProfinetsFromFile();
        }

        /// <summary>
        /// Uses Devices.json from the working directory when it is there. Otherwise it builds two
        /// default devices.
        /// </summary>
        void LoadDevicesFromFile()
        {
            // A relative path, so it resolves against the process's current directory both when
            // checked and when read.
            string path = "Devices.json";

            // When the file is absent, the two devices below are added to the list, which is still
            // empty.
            if (!System.IO.File.Exists(path))
            {
                Device device = new Device()
                {
                    Name = "PNIO-ModbusTcp",
                    Hardware = 1,
                };
                // Memory map: base block 0x0800C000 with 1024 bytes, then three 4096-byte subnet
                // regions at 0x0800D000, 0x0800E000 and 0x0800F000, each 0x1000 apart.
                device.Base.Address = 0x0800C000;
                device.Base.Size = 1024;
                device.CONF = 0x00000000;
                device.ID = 0x00020401;
                device.PNIO.Address = 0x800C4000;
                device.PNIO.Size = 1024;
                // Three equal 4096-byte regions, which CreateRoot turns into three subnets.
                device.Subnets.Add(new Region { Address = 0x0800D000, Size = 4096 });
                device.Subnets.Add(new Region { Address = 0x0800E000, Size = 4096 });
                device.Subnets.Add(new Region { Address = 0x0800F000, Size = 4096 });
                // ProfinetType is matched against Profinet.Type in CreateProfinet. 1 matches the
                // default PROFINET entry.
                device.ProfinetType = 1;
                Devices.Add(device);


                // Second built-in device: every field matches the first except Name and ID.
                device = new Device()
                {
                    Name = "PNIO-ModbusRtuMaster",
                    Hardware = 1,
                };
                device.Base.Address = 0x0800C000;
                device.Base.Size = 1024;
                device.CONF = 0x00000000;
                device.ID = 0x00020501;
                device.PNIO.Address = 0x800C4000;
                device.PNIO.Size = 1024;
                device.Subnets.Add(new Region { Address = 0x0800D000, Size = 4096 });
                device.Subnets.Add(new Region { Address = 0x0800E000, Size = 4096 });
                device.Subnets.Add(new Region { Address = 0x0800F000, Size = 4096 });
                device.ProfinetType = 1;
                Devices.Add(device);
            }
            else
            {
                // ReadAllText is outside the try, so a read failure is not swallowed. It
                // propagates out of the static constructor, and later uses of the type then throw
                // TypeInitializationException.
                String jsonString = System.IO.File.ReadAllText(path);
                // If parsing throws, the error is swallowed and Devices stays as the empty list it
                // started as. CreateFieldBus then has no device to pick.
                try
                {
                    // A file holding only the JSON literal null deserializes to null, and that
                    // null becomes Devices.
                    var data = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Device>>(jsonString);
                    // Replaces the whole list, so the file fully defines the device set.
                    Devices = data;
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Reads Profinets.json as UTF-8 when it is present. A parse failure is swallowed and
        /// leaves the list empty.
        /// </summary>
        void LoadProfinetsFromFile()
        {
            // Same relative-path lookup as Devices.json.
            string path = "Profinets.json";

            if (System.IO.File.Exists(path))
            {
                // Here the read is inside the try as well, so read and parse failures are both
                // swallowed.
                try
                {
                    String jsonString = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
                    var data = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Profinet>>(jsonString);
                    // Replaces the list, so the file's entries must carry the Type values that
                    // devices refer to through ProfinetType.
                    Profinets = data;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // Type 1 is the value that default devices reference through ProfinetType.
                var profinet = new Profinet()
                {
                    Text = "PROFINET",
                    Type = 1
                };

                // The parameters are, in order, Device Name, IP, Gateway and Mask; each value goes
                // in the String or IP property that matches its Type.
                profinet.Parameters.Add(new Parameter()
                {
                    Text = "Device Name",
                    String = "pn2free",
                    Type = ParameterTypes.String
                });

                profinet.Parameters.Add(new Parameter()
                {
                    Text = "IP",
                    IP = "127.0.0.1",
                    Type = ParameterTypes.IPAddress
                });

                profinet.Parameters.Add(new Parameter()
                {
                    Text = "Gateway",
                    IP = "192.168.0.1",
                    Type = ParameterTypes.IPAddress
                });

                profinet.Parameters.Add(new Parameter()
                {
                    Text = "Mask",
                    IP = "255.255.255.0",
                    Type = ParameterTypes.IPAddress
                });

                // The list started empty, so this is the only entry and CreateProfinet(1) finds
                // it.
                this.Profinets.Add(profinet);
            }
        }
        /// <summary>
        /// Every Create method copies by a JSON round trip, so the result shares no objects with
        /// its template.
        /// </summary>
        public Frame CreateFrame(Frame proto)
        {
            // A null proto serializes to "null" and comes back as null.
            return JsonConvert.DeserializeObject<Frame>(JsonConvert.SerializeObject(proto));
        }
        /// <summary>
        /// A position outside the list throws from the list indexer.
        /// </summary>
        public Frame CreateFrame(int type)
        {
            // type is a position in Frames, not a lookup by Frame.Type.
            return JsonConvert.DeserializeObject<Frame>(JsonConvert.SerializeObject(Frames[type]));
        }

        /// <summary>
        /// Relies on each FrameTypes value equalling its frame's position; FrameTypes.Data, for
        /// example, must be 6 to reach the Data frame.
        /// </summary>
        public Frame CreateFrame(FrameTypes type)
        {
            return JsonConvert.DeserializeObject<Frame>(JsonConvert.SerializeObject(Frames[(int)type]));
        }

        /// <summary>
        /// Copies whatever exchange it is given, frames and parameters included; the static
        /// constructor uses it to derive write exchanges from earlier ones.
        /// </summary>
        public Exchange CreateExchange(Exchange proto)
        {
            return JsonConvert.DeserializeObject<Exchange>(JsonConvert.SerializeObject(proto));
        }
        /// <summary>
        /// After construction the positions are Query 0, Response 1, the write exchanges 2 to 5,
        /// Produce 6 and Consume 7, and ExchangeTypes values must match them.
        /// </summary>
        public Exchange CreateExchange(ExchangeTypes type)
        {
            return JsonConvert.DeserializeObject<Exchange>(JsonConvert.SerializeObject(Exchanges[(int)type]));
        }

        /// <summary>
        /// Copies the group together with its exchanges and their frames.
        /// </summary>
        public Group CreateGroup(Group proto)
        {
            return JsonConvert.DeserializeObject<Group>(JsonConvert.SerializeObject(proto));
        }
        /// <summary>
        /// Searches by Type rather than by position. It throws when no group has that type.
        /// </summary>
        public Group CreateGroup(GroupTypes type)
        {
            // Linear scan in list order; the first group with a matching Type wins.
            foreach (var item in Groups)
            {
                if(item.Type == type)
                {
                    return CreateGroup(item);
                }
            }
            // The thrown type is DllNotFoundException, so a caller catching by type has to catch
            // that one.
            throw new System.DllNotFoundException(string.Format("Group's type {0} not found", type));
        }

        /// <summary>
        /// Copies any node passed in, not only entries from Nodes.
        /// </summary>
        public Node CreateNode(Node node)
        {
            return JsonConvert.DeserializeObject<Node>(JsonConvert.SerializeObject(node));
        }

        /// <summary>
        /// Only two templates exist, so a SubNetworkTypes value above 1 throws from the list
        /// indexer.
        /// </summary>
        public Component CreateSubNetwork(SubNetworkTypes type)
        {
            return JsonConvert.DeserializeObject<Component>(JsonConvert.SerializeObject(SubNetworks[(int)type]));
        }

        /// <summary>
        /// The copy gets UpdateCommands before it is returned. The other Create methods return the
        /// copy as is.
        /// </summary>
        public Node CreateNode(NodeTypes type)
        {
            // Nodes[(int)type]: Default 0, Broadcast 1, GenericData 2.
            var node = JsonConvert.DeserializeObject<Node>(JsonConvert.SerializeObject(Nodes[(int)type]));
            node.UpdateCommands();
            return node;
        }

        /// <summary>
        /// Entries past index 0 are never read here.
        /// </summary>
        public Component CreateCommunicator()
        {
            return JsonConvert.DeserializeObject<Component>(JsonConvert.SerializeObject(Communicators[0]));
        }

        /// <summary>
        /// Replaces the fieldbus type choices with the device names and selects the first one. With
        /// no devices, Items[0] throws.
        /// </summary>
        public Component CreateFieldBus()
        {
            var bus = JsonConvert.DeserializeObject<Component>(JsonConvert.SerializeObject(FieldBuss[0]));
            // Names are collected in Devices order, so Index 0 names the first device.
            var ls = new List<string>();
            foreach (var item in Devices)
            {
                ls.Add(item.Name);
            }
            bus.Parameters[0].Items = ls;
            bus.Parameters[0].Index = 0;
            // GetDeviceByName returns the entry held in Devices itself. With two devices of the
            // same name the first one wins, and that is the one Index 0 names anyway.
            bus.Device = GetDeviceByName(bus.Parameters[0].Items[0]);
            // CreateProfinet returns null when no entry has the device's ProfinetType, and that
            // null is added to the list.
            bus.Profinets.Add(CreateProfinet(bus.Device.ProfinetType));

            return bus;
        }
        /// <summary>
        /// Returns the first device with an exact, case-sensitive name match, or null when none
        /// matches.
        /// </summary>
        public Device GetDeviceByName(string devName)
        {
            foreach (var item in Devices)
            {
                if(item.Name == devName)
                {
                    return item;
                }
            }
            return null;
        }
        public Profinet CreateProfinet(int type)
        {
            // The first Profinet with the given Type is copied, so any later entry with the same
            // Type is never used.
            foreach (var item in Profinets)
            {
                if(item.Type == type)
                {
                    return JsonConvert.DeserializeObject<Profinet>(JsonConvert.SerializeObject(item));
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a new project: fieldbus, communicator, then one subnet per device subnet region.
        /// The three default regions give three subnets.
        /// </summary>
        public Root CreateRoot()
        {
            // Components index 0 is the fieldbus and index 1 the communicator, so with three
            // regions the subnets fill positions 2 to 4.
            var root = new Root();
            // The project name comes from the application's "New Project" resource, so this needs
            // a running WPF Application.
            root.Text = Application.Current.FindResource("New Project") as String;
            var bus = CreateFieldBus();
            bus.Parent = root;
            root.Components.Add(bus);

            var communicator = CreateCommunicator();
            communicator.Parent = root;
            root.Components.Add(communicator);

            // Only the number of regions is used; their addresses and sizes are not read here.
            for (int i = 0; i < bus.Device.Subnets.Count; i++)
            {
                // Communicator Parameters[3] is Physical Standard. Index 0 (RS232) picks the RS232
                // template, and every other value picks RS485.
                var subnet = CreateSubNetwork((communicator.Parameters[3].Index == 0) ? SubNetworkTypes.RS232 : SubNetworkTypes.RS485);
                subnet.Parent = root;
                root.Components.Add(subnet);
            }

            return root;
        }
    }
}
