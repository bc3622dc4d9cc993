/*
 * A WPF dialog that lets the user pick a connection target: either a serial port from those
 * present when the dialog opens, or a typed IP address. On OK, the chosen port name or trimmed IP
 * text is stored in COMName or IP, and DialogResult becomes true for the caller to read. Cancel
 * sets DialogResult false and switches the mode back to serial.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows;

namespace AnybusConfig.Dialogs
{
    public partial class SelectCOMDialog : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        bool isCom = true;
        public bool IsCOM
        {
            get => isCom;
            set
            {
                if (isCom != value)
                {
                    isCom = value;
                    // Keeps isIP the inverse of the new value, but only IsCOM raises a change
                    // notification.
                    if (!isCom)
                    {
                        isIP = true;
                    }
                    else
                    {
                        isIP = false;
                    }
                    RaisePropertyChanged(nameof(IsCOM));
                }
            }
        }
        public string COMName { get; set; } = string.Empty;
        bool? isIP = false;
        public string Id { get; set; } = string.Empty;
        public string ip = string.Empty;
        public string IP
        {
            get => ip;
            set
            {
                if (ip != value)
                {
                    ip = value;
                    RaisePropertyChanged(nameof(IP));
                }
            }
        }

        public bool? IsIP { get => isIP;
            set => isIP = value;
        }

        public SelectCOMDialog()
        {
            InitializeComponent();
            // Port names are read once here, so ports that appear later show only in a new dialog.
            foreach (string v in SerialPort.GetPortNames())
            {
                InstanceList.Add(v);
            }
            OKBtn.Click += (object sender, RoutedEventArgs e) =>
            {
                if (IsCOM)
                {
                    // With no port selected, for example when none exist, OK does nothing and the
                    // dialog stays open.
                    if (comCombox.SelectedIndex < 0)
                    {
                        return;
                    }
                    // The combo box index is used on InstanceList, so the combo's items must keep
                    // the list's order.
                    COMName = InstanceList[comCombox.SelectedIndex];
                }
                else
                {
                    // The text gets no format check, so any trimmed text, even empty, is accepted.
                    IP = ipBox.Text.Trim();
                }
                DialogResult = true;
                this.Close();
            };
            CancelBtn.Click += (object sender, RoutedEventArgs e) =>
            {
                DialogResult = false;
                IsCOM = true;
                this.Close();
            };
        }

        List<string> instanceList = new List<string>();
        public List<string> InstanceList
        {
            get => instanceList;
            set => instanceList = value;
        }
    }
}
