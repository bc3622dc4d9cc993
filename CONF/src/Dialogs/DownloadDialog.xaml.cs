/*
 * Writes a Device's configuration to a serial port picked from the ports found on load; with no
 * ports, the dialog closes with a false result. The download sends the device's own bytes, then
 * each child port's bytes. Each block is cut into packets of at most MaxPackageLength data bytes,
 * addressed at the block's base address plus the packet's offset. After every packet it waits for
 * a reply, and the first failed packet closes the port and stops the download.
 */
namespace CONF.Dialogs
{
	using System;
	using System.Linq;
	using System.Text;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Threading;
	using System.IO.Ports;
	using System.IO;
	using System.Diagnostics.CodeAnalysis;
	using CONF.Services;
	/// <summary>
	/// DownloadDialog.xaml 的交互逻辑
	/// </summary>
	public partial class DownloadDialog : Window
	{
		private SerialPort serialPort;
		private readonly int MaxPackageLength = 120;
		


		public DownloadDialog()
		{
			InitializeComponent();

			Loaded += (sender, e) =>
			{
				var portNames = SerialPort.GetPortNames();
				if (portNames == null || portNames.Length < 1)
				{
					MessageBox.Show("No Found COM!!!");
					DialogResult = false;
					Close();
				}
				else
				{
					this.listBox.ItemsSource = portNames;
					this.listBox.SelectedIndex = 0;
				}
			};
		}

		public Device Device { get; set; }

		private void DownloadClick(object sender, RoutedEventArgs e)
		{

			string comPortName = listBox.SelectedItem as string;
			if (string.IsNullOrEmpty(comPortName))
			{
				return;
			}
			InitConnection(comPortName); //初始化串口
			try
			{
				if (!serialPort.IsOpen)
				{
					serialPort.Open();
				}

			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
				return;
			}

			if (this.Device != null)
			{
				byte[] data = this.Device.GetBytes();
				uint offset = this.Device.BaseAddress;
				int startIndex = 0;
				while (startIndex < data.Length)
				{
					// GetPackage moves startIndex past the bytes it packed, which ends the loop:
					// 300 bytes go out as packets of 120, 120 and 60.
					var sendData = GetPackage(data, ref startIndex, offset);
					// Stops the whole download on the first packet without a proper reply, closing
					// the port.
					if (!SendingData(sendData, 0, sendData.Length))
					{
						serialPort.Close();
						return;
					}
				}

				foreach (Port port in this.Device.Children)
				{
					if (port != null)
					{
						var portData = port.GetBytes();
						offset = port.BaseAddress;
						startIndex = 0;
						while (startIndex < portData.Length)
						{
							var sendData = GetPackage(portData, ref startIndex, offset);
							if (!SendingData(sendData, 0, sendData.Length))
							{
								serialPort.Close();
								return;
							}
						}
					}
				}

				serialPort.Close();
			}
		}

		/// <summary>
		/// Packs two fixed header bytes, the four address bytes passed through Utils.EndianHandle,
		/// a length byte, the data and a checksum. The checksum starts at 120 and adds the address,
		/// length and data bytes, wrapping at 256.
		/// </summary>
		private byte[] GetPackage(byte[] data, ref int offset, uint address)
		{
			MemoryStream stream = new MemoryStream();
			stream.WriteByte(0x68);
			stream.WriteByte(0x10);
			byte checksum = (byte)this.MaxPackageLength;
			byte[] addrBytes = BitConverter.GetBytes((int)(offset + address));
			Utils.EndianHandle(addrBytes, 4);
			stream.Write(addrBytes, 0, addrBytes.Length);
			for (int i = 0; i < addrBytes.Length; i++)
			{
				checksum += addrBytes[i];
			}
			
			// Takes what is left from offset, capped at MaxPackageLength; the length has to fit in
			// one byte.
			int length = data.Length - offset;
			if (length > MaxPackageLength)
			{
				length = MaxPackageLength;
			}
			stream.WriteByte((byte)length);
			checksum += (byte)length;
			for (int i = 0; i < length; i++)
			{
				checksum += data[i + offset];
			}
			stream.Write(data, offset, length);
			stream.WriteByte(checksum);
			offset = offset + length;
			return stream.ToArray();

		}

		private void InitConnection(string comPortName)
		{
			if (serialPort == null)
			{
				serialPort = SerialPortService.InitSerialPort(comPortName);
			}
			// Builds a new port when a different name is picked; the old one is released first.
			if (serialPort.PortName != comPortName)
			{
				serialPort.Dispose();
				serialPort = SerialPortService.InitSerialPort(comPortName);
			}
		}

		/// <summary>
		/// After writing, reads until a read returns 0 or times out. Only a timeout counts as
		/// success; a write error, another read error or a read of 0 bytes returns false.
		/// </summary>
		private bool SendingData(byte[] data, int start, int length)
		{
			if (serialPort != null)
			{
				try
				{
					serialPort.Write(data, start, length);
				}
				catch
				{
					return false;
				}
				byte[] recevice = new byte[1024];
				int s = 0;
				do
				{
					try
					{
						s = serialPort.Read(recevice, 0, recevice.Length);
					}
					catch (Exception e)
					{
						if (e is System.TimeoutException)
						{
							return true;
						}
						break;
					}
				} while (s != 0);
				return false;
			}
			else
			{
				return false;
			}
		}
	}
}
