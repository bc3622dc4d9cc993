/*
 * Shows the about window, with the version text taken from the running assembly's version and the
 * title from the first AssemblyDescriptionAttribute on that assembly.
 */
namespace CONF.Dialogs
{
	using System;
	using System.Reflection;
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// AboutDialog.xaml 的交互逻辑
	/// </summary>
	public partial class AboutDialog : Window
	{
		public AboutDialog()
		{
			InitializeComponent();
			version.Text = string.Format("版本: {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString());
			this.Title = string.Format("关于 {0}", (Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0] as AssemblyDescriptionAttribute).Description);
		}
	}
}
