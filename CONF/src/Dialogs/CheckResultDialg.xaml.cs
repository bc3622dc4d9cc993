/*
 * Shows, for a Device, which bytes of its input and output regions the enabled command types use,
 * and where they clash. On load it gathers every command under the device's ports, protocols and
 * nodes, and builds two grids of 16-cell rows. The output grid continues on the row where the
 * input region ends. The list of typed commands gives one check box per type. Any change to it
 * reruns CheckConflict, which clears the cells and marks each byte claimed by the enabled
 * commands. It marks conflicts, input, output or swap, using the position of each type in that
 * list as its on/off switch.
 */
namespace CONF.Dialogs
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Data;
	using System.Windows.Input;
	using System.Collections.ObjectModel;
	using NLog;
	using System.IO.Ports;
	/// <summary>
	/// CheckResult.xaml 的交互逻辑
	/// </summary>
	public partial class CheckResultDialg : Window
	{
		private NLog.Logger log = NLog.LogManager.GetLogger("CheckResultDialg.xaml.cs");
		public CheckResultDialg()
		{
			InitializeComponent();

			// The grids are built only here, so Device must be set before the window is shown.
			Loaded += (sender, e) =>
			{
				log.Debug("Window Loading...");

				if (Device == null)
				{
					log.Error("Device is null !!!" + Environment.NewLine + Environment.NewLine);
				}
				// Flattens every command under the ports; null protocol, node or command lists are
				// skipped.
				var cmds = new List<Command>();
				foreach (Port port in Device.Children)
				{
					if (port.protocol != null)
					{
						foreach (Protocol prtc in port.protocol)
						{
							if (prtc.nodes != null)
							{
								foreach (Node node in prtc.nodes)
								{
									if (node.Commands != null)
									{
										foreach (Command cmd in node.Commands)
										{
											cmds.Add(cmd);
										}
									}
								}
							}
						}
					}
				}
				allcmds = cmds;

				log.Debug(() =>
				{
					StringBuilder sb = new StringBuilder();
					sb.AppendLine("All cmds for checking...");
					foreach (Command cmd in cmds)
					{
						sb.AppendLine(cmd.name);
					}
					sb.AppendLine();
					return sb.ToString();
				});

				log.Debug(() =>
				{
					StringBuilder sb = new StringBuilder();
					sb.AppendLine("the Input/Output Region value for conflict checking...");
					sb.AppendFormat("Input Length: {0}\n Output Length: {1}\n", Device.input_len, Device.output_len);
					sb.AppendLine();
					return sb.ToString();
				});


				var inputCollection = new ObservableCollection<ConflictDectionItem>();
				var outputCollection = new ObservableCollection<ConflictDectionItem>();
				// Rounds up to whole rows: input_len 20 gives (20+15)/16 = 2 rows, with indexes 0
				// and 16.
				for (int i = 0; i < (Device.input_len + 15) / 16; i++)
				{     //保证有(inLength+ 15)/16行

					int length = 16;
					var item = new ConflictDectionItem
					{
						Index = i * 16,
						Items = new ObservableCollection<ConflictDectionItemSates>(new ConflictDectionItemSates[length])
					};

					inputCollection.Add(item);
				}

				// The number of cells the input region fills in its last row; those cells belong
				// to the input grid, and the rest of that row is marked None.
				OutputRegionOffset = Device.input_len % 16;
				if (OutputRegionOffset > 0)
				{
					for (int i = OutputRegionOffset; i < 16; i++)
					{
						inputCollection[Device.input_len / 16].Items[i] = ConflictDectionItemSates.None;
					}
				}

				for (int i = 0; i < (Device.output_len + OutputRegionOffset + 15) / 16; i++)
				{
					int length = 16;
					// The output grid starts on the row where the input region ends, so each grid
					// cell keeps its absolute byte address. With input_len 20 and output_len 10,
					// the offset is 4 and (10+4+15)/16 = 1 row with index 16.
					var item = new ConflictDectionItem
					{

						Index = (Device.input_len / 16) * 16 + i * 16,
						Items = new ObservableCollection<ConflictDectionItemSates>(new ConflictDectionItemSates[length])
					};

					outputCollection.Add(item);
				}

				// Cells before the offset belong to the input region and are marked None in the
				// output grid.
				if (OutputRegionOffset != 0)
				{
					for (int i = 0; i < OutputRegionOffset; i++)
					{
						outputCollection[0].Items[i] = ConflictDectionItemSates.None;
					}
				}
				// Blanks the tail of the last output row; in the example above (4+10)%16 = 14, so
				// cells 14 and 15 become None.
				int lastIndex = (OutputRegionOffset + Device.output_len) % 16;
				if (lastIndex % 16 != 0)
				{
					for (int i = lastIndex % 16; i < 16; i++)
					{
						outputCollection[outputCollection.Count - 1].Items[i] = ConflictDectionItemSates.None;
					}
				}

				this.dataGridInput.ItemsSource = inputCollection;
				this.dataGridOutput.ItemsSource = outputCollection;

				this.inputSource = inputCollection;
				this.outputSource = outputCollection;

				InitCmds();
				CheckConflict();
			};
		}


		public Device Device { get; set; }

		/// <summary>
		/// Spreads a flat list of states over rows of 16: state i goes to row i/16 and column i%16.
		/// Rows below 16 go to the input grid, and later rows go to the output grid counted again
		/// from 0.
		/// </summary>
		public void SetStates(IList<ConflictDectionItemSates> states)
		{
			for (int i = 0; i < states.Count; i++)
			{
				int index = i / 16;
				if (index < 16)
				{
					inputSource[index].Items[i % 16] = states[i];
				}
				else
				{
					outputSource[index - 16].Items[i % 16] = states[i];
				}
			}
		}

		private void CheckStateChanged(object sender, RoutedEventArgs e)
		{
			CheckConflict();
		}

	private System.Collections.Generic.IList<Command> allcmds;

		/// <summary>
		/// Setting the list rebuilds the check boxes, each one enabled to begin with.
		/// </summary>
		public System.Collections.Generic.IList<Command> TypedCmds
		{
			get
			{
				return typedcmds;
			}
			set
			{
				typedcmds = value;
				InitCmds();
			}
		}

		private void InitCmds()
		{
			listBoxCmds.ItemsSource = null;
			if (typedcmds != null)
			{
				List<CheckItem> items = new List<CheckItem>();
				foreach (Command cmd in typedcmds)
				{
					items.Add(new CheckItem
					{
						IsEnabled = true,
						Cmd = cmd
					});
				}
				listBoxCmds.ItemsSource = items;
			}

		}

		private int OutputRegionOffset;
		private IList<ConflictDectionItem> inputSource;
		private IList<ConflictDectionItem> outputSource;
		private IList<Command> typedcmds;
		/// <summary>
		/// Resets only cells inside the two regions to Empty; the padding cells keep None.
		/// </summary>
		private void ClearState()
		{
			for (int i = 0; i < this.Device.input_len; i++)
			{
				this.inputSource[i / 16].Items[i % 16] = ConflictDectionItemSates.Empty;
			}
			for (int i = 0; i < this.Device.output_len; i++)
			{
				int pos = i + this.OutputRegionOffset;
				this.outputSource[pos / 16].Items[pos % 16] = ConflictDectionItemSates.Empty;
			}
		}

		/// <summary>
		/// Bails out while inputSource is still null, since check boxes raise Checked while the
		/// list is first laid out, before Loaded builds the grids.
		/// </summary>
		private void CheckConflict()
		{
			// Check boxes raise Checked while the list is first laid out, before Loaded builds the grids.
			if (this.inputSource == null)
			{
				return;
			}
			var cur = this.Cursor;
			this.Cursor = Cursors.Wait;
			this.ClearState();

			var items = this.listBoxCmds.ItemsSource as IList<CheckItem>;
			if (items != null)
			{
				// The check box at position k switches every command whose type is k, so the typed
				// list must be in type order.
				bool[] booltab = new bool[this.typedcmds.Count];
				for (int i = 0; i < items.Count; i++)
				{
					booltab[i] = items[i].IsEnabled;
				}
				// One byte per address across both regions, with output addresses placed after
				// input_len. iMap holds input use, oMap output use, and conflictMap gets 0xff for
				// a byte claimed a second time.
				byte[] iMap = new byte[this.Device.input_len + this.Device.output_len];
				byte[] oMap = new byte[this.Device.input_len + this.Device.output_len];
				byte[] conflictMap = new byte[iMap.Length];

				if (this.allcmds == null || this.typedcmds == null)
				{
					return;
				}

				foreach (var cmd in this.allcmds)
				{
					if (booltab[cmd.type])
					{
						switch (cmd.type)
						{
							case (int)InsideCmdType.ReadBits:
							case (int)InsideCmdType.WriteMultiBits:
								#region com_bit tst bit

								// Bit ranges: pxs[2] bits start at bit pxs[4] + pxs[3]*8. For
								// example, pxs[3]=2, pxs[4]=3 and pxs[2]=10 cover bits 19 to 28,
								// which are bits 3 to 7 of byte 2 and bits 0 to 4 of byte 3.
								ushort pos = cmd.pxs[2].unsigned_short_value;   //遥信pos

								ushort coilType = cmd.pxs[3].unsigned_short_value;
								int offset = cmd.pxs[4].unsigned_char_value + coilType * 8;

								for (int i = 0; i < pos; i++)
								{
									int index = (offset + i) / 8;
									int mod = (offset + i) % 8;
									if ((iMap[index] & (1 << mod)) != 0)
									{
										conflictMap[index] = 0xff;
									}
									else
									{
										iMap[index] |= (byte)(1 << mod);
									}
								}

								#endregion
								//跳出swith
								break;

							case (int)InsideCmdType.ReadRegs:
							case (int)InsideCmdType.WriteMultiRegs:
								#region com_register to com_num4

								// Register ranges: pxs[2] registers from byte pxs[3], two whole
								// bytes each. A byte already used is marked as a conflict rather
								// than claimed again.
								ushort baseAddr = cmd.pxs[3].unsigned_short_value;
								ushort len = cmd.pxs[2].unsigned_short_value;
								for (int i = 0; i < len * 2; i += 2)
								{

									if (iMap[baseAddr + i] > 0)
									{
										conflictMap[baseAddr + i] = 0xff;
									}
									else
									{
										iMap[baseAddr + i] = 0xff;
									}
									if (iMap[baseAddr + i + 1] > 0)
									{
										conflictMap[baseAddr + i + 1] = 0xff;
									}
									else
									{
										iMap[baseAddr + i + 1] = 0xff;
									}
								}
								#endregion
								//跳出swith
								break;

							case (int)InsideCmdType.ReadBit:
								#region com_bit wr bit
								// A single output bit: bit pxs[3] of byte pxs[2].
								ushort wrAddr = cmd.pxs[2].unsigned_short_value;   //遥控pos
								byte wrPos = cmd.pxs[3].unsigned_char_value;


								if ((oMap[wrAddr] & (1 << wrPos)) != 0)
								{
									conflictMap[wrAddr] = 0xff;
								}
								else
								{
									oMap[wrAddr] |= (byte)(1 << wrPos);
								}
								#endregion
								//跳出swith
								break;
							case (int)InsideCmdType.ReadReg:
								#region com_byte
								// One register in the output map: the two bytes starting at
								// pxs[2].
								ushort addr5 = cmd.pxs[2].unsigned_short_value;
								if (oMap[addr5] != 0)
								{
									conflictMap[addr5] = 0xff;
								}
								else
								{
									oMap[addr5] = 0xff;
								}
								if (oMap[addr5 + 1] != 0)
								{
									conflictMap[addr5 + 1] = 0xff;
								}
								else
								{
									oMap[addr5 + 1] = 0xff;
								}
								#endregion
								//跳出swith
								break;
							case (int)InsideCmdType.ReadHeartBit:
								#region fuq_force single coil
								// The same bit-range layout as the input bit commands, recorded in
								// the output map.
								ushort coiltype6 = cmd.pxs[3].unsigned_short_value;
								ushort pos6 = cmd.pxs[2].unsigned_short_value;
								int pos6temp = cmd.pxs[4].unsigned_char_value + coiltype6 * 8;

								for (int i = 0; i < pos6; i++)
								{
									int index = (pos6temp + i) / 8;
									int mod = (pos6temp + i) % 8;
									if ((oMap[index] & (1 << mod)) != 0)
									{
										conflictMap[index] = 0xff;
									}
									else
									{
										oMap[index] |= (byte)(1 << mod);
									}
								}

								#endregion
								//跳出swith
								break;

							case (int)InsideCmdType.WriteRegs:
								#region fuq_force  multipe register  fuq_write_regs15Port  fuq_write register fc15,fc16

								// The same register-range layout as the input register commands,
								// recorded in the output map.
								ushort addr7 = cmd.pxs[3].unsigned_short_value;
								ushort len7 = cmd.pxs[2].unsigned_short_value;
								for (int i = 0; i < len7 * 2; i += 2)
								{
									if ((oMap[addr7 + i] & 0xff) != 0)
									{
										conflictMap[addr7 + i] = 0xff;
									}
									else
									{
										oMap[addr7 + i] |= 0xff;
									}
									if ((oMap[addr7 + i + 1] & 0xff) != 0)
									{
										conflictMap[addr7 + i + 1] = 0xff;
									}
									else
									{
										oMap[addr7 + i + 1] |= 0xff;
									}
								}
								#endregion
								break;
						}

					}
				}

				// For input cells, a conflict wins over output use (shown as Swap), which wins
				// over plain input use.
				for (int i = 0; i < Device.input_len; i++)
				{
					if (conflictMap[i] == 0xff)
					{
						inputSource[i / 16].Items[i % 16] = ConflictDectionItemSates.Conflict;
					}
					else if (oMap[i] != 0)
					{
						inputSource[i / 16].Items[i % 16] = ConflictDectionItemSates.Swap;
					}
					else if (iMap[i] != 0)
					{
						inputSource[i / 16].Items[i % 16] = ConflictDectionItemSates.Input;
					}
				}

				// The map index is shifted by input_len, and the grid position by the offset;
				// since the output grid starts at row input_len/16, both name the same absolute
				// byte.
				for (int i = 0; i < this.Device.output_len; i++)
				{
					int index = i + Device.input_len;
					int pos = i + OutputRegionOffset;
					if (conflictMap[index] == 0xff)

					{
						outputSource[pos / 16].Items[pos % 16] = ConflictDectionItemSates.Conflict;
					}
					else if (oMap[index] != 0)
					{
						outputSource[pos / 16].Items[pos % 16] = ConflictDectionItemSates.Output;
					}
				}
			}
			this.Cursor = cur;
		}
	}

	/// <summary>
	/// Turns a byte into eight flags, lowest bit first: 0x05 gives true, false, true, then five
	/// false.
	/// </summary>
	class DetailConverter : IValueConverter
	{

		public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value != null)
			{
				byte v = (byte)value;
				bool[] states = new bool[8];
				for (int i = 0; i < 8; i++)
				{
					states[i] = (((v >> i) & 1) == 1) ? true : false;
				}
				return states;
			}
			return null;
		}

		/// <summary>
		/// Works one way only; edits are not turned back into a byte.
		/// </summary>
		public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}


	class CheckItem
	{
		public bool IsEnabled
		{
			get;
			set;
		}
		public Command Cmd
		{
			get;
			set;
		}
	}
}
