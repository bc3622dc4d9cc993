/*
 * Collects connection settings for either a serial port or a TCP address, with one tab for each.
 * The IsSerialPort flag and the tab selection follow each other: the tab's index sets the flag,
 * and each tab's Loaded handler acts only when its mode is the current one. The serial tab fills
 * the port list, and the TCP tab checks the address text. Both checks share the error field and
 * enable their own OK button from it. On OK in serial mode, a port is built through
 * SerialPortService unless the service's current port already matches the chosen name.
 */
namespace CONF.Dialogs
{
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.IO.Ports;
	using System.Net;
	using System.Text.RegularExpressions;

	/// <summary>
	/// COMMSetupDialog.xaml 的交互逻辑
	/// </summary>
	public partial class COMMSetupDialog : Window
	{

		/// <summary>
		/// 当前显示的如果为true，则显示串口设置项，否则显示的是网口设置项
		/// </summary>
		public bool IsSerialPort { get; set; } = true;

		public COMMSetupDialog()
		{
			InitializeComponent();

			// Object initializers run after this constructor, so the flag is still its default
			// true here; the tab Loaded handlers select the right tab again later.
			this.tabControl.SelectedIndex = this.IsSerialPort ? 0 : 1;
		}

		public string IP
		{
			get
			{
				return this.textBoxIP.Text;
			}
			set
			{
				this.textBoxIP.Text = value;
			}
		}

		private SerialPort selectedPort;
		public SerialPort SelectedPort
		{
			get
			{
				return this.selectedPort;
			}
			set
			{
				selectedPort = value;
				// Before the window has loaded, only the field is stored; the list gets its items
				// later in InitComList.
				if (this.IsLoaded)
				{
					this.comList.SelectedItem = value?.PortName;
				}
			}
		}

		private void InitComList()
		{
			// With no ports found, the user is told, the list is cleared and the serial OK button
			// stays disabled.
			string[] comNames = SerialPort.GetPortNames();
			error = false;
			if (comNames.Length < 1)
			{
				MessageBox.Show("没有COM口可用");
				error = true;
			}
			if (!error)
			{
				comList.ItemsSource = comNames;
				// Preselects the port the service already holds, so reopening the dialog shows the
				// current choice; otherwise the first name is picked.
				if (Services.COMMOperationService.SerialPort != null)
				{
					comList.SelectedItem = Services.COMMOperationService.SerialPort.PortName;
				}
				else
				{
					comList.SelectedIndex = 0;
				}
			}
			else
			{
				comList.ItemsSource = null;
			}

			if (error)
			{
				commOK.IsEnabled = false;
			}
			else
			{
				commOK.IsEnabled = true;
			}
		}

		private void OKClick(object sender, RoutedEventArgs e)
		{
			string item = comList.SelectedItem as string;

			if (IsSerialPort)
			{
				// A new port is built when the service has none, when selectedPort is not the
				// service's port, or when its name differs from the chosen item; otherwise
				// selectedPort is kept as it is.
				if (Services.COMMOperationService.SerialPort == null || selectedPort != Services.COMMOperationService.SerialPort || Services.COMMOperationService.SerialPort.PortName != item)
				{
					selectedPort = Services.SerialPortService.InitSerialPort(item);
				}
			}
			this.DialogResult = true;
			this.Close();
		}

		private volatile bool error = false;
		private volatile bool comLoaded=false;
		/// <summary>
		/// Runs only after the sender has loaded, so text set before the window appears is not
		/// checked here.
		/// </summary>
		private void TextBoxIP_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender == null)
			{
				return;
			}

			if ((sender as FrameworkElement).IsLoaded)
			{
				string strIP = textBoxIP.Text;
				error = false;
				errorMsg.Text = "";
				if (strIP != null)
				{
					strIP = strIP.Trim();
				}
				// Text that is empty or only blanks counts as no address.
				if (string.IsNullOrEmpty(strIP))
				{
					errorMsg.Text = "IP地址不能为空";
					error = true;
				}
				if (!error)
				{
					// The pattern asks for four dot-separated parts of one to three digits, with a
					// last part that is not 0; IPAddress.TryParse then checks the text again.
					if (!Regex.IsMatch(strIP, @"^(([12][0-9][0-9]|[1-9][0-9]|[0-9])\.){3}([12][0-9][0-9]|[1-9][0-9]|[1-9])$"))
					{ //判断IP地址是否合法
						errorMsg.Text = "IP地址输入不合法";
						error = true;
					}
				}
				IPAddress address;
				if (!error)
				{
					if (!IPAddress.TryParse(strIP, out address))
					{
						errorMsg.Text = "IP地址输入不合法";
						error = true;
					};
				}

				if (error)
				{
					tcpOK.IsEnabled = false;
				}
				else
				{
					tcpOK.IsEnabled = true;
				}
			}
		}



		/// <summary>
		/// Fills the port list only once the window has loaded and serial mode is active.
		/// </summary>
		private void TabItem_Loaded(object sender, RoutedEventArgs e)
		{
			if (this.IsLoaded == true && this.IsSerialPort == true)
			{
				this.comLoaded = true;
				this.InitComList();
				this.tabItemCOM.IsSelected = true;
			}
		}

		private void TabItem_Loaded_1(object sender, RoutedEventArgs e)
		{
			if (this.IsLoaded && !IsSerialPort)
			{
				// The loaded window as sender lets the check run on the current address, so the OK
				// button follows it from the start.
				this.TextBoxIP_TextChanged(this, null);
				tabItemTCP.IsSelected = true;
			}
		}

		/// <summary>
		/// A confirmed search copies the found address into the text box, which runs the address
		/// check through TextChanged.
		/// </summary>
		private void SerachClick(object sender, RoutedEventArgs e)
		{
			SearchDeviceDialog dialog = new SearchDeviceDialog();
			dialog.Owner = Application.Current.MainWindow;
			dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			bool? result = dialog.ShowDialog();
			if (result == true)
			{
				IP = dialog.IP;
			}
		}

		/// <summary>
		/// Index 0 is the serial tab, so any other tab means TCP mode.
		/// </summary>
		private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			TabControl control = sender as TabControl;
			if (control != null)
			{
				IsSerialPort = control.SelectedIndex == 0;
			}

		}

		private void Grid_Unloaded(object sender, RoutedEventArgs e)
		{
			comLoaded = false;
		}
	}
}
