/*
 * Lists the *.dds files in the current working directory and returns the chosen full path through
 * FileName. Each item keeps the full path with a short name that drops folder and extension. OK
 * sets DialogResult to true, which in WPF also closes the window; a double-click does the same.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;

namespace CONF.Dialogs
{
    /// <summary>
    /// TemplateDialog.xaml 的交互逻辑
    /// </summary>
    public partial class TemplateDialog : Window
    {
        public TemplateDialog()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(DialogLoaded);
        }

        void DialogLoaded(object sender, RoutedEventArgs e)
        {
            // Only the current working directory is searched, not subfolders, so the list depends
            // on where the program was started.
            string[] files = Directory.GetFiles(Environment.CurrentDirectory,"*.dds");
            List<ItemViewModel> list = new List<ItemViewModel>();
            foreach (var s in files)
            {
                list.Add(new ItemViewModel { FileName=s, ShowName=System.IO.Path.GetFileNameWithoutExtension(s)});
            }
            this.listBox.ItemsSource = list;
            this.listBox.SelectedIndex = 0;
        }

        private void OKClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        /// <summary>
        /// 选中的文件名
        /// </summary>
        public string FileName
        {
            get
            {
                // Returns null whenever nothing is selected, for example when no .dds file exists.
                if (listBox.SelectedItem is ItemViewModel)
                {
                    return (listBox.SelectedItem as ItemViewModel).FileName;
                }
                else
                {
                    return null;
                }
            }
        }

        private void listBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }

    class ItemViewModel
    {
        public string ShowName { get; set; }

        public string FileName { get; set; }
    }
}
