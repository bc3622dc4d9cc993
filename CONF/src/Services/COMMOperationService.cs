/*
 * Transfers a Device and its child Ports to and from hardware over the shared static SerialPort,
 * each transfer on a background Task. DownloadDevice opens the port, then in the task clears the
 * buffers, calls ERom, writes the device bytes and then each port's bytes at their BaseAddress
 * through DownloadProgram, and ends with End. UploadDevice reads a clone of the device and its
 * ports back in 128-byte chunks, parses them, and hands the clone to the caller's device after an
 * optional password check. TransmitStart and TransmitEnd show and hide one shared ProgressDialog
 * around each transfer and post the result.
 */
namespace CONF.Services
{
    using CONF.Dialogs;
    using NLog;
    using System;
    using System.IO.Ports;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;
    using TransmitBase;

    public static class COMMOperationService
    {
        private static AutoResetEvent autoResetEvent = new AutoResetEvent(true);
        private static byte[] dataBuffer = new byte[0x1000];
        /// <summary>
        /// One dialog is reused for every transfer. Its Dispatcher is also used here for the
        /// password dialog and the message box.
        /// </summary>
        private static ProgressDialog dlg = new ProgressDialog();
        private static NLog.Logger log = LogManager.GetLogger("COMMOperationService.cs");

        /// <summary>
        /// Returns as soon as the task starts, and the result reaches the user only through
        /// TransmitEnd. The task captures success and ErrMsg, so a missing or unopenable port
        /// carries over: the task still runs, skips every step and reports the stored message.
        /// </summary>
        public static void DownloadDevice(Device device)
        {
            bool success = true;
            string ErrMsg = "";
            if (SerialPort == null)
            {
                ErrMsg = "COMM口不能为空";
                success = false;
            }
            if ((SerialPort != null) && !SerialPort.IsOpen)
            {
                try
                {
                    SerialPort.Open();
                }
                catch (Exception openException)
                {
                    ErrMsg = openException.Message;
                    success = false;
                }
            }
            // The order on the wire is fixed: clear buffers, ERom, device block, each port block,
            // End. Each step runs only while success is still true, so the first failure skips all
            // later steps.
            Task task = new Task(() => {
                TransmitStart();
                SerialPort serialPort = SerialPort;
                byte[] data = null;
                uint baseAddress = 0;
                try
                {
                    // Drops leftover received and unsent bytes so they are not mixed into the
                    // replies that follow. With a null or unopened port these calls throw, and
                    // that is how a failure before the task stops it.
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                }
                catch (Exception exception)
                {
                    // This only logs and clears success. ErrMsg keeps whatever was set before, so
                    // on an open port this error is reported with an empty message.
                    log.Debug(exception, "Port Clear read/write buffer");
                    success = false;
                }
                if (success)
                {
                    try
                    {
                        // A plain false return, with no exception, also stops the sequence and
                        // leaves ErrMsg as it was.
                        success = SerialPortHelper.ERom(serialPort, 3, 300);
                    }
                    catch (TimeoutException)
                    {
                        ErrMsg = "发送超时";
                        success = false;
                    }
                    catch (Exception eraseException)
                    {
                        ErrMsg = eraseException.Message;
                        success = false;
                    }
                }
                if (success)
                {
                    // The device's own block goes first at its BaseAddress. The child ports
                    // follow, each at its own address.
                    data = device.GetBytes();
                    baseAddress = device.BaseAddress;
                    try
                    {
                        success = SerialPortHelper.DownloadProgram(serialPort, data, baseAddress, 300);
                    }
                    catch
                    {
                        ErrMsg = "下载失败";
                        success = false;
                    }
                }
                if (success)
                {
                    // Stops at the first port that fails, so later ports are not sent and End is
                    // skipped.
                    foreach (Port port in device.Children)
                    {
                        baseAddress = port.BaseAddress;
                        data = port.GetBytes();
                        success = true;
                        try
                        {
                            success = SerialPortHelper.DownloadProgram(serialPort, data, baseAddress, 300);
                        }
                        catch
                        {
                            ErrMsg = "下载失败";
                            success = false;
                        }
                        if (!success)
                        {
                            break;
                        }
                    }
                }
                if (success)
                {
                    try
                    {
                        success = SerialPortHelper.End(serialPort, 300);
                    }
                    catch (Exception endException)
                    {
                        ErrMsg = endException.Message;
                        success = false;
                    }
                }
                // The port is closed whatever the outcome, and a close error is ignored so that
                // TransmitEnd still runs and hides the dialog.
                try
                {
                    if (SerialPort != null)
                    {
                        SerialPort.Close();
                    }
                }
                catch
                {
                }
                // The message is replaced only on success, so a failure keeps the message, if any,
                // of the step that failed.
                if (success)
                {
                    ErrMsg = "下载成功";
                }
                TransmitEnd(success, ErrMsg);
            });
            task.Start();
        }

        /// <summary>
        /// Works on a clone, so the caller's device is untouched unless every read, every parse and
        /// the password check succeed. Only then does device.SetByInstance receive the clone.
        /// </summary>
        public static void UploadDevice(Device device)
        {
            Device targetDevice = (Device) device.Clone();
            string ErrMsg = string.Empty;
            bool success = true;
            // In this method a buffer-clear failure inside the task sets its own message, so the
            // message set here or in the Open catch below is replaced before it is shown.
            if (SerialPort == null)
            {
                ErrMsg = "请先配置COM口，再行上载";
                success = false;
            }
            if ((SerialPort != null) && !SerialPort.IsOpen)
            {
                try
                {
                    SerialPort.Open();
                }
                catch
                {
                    ErrMsg = "该COM口不能用，请选择正确的COM口";
                    success = false;
                }
            }
            Task task = new Task(() => {
                SerialPort serialPort = SerialPort;
                byte[] dest = null;
                uint baseAddress = 0;
                int index = 0;
                TransmitStart();
                try
                {
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                }
                catch (Exception exception)
                {
                    log.Debug(exception, "Port Clear read/write buffer");
                    success = false;
                    ErrMsg = "COM口通讯错误";
                }
                if (success)
                {
                    // The device data is placed in this 4096-byte buffer, each chunk at its own
                    // offset, so the data read must fit in it.
                    dest = new byte[0x1000];
                    index = 0;
                    baseAddress = targetDevice.BaseAddress;
                    // Example: Size 300 gives reads of 128 bytes at offset 0, 128 at 128, and a
                    // clamped 44 at 256.
                    while (index < targetDevice.Size)
                    {
                        int start = index;
                        int count = 0x80;
                        if ((start + count) > targetDevice.Size)
                        {
                            count = (int) (targetDevice.Size - start);
                        }
                        byte[] sourceArray = null;
                        try
                        {
                            success = true;
                            // The address advances with start, and the data is placed at offset
                            // start in dest.
                            sourceArray = SerialPortHelper.Read(serialPort, (uint) (start + baseAddress), count, 300);
                            if (sourceArray == null)
                            {
                                success = false;
                                ErrMsg = "传输失败";
                                break;
                            }
                        }
                        catch (TimeoutException)
                        {
                            ErrMsg = "传输超时";
                            success = false;
                            break;
                        }
                        catch (Exception readException)
                        {
                            ErrMsg = readException.Message;
                            success = false;
                            break;
                        }
                        if (success)
                        {
                            Array.Copy(sourceArray, 0, dest, start, sourceArray.Length);
                            // Advances by the bytes actually returned, so after a short reply the
                            // next request starts where that reply ended.
                            index = start + sourceArray.Length;
                        }
                    }
                    if (success)
                    {
                        int startIndex = 0;
                        // Parse reads from offset 0. A false result fails the upload with ErrMsg
                        // still empty.
                        if (!targetDevice.Parse(dest, ref startIndex))
                        {
                            success = false;
                        }
                    }
                }
                if (success)
                {
                    // Each port is read into the same buffer from offset 0, overwriting the front
                    // of what the device or the previous port left there. The first port that
                    // fails stops the loop.
                    foreach (Port port in targetDevice.Children)
                    {
                        baseAddress = port.BaseAddress;
                        index = 0;
                        success = true;
                        while (index < port.Size)
                        {
                            int offset = index;
                            int portCount = 0x80;
                            if ((offset + portCount) > port.Size)
                            {
                                portCount = (int) (port.Size - offset);
                            }
                            if (success)
                            {
                                byte[] portData = null;
                                try
                                {
                                    success = true;
                                    // As in the device loop, the port address advances with the
                                    // offset.
                                    portData = SerialPortHelper.Read(serialPort, (uint) (offset + baseAddress), portCount, 300);
                                }
                                catch (TimeoutException)
                                {
                                    ErrMsg = "传输错误";
                                    success = false;
                                }
                                catch (Exception portException)
                                {
                                    ErrMsg = portException.Message;
                                    success = false;
                                }
                                // A null reply and a caught exception both end up in the else
                                // branch. Both leave the same fixed message, which replaces the
                                // one set in the catch.
                                if (success && (portData != null))
                                {
                                    Array.Copy(portData, 0, dest, offset, portData.Length);
                                    index = offset + portData.Length;
                                }
                                else
                                {
                                    success = false;
                                    ErrMsg = "上传失败";
                                    break;
                                }
                            }
                        }
                        if (success)
                        {
                            int portIndex = 0;
                            // A port that fails to parse stops the loop with ErrMsg still empty.
                            if (!port.Parse(dest, ref portIndex))
                            {
                                success = false;
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                if (SerialPort != null)
                {
                    SerialPort.Close();
                }
                if (success)
                {
                    ErrMsg = "上传成功";
                }
                // TransmitEnd runs before the password check, so the transfer result is shown
                // first and a wrong password is reported afterwards in its own message box. On
                // failure nothing is applied.
                TransmitEnd(success, ErrMsg);
                if (!success)
                {
                    return;
                }
                // The password dialog runs through Invoke on the UI dispatcher, so this task waits
                // until the dialog closes. A cancelled dialog leaves pwd empty.
                if (targetDevice.NeedPassword)
                {
                    string pwd = string.Empty;
                    dlg.Dispatcher.Invoke(new Action(() => {
                        PasswordDialog dialog = new PasswordDialog {
                            Owner = Application.Current.MainWindow
                        };
                        if (dialog.ShowDialog() == true)
                        {
                            pwd = dialog.Password;
                        }
                    }), new object[0]);
                    // Only a password that ValidPassword accepts lets the clone replace the
                    // caller's device data.
                    if (targetDevice.ValidPassword(pwd))
                    {
                        device.SetByInstance(targetDevice);
                    }
                    else
                    {
                        ErrMsg = "密码错误，上载失败";
                        dlg.Dispatcher.Invoke(new Action(() => MessageBox.Show(ErrMsg)), new object[0]);
                    }
                }
                else
                {
                    device.SetByInstance(targetDevice);
                }
            });
            task.Start();
        }

        /// <summary>
        /// Hides the shared dialog synchronously, after a show still queued by TransmitStart, and
        /// then posts the message; a timeout of -1 is passed to DisplayInformation.
        /// </summary>
        private static void TransmitEnd(bool success, string msg)
        {
            if (dlg != null)
            {
                dlg.Dispatcher.Invoke(new Action(delegate {
                    dlg.Hide();
                }), DispatcherPriority.Normal, new object[0]);
            }
            InformationSever.DisplayMessage(msg, -1, !success);
        }

        /// <summary>
        /// BeginInvoke queues the show and returns at once. With Invoke the task would wait inside
        /// ShowDialog, which returns only after TransmitEnd hides the dialog, and TransmitEnd would
        /// never be reached. Owner is set each time so the dialog sits over the current main
        /// window.
        /// </summary>
        private static void TransmitStart()
        {
            dlg.Dispatcher.BeginInvoke(new Action(delegate {
                dlg.Owner = Application.Current.MainWindow;
                dlg.ShowDialog();
            }), new object[0]);
        }

        /// <summary>
        /// Both transfers share this port. Each opens it if it is closed and closes it at the end,
        /// so it stays closed between transfers. A null value fails the transfer with a message.
        /// </summary>
        public static SerialPort SerialPort { get; set; }
    }
}
