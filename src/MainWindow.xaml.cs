/*
 * Drives a handheld detector over a serial port: it finds matching USB serial ports, opens one,
 * sends short ASCII commands, and splits the byte stream it gets back into CR-LF-terminated
 * messages that update the window. A timer thread watches the ports, the port's DataReceived event
 * feeds _ReceiveBuffer and ProcessData, and ReceiveMessage sends each message to the UI through
 * RunOnUIThread. A firmware upgrade runs on its own thread and talks to ReceiveMessage only
 * through the shared fields _UpgradeStatus, _UpgradeDataPackageIndex and _UpgradeStartToWait: the
 * thread writes a packet and polls, and the receive side moves the status forward when the
 * expected reply shows up. Firmware files are password-protected archives holding an AES-encrypted
 * serial-number list plus the image, and the upgrade runs only when the device's serial number is
 * on that list.
 */
using Microsoft.Win32;
using RJCP.IO.Ports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.SharpZipLib.Zip;
using System.Security.Cryptography;
using System.IO;

namespace HandheldUAVDetectorTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only one port is open at a time; ClosePort unhooks, disposes and nulls it before
        /// OpenPort makes a new one, and every command handler checks it for null and IsOpen first.
        /// </summary>
        SerialPortStream _SerialPort = null;
        /// <summary>
        /// Fires on a thread-pool thread, so any UI change it makes goes through RunOnUIThread.
        /// </summary>
        Timer _PortMonitorTimer = null;
        /// <summary>
        /// Sorted list of matching port names from the last timer tick, compared against each new
        /// scan to detect a change.
        /// </summary>
        List<string> _Ports = new List<string>();
        /// <summary>
        /// Holds bytes not yet split into messages; ProcessData removes each complete CR-LF message
        /// from the front, and clears the whole buffer once it grows past 20480 bytes.
        /// </summary>
        List<byte> _ReceiveBuffer = new List<byte>();

        /// <summary>
        /// Counts 30-byte record messages received since the last Load click, shown as the loading
        /// progress.
        /// </summary>
        int _LoadedCount = 0;
        int _UpgradeStatus = 0;//0:nothing; 1:connectd; 2:erased;3:file received;4:finished
        /// <summary>
        /// Replies the upgrade thread waits for; ReceiveMessage searches each incoming message for
        /// these byte sequences, and the file-data one is used only as a template whose bytes 9 and
        /// 14 are filled in per package.
        /// </summary>
        private byte[] CONNECTED_PACKAGE = new byte[] { 0x23, 0x37, 0x32, 0x2D, 0x49, 0x53, 0x50, 0x23, 0x00, 0x07, 0x7f, 0x00, 0x02, 0x64, 0x7C, 0x03 };
        private byte[] ERASED_PACKAGE = new byte[] { 0x23, 0x37, 0x32, 0x2D, 0x49, 0x53, 0x50, 0x23, 0x00, 0x00, 0x7f, 0x00, 0x02, 0x64, 0x7B, 0x03 };
        private byte[] FILE_DATA_RECEIVED_PACKAGE = new byte[] { 0x23, 0x37, 0x32, 0x2D, 0x49, 0x53, 0x50, 0x23, 0x00, 0x00, 0x7f, 0x00, 0x02, 0x64, 0x7B, 0x03 };
        private byte[] FINISHED_PACKAGE = new byte[] { 0x23, 0x37, 0x32, 0x2D, 0x49, 0x53, 0x50, 0x23, 0x00, 0x00, 0x7f, 0x00, 0x02, 0x64, 0x7B, 0x03 };

        /// <summary>
        /// Number of 288-byte packages in the firmware image, set before the upgrade thread starts.
        /// </summary>
        int _UpgradeDataPackageCount = -1;
        /// <summary>
        /// Index of the last package the device acknowledged; -1 means none yet, and ReceiveMessage
        /// only moves it forward by one per matching acknowledgement.
        /// </summary>
        int _UpgradeDataPackageIndex = -1;
        /// <summary>
        /// Seconds each upgrade step waits for its reply, compared against TotalSeconds in the
        /// polling loops.
        /// </summary>
        int _UpgradePackReplyTimeout = 10;
        /// <summary>
        /// Doubles as a flag: DateTime.MinValue means no upgrade step is waiting, and
        /// ReceiveMessage ignores upgrade replies until the thread sets it to the time it sent a
        /// packet.
        /// </summary>
        DateTime _UpgradeStartToWait = DateTime.MinValue;
        Thread _UpgradeThread = null;

        //Data type dictionary
        static Dictionary<string, string> _TypeDictionary = new Dictionary<string, string>() {
            { "00","Unknown"},
            { "01","DJI LB(P3A, P3P, P4, P4A, P4P, Inspire 1, Inspire 2, M200 series"},
            { "02","DJI OCU(Mavic, Mavic Pro, P4P V2.0, Mavic 2, Mavic 2 Pro, Mavic Air 2, Mavic Mini 3, M30)"},
            { "03","DJI(P4 RTK)"},
            { "04","DJI(Mini 2)"},
            { "05","DJI O3+(Mavic 3 series, AVATA)"},
            { "06","DJI O3(FPV, Mavic Air 2s, Mavic Mini 3 Pro)"},
            { "10","SkyLink(AUTEL EVO2)"},
            { "11","SkyLink(AUTEL Lite/Nano)"},
            { "12","SkyLink(AUTEL EVO2 Pro)"},
            { "20","FM Analog(DIY FPV, Aircraft model)"},
            { "30","WIFI(DJI P3S, DJI Spark, DJI Tello, Parrot series)"},
        };
        /// <summary>
        /// Sets up the window in user mode by hiding the serial-number panel and the package tool
        /// tab, then starts the port monitor, which can open a port by itself.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            this.Title += " ( For User )";
            this.spSN.Visibility = Visibility.Collapsed;
            this.tiPackageTool.Visibility = Visibility.Collapsed;
            PortsMonitor();
        }

        /// <summary>
        /// Starts a timer, only once, that rescans the serial ports every second, refreshes the
        /// combo box when the matching set changes, and reopens a port when none is open.
        /// </summary>
        private void PortsMonitor()
        {
            if (_PortMonitorTimer == null)
            {
                _PortMonitorTimer = new Timer((state) =>
                {
                    bool isChanged = false;

                    // Each scan keeps only ports whose description contains both substrings;
                    // sorting makes the comparison with _Ports independent of enumeration order.
                    var portDescription = SerialPortStream.GetPortDescriptions();

                    List<string> newPorts = new List<string>();

                    foreach (var port in portDescription)
                    {
                        if (port.Description.Contains("USB-SERIAL") && port.Description.Contains("CH340"))
                        {
                            newPorts.Add(port.Port);
                        }
                    }
                    newPorts.Sort();
                    // SequenceEqual compares element by element, so the UI is rebuilt only when a
                    // port appears, disappears or is renamed, not on every tick.
                    if (!_Ports.SequenceEqual(newPorts))
                    {
                        isChanged = true;
                        _Ports.Clear();
                        _Ports.AddRange(newPorts);
                    }
                    if (isChanged)
                    {
                        RunOnUIThread(() =>
                        {
                            // Saved before Items.Clear so the selection can be restored if the
                            // same port is still present.
                            string v = this.cboCom.Text;
                            this.cboCom.Items.Clear();
                            _Ports.ForEach(port => this.cboCom.Items.Add(new ComboBoxItem() { Content = port }));

                            // When the selected port has gone, the first remaining port (or none)
                            // is chosen and the current connection is closed; this Close is the
                            // class's own private method, which closes the serial port and resets
                            // the UI, not the window.
                            if (!_Ports.Contains(v))
                            {
                                if (_Ports.Count > 0)
                                {
                                    v = _Ports[0];
                                }
                                else
                                {
                                    v = "";
                                }
                                this.Close();
                            }

                            if (!string.IsNullOrEmpty(v))
                            {
                                // Reselects the port by matching item text; the combo box was just
                                // filled from _Ports, so index i lines up with _Ports[i].
                                for (int i = 0; i < _Ports.Count; i++)
                                {
                                    if (this.cboCom.Items[i] is ComboBoxItem)
                                    {
                                        ComboBoxItem item = this.cboCom.Items[i] as ComboBoxItem;
                                        if (Convert.ToString(item.Content) == v)
                                        {
                                            this.cboCom.SelectedIndex = i;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                this.cboCom.SelectedIndex = -1;
                            }
                            // Reconnects on any change while no port is open, so plugging in a
                            // device opens it without a click; with an empty cboCom text, Open's
                            // OpenPort call will fail and leave the button showing "Open".
                            if (_SerialPort == null || !_SerialPort.IsOpen)
                            {
                                this.Open();
                            }
                        });
                    }
                });
                // First scan after 100 ms, then every 1000 ms until the process exits.
                _PortMonitorTimer.Change(100, 1000);
            }
        }

        #region button events
        private void btnOpenClose_Click(object sender, RoutedEventArgs e)
        {
            // The button's text holds the connection state, so it must stay exactly "Open" or
            // "Close" as set by Open and Close.
            if (btnOpenClose.Content.ToString() == "Open")
            {
                this.Open();
            }
            else
            {
                this.Close();
            }
        }
        /// <summary>
        /// Disables the button during the attempt, closes any old port, then opens the selected
        /// port at the selected baud rate; int.Parse throws on a non-numeric baud text.
        /// </summary>
        private void Open()
        {
            this.btnOpenClose.IsEnabled = false;
            this.ClosePort();
            if (this.OpenPort(this.cboCom.Text, int.Parse(this.cboBaudrate.Text)))
            {
                this.btnOpenClose.Content = "Close";
                this.grdQuerySetting.IsEnabled = true;
                this.grdUpgrade.IsEnabled = true;
                this.grdFrequency.IsEnabled = true;
                // Blocks the UI thread for half a second after opening before the serial-number
                // request is sent; the SN reply arrives later through ReceiveMessage and fills
                // tbxSN.
                Thread.Sleep(500);
                btnReadSN_Click(null, null);
            }
            this.btnOpenClose.IsEnabled = true;
        }
        /// <summary>
        /// Closes the port, disables the command panels and puts the count and serial-number fields
        /// back to their placeholder text.
        /// </summary>
        private void Close()
        {
            this.btnOpenClose.IsEnabled = false;
            this.ClosePort();
            this.btnOpenClose.Content = "Open";
            this.btnOpenClose.IsEnabled = true;

            this.grdQuerySetting.IsEnabled = false;
            this.grdUpgrade.IsEnabled = false;
            this.grdFrequency.IsEnabled = false;
            tbkLoadCount.Text = "Loading...";
            tbxLoadCount.Text = "0";
            tbkCount.Text = "Count: -- ";
            tbxSN.Text = "000000";
        }
        /// <summary>
        /// Unhooks the event before closing so no more data reaches ProcessData; errors during
        /// close are swallowed, and finally still nulls the field so the next OpenPort starts
        /// fresh.
        /// </summary>
        private void ClosePort()
        {
            if (_SerialPort != null)
            {
                try
                {
                    _SerialPort.DataReceived -= _SerialPort_DataReceived;
                    _SerialPort.Close();
                    _SerialPort.Dispose();
                }
                catch
                {

                }
                finally
                {
                    _SerialPort = null;
                }
            }
        }
        /// <summary>
        /// Hooks DataReceived before opening so no early bytes are missed; a failed Open is
        /// swallowed and reported only through the IsOpen result, and the unopened stream stays in
        /// _SerialPort until the next ClosePort.
        /// </summary>
        private bool OpenPort(string com, int baudrate)
        {
            _SerialPort = new SerialPortStream(com, baudrate);
            _SerialPort.DataReceived += _SerialPort_DataReceived;
            try
            {
                _SerialPort.Open();
            }
            catch
            {

            }
            return _SerialPort.IsOpen;
        }

        #endregion
        #region Port event methods
        /// <summary>
        /// Reads all bytes pending at the moment of the event, appends them to _ReceiveBuffer and
        /// runs ProcessData; the only special case is a chunk that starts with the four upgrade
        /// header bytes and does not end in CR-LF.
        /// </summary>
        private void _SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPortStream port = (SerialPortStream)sender;
            int pendingReceivedDataBytesCount = port.BytesToRead;
            byte[] pendingReceivedDataBytes = new byte[pendingReceivedDataBytesCount];
            port.Read(pendingReceivedDataBytes, 0, pendingReceivedDataBytesCount);
            // Short pause after each read before the bytes are appended and parsed.
            Thread.Sleep(10);
            if (pendingReceivedDataBytes.Length >= 2)
            {
                // A chunk already ending in CR-LF is appended as is; the first and last branches
                // do the same thing.
                if (pendingReceivedDataBytes[pendingReceivedDataBytes.Length - 1] == 0x0a && pendingReceivedDataBytes[pendingReceivedDataBytes.Length - 2] == 0x0d)
                {
                    _ReceiveBuffer.AddRange(pendingReceivedDataBytes);
                    ProcessData();
                }
                else if (pendingReceivedDataBytes.Length >= 4 && pendingReceivedDataBytes[0] == 0x23 && pendingReceivedDataBytes[1] == 0x37 && pendingReceivedDataBytes[2] == 0x32 && pendingReceivedDataBytes[3] == 0x2D)
                {
                    _ReceiveBuffer.AddRange(pendingReceivedDataBytes);
                    _ReceiveBuffer.Add(0x0d);
                    _ReceiveBuffer.Add(0x0a);
                    ProcessData();
                }
                else
                {
                    _ReceiveBuffer.AddRange(pendingReceivedDataBytes);
                    ProcessData();
                }
            }
            else
            {
                _ReceiveBuffer.AddRange(pendingReceivedDataBytes);
                ProcessData();
            }
        }
        /// <summary>
        /// Splits _ReceiveBuffer into messages, each being everything before a CR that is directly
        /// followed by LF, and passes each one to ReceiveMessage. Example: buffer "AB\rC\r\nD": the
        /// CR at 2 has its next LF at 5, not adjacent, so the search moves on to the CR at 4, whose
        /// LF is at 5; the message is "AB\rC", bytes 0 to 5 are removed and "D" waits for more
        /// data.
        /// </summary>
        private void ProcessData()
        {
            int cr_index = _ReceiveBuffer.IndexOf(0x0d);
            int nl_index = -1;

            while (cr_index >= 0)
            {
                nl_index = _ReceiveBuffer.IndexOf(0x0a, cr_index);

                // The LF search starts at the CR, so the difference is 1 only when LF comes right
                // after it.
                if (nl_index > cr_index && nl_index - cr_index == 1)
                {
                    // The message always starts at the front of the buffer, so a lone CR earlier
                    // in the buffer stays inside the message.
                    List<byte> message = _ReceiveBuffer.GetRange(0, cr_index);
                    // Removes the message together with its CR-LF; the search then starts again
                    // from the front of what is left.
                    _ReceiveBuffer.RemoveRange(0, nl_index + 1);

                    string xmessage = string.Empty;
                    // Hex dump and text of each message go to the console for debugging only.
                    foreach (byte b in message)
                    {
                        xmessage += b.ToString("X2").ToUpper();
                    }
                    Console.WriteLine(xmessage);
                    Console.WriteLine(Encoding.UTF8.GetString(message.ToArray()));
                    ReceiveMessage(message);

                    cr_index = _ReceiveBuffer.IndexOf(0x0d);
                    nl_index = -1;
                    continue;
                }

                // When the CR has no adjacent LF, the search moves to the next CR; IndexOf returns
                // -1 when there is none, which ends the loop and leaves the rest in the buffer.
                if (_ReceiveBuffer.Count >= cr_index)
                {
                    cr_index = _ReceiveBuffer.IndexOf(0x0d, cr_index + 1);
                }


            }
            // Drops everything once more than 20 KB is left without a complete message, so noise
            // without CR-LF cannot grow the buffer without limit; any partial message in it is
            // lost.
            if (_ReceiveBuffer.Count > 1024 * 20)
            {
                _ReceiveBuffer.Clear();
            }
        }
        /// <summary>
        /// Sorts a message by its form and length: frequency lists, 8-byte serial-number or count
        /// replies, 30-byte detection records, 2-byte notices, and 16-byte-or-longer upgrade
        /// replies; a 30-byte upgrade reply is taken as a record because that length is checked
        /// first.
        /// </summary>
        private void ReceiveMessage(List<byte> message)
        {
            int messageLength = message.Count;

            string messageStr = Encoding.ASCII.GetString(message.ToArray());

            // Frequency lists look like a letter, one to three digits, a colon and comma-separated
            // values. Example "S3:5800,5805" gives t = "S" and the list ["5800", "5805"], which
            // replaces lbFreqS.
            if (Regex.IsMatch(messageStr, @"^[FSML]\d{1,3}:"))
            {
                string t = messageStr.Substring(0, 1);
                List<string> frequencies = messageStr.Substring(messageStr.IndexOf(':', 0) + 1).Split(',').ToList();
                RunOnUIThread(() =>
                {
                    if (t == "F")
                    {
                        this.lbFreq.Items.Clear();
                        frequencies.ForEach(freq => this.lbFreq.Items.Add(new ListBoxItem() { Content = freq }));
                    }
                    else if (t == "S")
                    {
                        this.lbFreqS.Items.Clear();
                        frequencies.ForEach(freq => this.lbFreqS.Items.Add(new ListBoxItem() { Content = freq }));
                    }
                    else if (t == "M")
                    {
                        this.lbFreqM.Items.Clear();
                        frequencies.ForEach(freq => this.lbFreqM.Items.Add(new ListBoxItem() { Content = freq }));
                    }
                    else if (t == "L")
                    {
                        this.lbFreqL.Items.Clear();
                        frequencies.ForEach(freq => this.lbFreqL.Items.Add(new ListBoxItem() { Content = freq }));
                    }
                });
            }
            else
            {
                // An 8-byte message is a serial number when it starts with the two bytes checked
                // below, otherwise a record count in its first four characters; e.g. "0123"
                // followed by four more bytes shows Count: 123 and puts 123 into the load-count
                // box.
                if (messageLength == 8)
                {
                    RunOnUIThread(() =>
                    {
                        try
                        {
                            if (message[0] == 0x53 && message[1] == 0x4E)//SN
                            {
                                this.tbxSN.Text = Encoding.UTF8.GetString(message.ToArray(), 2, 6);
                            }
                            else
                            {
                                // int.Parse throws on non-digits; the catch drops such a message
                                // without changing the display.
                                int count = int.Parse(Encoding.UTF8.GetString(message.ToArray(), 0, 4));
                                this.tbkCount.Text = "Count: " + count.ToString();
                                this.tbxLoadCount.Text = count.ToString();
                            }
                        }
                        catch
                        {

                        }
                    });
                }
                else if (messageLength == 30)
                {
                    RunOnUIThread(() =>
                    {
                        try
                        {
                            // Counted on the UI thread, inside the dispatched action, so the
                            // counter and its label change together.
                            _LoadedCount += 1;
                            tbkLoadCount.Text = "Loading... " + _LoadedCount.ToString();
                            string frequency = Encoding.UTF8.GetString(message.ToArray(), 1, 4) + "MHz";
                            string rssi = Encoding.UTF8.GetString(message.ToArray(), 6, 3);
                            string type = Encoding.UTF8.GetString(message.ToArray(), 10, 2);
                            string typeStr = GetTypeDesc(type);
                            string serialnumber = Encoding.UTF8.GetString(message.ToArray(), 13, 17).Replace(",", " ");
                            this.tbxData.AppendText(serialnumber + "\tF:" + frequency + " \tR:" + rssi + "\tT:" + type + "\t" + typeStr + "\r\n");
                        }
                        catch
                        {

                        }
                    });
                }
                else if (messageLength == 2)
                {
                    RunOnUIThread(() =>
                    {
                        try
                        {
                            MessageBox.Show(Encoding.UTF8.GetString(message.ToArray(), 0, message.Count));
                        }
                        catch
                        {

                        }
                    });
                }
                else if (messageLength >= 16)
                {
                    // Upgrade replies count only while the upgrade thread is waiting on a step;
                    // the status moves forward one step at a time, and each step checks for the
                    // one reply that is expected in that state, in the same order the thread sends
                    // its packets.
                    if (_UpgradeStartToWait != DateTime.MinValue)
                    {
                        if (_UpgradeStatus == 0 && Contains(message.ToArray(), CONNECTED_PACKAGE))
                        {
                            _UpgradeStatus = 1;
                        }
                        else if (_UpgradeStatus == 1 && Contains(message.ToArray(), ERASED_PACKAGE))
                        {
                            _UpgradeStatus = 2;
                        }
                        else if ((_UpgradeStatus == 2 || _UpgradeStatus == 3) && _UpgradeDataPackageIndex < _UpgradeDataPackageCount - 1)
                        {
                            // Builds the expected acknowledgement for the next package from a copy
                            // of the template: byte 9 holds the package number counted from 1, and
                            // byte 14 is the XOR of bytes 0-13. The (byte) cast keeps only the low
                            // 8 bits, so package number 256 is written as 0.
                            byte[] fileDataReceivedPackage = new byte[16];
                            FILE_DATA_RECEIVED_PACKAGE.CopyTo(fileDataReceivedPackage, 0);
                            fileDataReceivedPackage[9] = (byte)(_UpgradeDataPackageIndex + 1);
                            fileDataReceivedPackage[14] = XOR(fileDataReceivedPackage, 0, 14);
                            if (Contains(message.ToArray(), fileDataReceivedPackage))
                            {
                                _UpgradeStatus = 3;
                                _UpgradeDataPackageIndex++;
                            }
                        }
                        else if (_UpgradeStatus == 3 && _UpgradeDataPackageIndex == _UpgradeDataPackageCount - 1 && Contains(message.ToArray(), FINISHED_PACKAGE))
                        {
                            _UpgradeStatus = 4;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the description for a two-character type code, or "Unknown" for any code not in
        /// the table.
        /// </summary>
        private static string GetTypeDesc(string t)
        {
            if (_TypeDictionary.ContainsKey(t))
            {
                return _TypeDictionary[t];
            }
            else
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Each of these device commands is ASCII text framed by a 0x02 byte before it and a 0x03
        /// byte after it.
        /// </summary>
        private async void btnQueryCount_Click(object sender, RoutedEventArgs e)
        {
            if (_SerialPort != null && _SerialPort.IsOpen)
            {
                List<byte> buffer = new List<byte>();

                buffer.Add(0x02);
                buffer.AddRange(Encoding.UTF8.GetBytes("Total?"));
                buffer.Add(0x03);

                await _SerialPort.WriteAsync(buffer.ToArray(), 0, buffer.Count);
            }
            else
            {
                MessageBox.Show("Serial is not open");
            }
        }
        /// <summary>
        /// Resets the record counter and output box before asking for records; the requested count
        /// is zero-padded to four characters, e.g. "25" is sent as "Rd0025". PadLeft never
        /// shortens, so five or more digits go out as typed.
        /// </summary>
        private async void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            if (_SerialPort != null && _SerialPort.IsOpen)
            {
                _LoadedCount = 0;
                tbkLoadCount.Text = "Loading... " + _LoadedCount.ToString();
                tbxData.Clear();

                string loadCountStr = tbxLoadCount.Text.PadLeft(4, '0');
                List<byte> buffer = new List<byte>();
                buffer.Add(0x02);
                buffer.AddRange(Encoding.UTF8.GetBytes("Rd"));
                buffer.AddRange(Encoding.UTF8.GetBytes(loadCountStr));
                buffer.Add(0x03);

                await _SerialPort.WriteAsync(buffer.ToArray(), 0, buffer.Count);
            }
            else
            {
                MessageBox.Show("Serial is not open");
            }
        }
        private async void btnClearAll_Click(object sender, RoutedEventArgs e)
        {
            if (_SerialPort != null && _SerialPort.IsOpen)
            {
                List<byte> buffer = new List<byte>();
                buffer.Add(0x02);
                buffer.AddRange(Encoding.UTF8.GetBytes("ClrAll"));
                buffer.Add(0x03);

                await _SerialPort.WriteAsync(buffer.ToArray(), 0, buffer.Count);
            }
            else
            {
                MessageBox.Show("Serial is not open");
            }
        }
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            this.tbxData.Clear();
        }
        /// <summary>
        /// Sends the current time as six bytes between 0x21 and 0x23: the yyMMddHHmmss text is
        /// split into digit pairs and each pair is read as hexadecimal, so the pair "59" becomes
        /// byte 0x59, not 59; each byte carries two decimal digits.
        /// </summary>
        private async void btnSyncTime_Click(object sender, RoutedEventArgs e)
        {
            if (_SerialPort != null && _SerialPort.IsOpen)
            {
                string dt = DateTime.Now.ToString("yyyyMMddHHmmss").Substring(2, 12);
                List<byte> buffer = new List<byte>();

                buffer.Add(0x21);

                for (int i = 0; i < 12; i += 2)
                {
                    buffer.Add(Convert.ToByte(dt.Substring(i, 2), 16));
                }
                buffer.Add(0x23);

                await _SerialPort.WriteAsync(buffer.ToArray(), 0, buffer.Count);
            }
            else
            {
                MessageBox.Show("Serial is not open");
            }
        }
        /// <summary>
        /// Serial-number commands are six ASCII characters between 'S' and 'N', the same framing
        /// the device uses for its 8-byte SN reply.
        /// </summary>
        private async void btnUnlock_Click(object sender, RoutedEventArgs e)
        {
            if (_SerialPort != null && _SerialPort.IsOpen)
            {
                List<byte> buffer = new List<byte>();
                buffer.Add(0x53);//S
                buffer.AddRange(Encoding.ASCII.GetBytes("unlock"));
                buffer.Add(0x4E);//N

                await _SerialPort.WriteAsync(buffer.ToArray(), 0, buffer.Count);
            }
            else
            {
                MessageBox.Show("Serial is not open");
            }
        }
        private async void btnReadSN_Click(object sender, RoutedEventArgs e)
        {
            if (_SerialPort != null && _SerialPort.IsOpen)
            {
                List<byte> buffer = new List<byte>();
                buffer.Add(0x53);//S
                buffer.AddRange(Encoding.ASCII.GetBytes("read??"));
                buffer.Add(0x4E);//N

                await _SerialPort.WriteAsync(buffer.ToArray(), 0, buffer.Count);
            }
            else
            {
                MessageBox.Show("Serial is not open");
            }
        }
        /// <summary>
        /// Pads the entered number to six characters with leading zeros; longer text is sent whole,
        /// which changes the frame length.
        /// </summary>
        private async void btnWriteSN_Click(object sender, RoutedEventArgs e)
        {
            if (_SerialPort != null && _SerialPort.IsOpen)
            {
                List<byte> buffer = new List<byte>();
                buffer.Add(0x53);//S
                buffer.AddRange(Encoding.ASCII.GetBytes(tbxSN.Text.PadLeft(6, '0')));
                buffer.Add(0x4E);//N

                await _SerialPort.WriteAsync(buffer.ToArray(), 0, buffer.Count);
            }
            else
            {
                MessageBox.Show("Serial is not open");
            }
        }


        /// <summary>
        /// Choosing a file only enables the upgrade button and resets the progress bar; nothing is
        /// read until Upgrade is clicked.
        /// </summary>
        private void btnChoose_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Z File (*.z)|*.z";
            bool? result = ofd.ShowDialog();
            if (result.GetValueOrDefault())
            {
                this.tbxFilePath.Text = ofd.FileName;
                this.btnUpgrade.IsEnabled = true;
                this.pgbProgress.Value = 0;
            }
        }
        /// <summary>
        /// Extracts the chosen archive into the temp folder, checks the device serial number
        /// against the decrypted list, then starts a thread that runs connect, erase, data packages
        /// and finish, each step waiting for its reply. Any extraction problem is reported and
        /// stops here before the device is touched.
        /// </summary>
        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            string originalFilePath = string.Empty;
            string snfile = string.Empty;
            string snfilename = string.Empty;
            string originalFilename = string.Empty;
            tbkProgress.Text = "Extracting files......";
            try
            {
                string tempFolder = System.IO.Path.GetTempPath();

                if (System.IO.File.Exists(tbxFilePath.Text))
                {
                    using (ZipFile zfile = new ZipFile(tbxFilePath.Text))
                    {
                        // The archive must hold exactly two entries; the one with a .txt extension
                        // is the encrypted serial-number list and the other is the firmware image,
                        // whatever their order. Existing temp files with the same names are
                        // replaced.
                        zfile.Password = "ZIP_PASSWORD_PLACEHOLDER";
                        if (zfile.Count == 2)
                        {
                            foreach (ZipEntry z in zfile)
                            {
                                if (z.IsFile)
                                {
                                    if (Path.GetExtension(z.Name) == ".txt")
                                    {
                                        snfilename = z.Name;

                                        snfile = GetEntryPath(tempFolder, snfilename);
                                        if (File.Exists(snfile))
                                        {
                                            File.Delete(snfile);
                                        }

                                        using (FileStream fs = File.Create(snfile))
                                        {
                                            using (Stream s = zfile.GetInputStream(z))
                                            {
                                                byte[] bytes = new byte[4096];
                                                int readBytes = 0;
                                                while ((readBytes = s.Read(bytes, 0, bytes.Length)) > 0)
                                                {
                                                    fs.Write(bytes, 0, readBytes);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        originalFilename = z.Name;

                                        originalFilePath = GetEntryPath(tempFolder, originalFilename);
                                        if (File.Exists(originalFilePath))
                                        {
                                            File.Delete(originalFilePath);
                                        }

                                        using (FileStream fs = File.Create(originalFilePath))
                                        {
                                            using (Stream s = zfile.GetInputStream(z))
                                            {
                                                byte[] bytes = new byte[4096];
                                                int readBytes = 0;
                                                while ((readBytes = s.Read(bytes, 0, bytes.Length)) > 0)
                                                {
                                                    fs.Write(bytes, 0, readBytes);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            throw new Exception("Invalid file.");
                        }
                    }
                    // Both kinds of entry must have been found; two .txt entries or two images
                    // leave one name empty.
                    if (string.IsNullOrEmpty(snfilename) || string.IsNullOrEmpty(originalFilename))
                    {
                        throw new Exception("Files not found.");
                    }
                }
                else
                {
                    throw new Exception("File not exists.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Open file error." + ex.Message, "Tips");
                return;
            }

            string snstring = string.Empty;
            try
            {
                // A missing, non-Base64 or wrongly encrypted list makes Decrypt throw; this is
                // swallowed and handled below as an empty list.
                snstring = Decrypt(System.IO.File.ReadAllText(snfile));
            }
            catch
            {

            }
            tbkProgress.Text = "Checking SN ......";
            Thread.Sleep(500);
            if (string.IsNullOrEmpty(snstring))
            {
                MessageBox.Show("Cannot read SN info from firmware file.", "Tips");
            }
            else
            {
                bool flag = false;
                var sn = tbxSN.Text;
                string start = string.Empty;
                string end = string.Empty;

                // List entries are single serial numbers or "start-end" ranges, both ends
                // included, compared as strings. Example "100000-100099" accepts SN "100050". An
                // entry written without the dash only ever matches by equality.
                foreach (string s in snstring.Split(','))
                {
                    if (s.Contains("-"))
                    {
                        start = s.Split('-')[0];
                        end = s.Split('-')[1];
                        if (string.Compare(start, sn) <= 0 && string.Compare(end, sn) >= 0)
                        {
                            flag = true;
                            break;
                        }
                    }
                    else
                    {
                        if (sn == s)
                        {
                            flag = true;
                            break;
                        }
                    }
                }
                if (!flag)
                {
                    MessageBox.Show("firmware file cannot be apply in this SN.", "Tips");
                }
                else
                {
                    // Package count is the size divided by 288, rounded up. Example: 1000 bytes
                    // gives 3 full packages plus one of 136 bytes, so 4.
                    var allData = File.ReadAllBytes(originalFilePath).ToList();
                    _UpgradeDataPackageCount = allData.Count % 288 == 0 ? allData.Count / 288 : allData.Count / 288 + 1;
                    // Resets the shared state before the thread starts so replies from an earlier
                    // run cannot move this run forward.
                    _UpgradeDataPackageIndex = -1;
                    _UpgradeStatus = 0;
                    _UpgradeStartToWait = DateTime.MinValue;
                    pgbProgress.Value = 0;
                    tbkProgress.Text = "0%";
                    btnUpgrade.IsEnabled = false;
                    // Runs on a background thread so the polling loops do not block the window;
                    // all UI updates from it go through RunOnUIThread.
                    _UpgradeThread = new Thread(() =>
                    {
                        #region upgrade interaction
                        //Connect
                        if (_UpgradeStatus == 0)
                        {
                            _UpgradeStartToWait = DateTime.Now;
                            // Sets the wait time before writing, so a reply that arrives right
                            // away is already accepted by ReceiveMessage.
                            _SerialPort.Write(new byte[] { 0x23, 0x37, 0x32, 0x2D, 0x49, 0x53, 0x50, 0x23, 0x00, 0x07, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0x80, 0x00, 0x01, 0x00, 0xaa, 0xaa, 0xaa, 0xaa, 0xaa, 0xaa, 0x01, 0x00, 0x00, 0xE5 }, 0, 32);
                            // Polls every 100 ms until ReceiveMessage sets status 1 or the 10
                            // second timeout passes.
                            while ((DateTime.Now - _UpgradeStartToWait).TotalSeconds < _UpgradePackReplyTimeout)
                            {
                                if (_UpgradeStatus == 1)
                                {
                                    break;
                                }
                                Thread.Sleep(100);
                            }
                            if (_UpgradeStatus == 1)
                            {
                                RunOnUIThread(() => { tbkProgress.Text = "Device connected success..."; });
                                //Erase
                                _UpgradeStartToWait = DateTime.Now;
                                _SerialPort.Write(new byte[] { 0x23, 0x37, 0x32, 0x2D, 0x49, 0x53, 0x50, 0x23, 0x00, 0x00, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0x80, 0x00, 0x00, 0xff, 0xaa, 0xaa, 0xaa, 0xaa, 0xaa, 0xaa, 0x01, 0x00, 0x00, 0x1C }, 0, 32);
                                while ((DateTime.Now - _UpgradeStartToWait).TotalSeconds < _UpgradePackReplyTimeout)
                                {
                                    if (_UpgradeStatus == 2)
                                    {
                                        break;
                                    }
                                    Thread.Sleep(100);
                                }
                                if (_UpgradeStatus == 2)
                                {
                                    RunOnUIThread(() => { tbkProgress.Text = "Device data erased..."; });
                                    //Write data

                                    for (int i = 0; i < _UpgradeDataPackageCount; i++)
                                    {
                                        byte[] packageData = null;
                                        // Every package is 288 bytes except the last, which holds
                                        // the remainder; the remainder case runs only on a partial
                                        // last package, because an exact multiple of 288 makes the
                                        // first condition true for every i.
                                        if ((i + 1) * 288 <= allData.Count)
                                        {
                                            packageData = allData.GetRange(i * 288, 288).ToArray();
                                        }
                                        else
                                        {
                                            packageData = allData.GetRange(i * 288, allData.Count % 288).ToArray();
                                        }
                                        _UpgradeStartToWait = DateTime.Now;
                                        _SerialPort.Write(packageData, 0, packageData.Length);
                                        // Waits until this package's acknowledgement has moved the
                                        // index to i; for the first package the status goes from 2
                                        // to 3 at that point.
                                        while ((DateTime.Now - _UpgradeStartToWait).TotalSeconds < _UpgradePackReplyTimeout)
                                        {
                                            if (_UpgradeStatus == 3 && _UpgradeDataPackageIndex == i)
                                            {
                                                break;
                                            }
                                            Thread.Sleep(100);
                                        }
                                        // Fixed pause after each package, including after a
                                        // timeout.
                                        Thread.Sleep(200);
                                        // A timeout leaves the index below i, so the loop stops,
                                        // the finish step below is skipped and the run ends as
                                        // failed.
                                        if (_UpgradeDataPackageIndex == i)
                                        {
                                            // Progress is rounded to two decimals and then scaled.
                                            // Example: package index 2 of 4 gives 3/4 = 0.75,
                                            // shown as 75%.
                                            RunOnUIThread(() => { this.pgbProgress.Value = Math.Round(((_UpgradeDataPackageIndex + 1) * 1.00 / _UpgradeDataPackageCount), 2) * 100; tbkProgress.Text = this.pgbProgress.Value.ToString() + "%"; });
                                        }
                                        else
                                        {
                                            RunOnUIThread(() => { tbkProgress.Text = "Write data(" + i + "/" + _UpgradeDataPackageCount + ") failed!!"; });
                                            break;
                                        }
                                    }

                                    //Finished
                                    if (_UpgradeStatus == 3 && _UpgradeDataPackageIndex == _UpgradeDataPackageCount - 1)
                                    {
                                        _UpgradeStartToWait = DateTime.Now;
                                        _SerialPort.Write(new byte[] { 0x23, 0x37, 0x32, 0x2D, 0x49, 0x53, 0x50, 0x23, 0x00, 0x00, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0x80, 0x00, 0x01, 0x00, 0xaa, 0xaa, 0xaa, 0xaa, 0xaa, 0xaa, 0x01, 0x00, 0x00, 0xe2 }, 0, 32);
                                        while ((DateTime.Now - _UpgradeStartToWait).TotalSeconds < _UpgradePackReplyTimeout)
                                        {
                                            if (_UpgradeStatus == 4)
                                            {
                                                break;
                                            }
                                            Thread.Sleep(50);
                                        }
                                        if (_UpgradeStatus != 4)
                                        {
                                            RunOnUIThread(() => { tbkProgress.Text = "Upgrade failed to finish!"; });
                                        }
                                    }
                                }
                                else
                                {
                                    RunOnUIThread(() => { tbkProgress.Text = "Erase device data failed!"; });
                                }
                            }
                            else
                            {
                                RunOnUIThread(() => { tbkProgress.Text = "Connect device failed!"; });
                            }
                        }

                        // Sets the flag back, so ReceiveMessage ignores further upgrade replies
                        // until the next run.
                        _UpgradeStartToWait = DateTime.MinValue;

                        #endregion
                        // Only status 4, set when the finish reply arrives, counts as success;
                        // every earlier stop counts as failure, and both paths enable the upgrade
                        // button again.
                        if (_UpgradeStatus != 4)
                        {
                            RunOnUIThread(() => { this.btnUpgrade.IsEnabled = true; MessageBox.Show("Upgrade Failed!"); });
                        }
                        else
                        {
                            RunOnUIThread(() => { this.btnUpgrade.IsEnabled = true; MessageBox.Show("Upgrade Success!"); });
                        }
                    });
                    _UpgradeThread.Start();
                }
            }


        }

        /// <summary>
        /// Queues the action on the application's dispatcher without waiting for it; nothing runs
        /// when there is no current application.
        /// </summary>
        private void RunOnUIThread(Action action)
        {
            Application.Current?.Dispatcher.BeginInvoke(action);
        }
        /// <summary>
        /// XOR of count bytes starting at from, used as the checksum byte of an acknowledgement.
        /// Example: bytes 0x01, 0x03, 0x04 give 0x01^0x03 = 0x02, then 0x02^0x04 = 0x06.
        /// </summary>
        private byte XOR(byte[] bytes, int from, int count)
        {
            byte result = 0;
            for (int i = from; i < from + count; i++)
            {
                result = (byte)(result ^ bytes[i]);
            }
            return result;
        }
        /// <summary>
        /// Straight search for subArr as a contiguous run anywhere in arr, trying each start offset
        /// in turn; when subArr is longer than arr the loop never runs and the result is false.
        /// </summary>
        private bool Contains(byte[] arr, byte[] subArr)
        {
            for (int index = 0; index <= arr.Length - subArr.Length; index++)
            {
                if (subArr.SequenceEqual(arr.Skip(index).Take(subArr.Length)))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Resolves an archive entry name under baseFolder and throws if the full path lands
        /// outside it, e.g. an entry named "..\x.bin". The separator is appended first so a folder
        /// such as "Temp2" cannot pass the prefix test for "Temp".
        /// </summary>
        private static string GetEntryPath(string baseFolder, string entryName)
        {
            string basePath = Path.GetFullPath(baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Invalid file.");
            }
            return fullPath;
        }

        private void btnChooseOriginalFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "All File (*.*)|*.*";
            bool? result = ofd.ShowDialog();
            if (result.GetValueOrDefault())
            {
                this.tbxOriginalFilePath.Text = ofd.FileName;
            }
        }
        /// <summary>
        /// Builds a firmware archive: the serial-number list is joined with commas, encrypted into
        /// sn.txt next to the image, and zipped with the image into "&lt;image
        /// path&gt;_&lt;timestamp&gt;.z" under the same password the upgrade uses; sn.txt is
        /// deleted afterwards.
        /// </summary>
        private void btnWritePackage_Click(object sender, RoutedEventArgs e)
        {
            if (lbSN.Items.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var item in lbSN.Items)
                {
                    sb.Append(((ListBoxItem)item).Content + ",");
                }
                // Trims the trailing comma, so two entries give "100000,100010-100020".
                if (sb.Length > 0)
                {
                    sb.Length = sb.Length - 1;
                }
                string ts = DateTime.Now.ToString("yyyyMMddHHmmss");
                string originalFilePath = tbxOriginalFilePath.Text;
                string originalFilename = System.IO.Path.GetFileName(originalFilePath);
                // sn.txt is written beside the chosen image, so an existing file of that name
                // there is overwritten and then deleted.
                string snfile = System.IO.Path.Combine(Path.GetDirectoryName(tbxOriginalFilePath.Text), "sn.txt");
                string snfilename = System.IO.Path.GetFileName(snfile);
                string newFilePath = originalFilePath + "_" + ts + ".z";
                System.IO.File.WriteAllText(snfile, Encrypt(sb.ToString()));
                using (System.IO.FileStream fsOutput = System.IO.File.Create(newFilePath))
                using (ZipOutputStream zipOutput = new ZipOutputStream(fsOutput))
                {
                    zipOutput.Password = "ZIP_PASSWORD_PLACEHOLDER";
                    zipOutput.SetLevel(6);
                    // The reader finds the list by its .txt extension, so the entry order here
                    // does not matter to it.
                    ZipEntry entry = new ZipEntry(snfilename)
                    {
                        DateTime = DateTime.Now,
                        Size = new FileInfo(snfile).Length
                    };
                    zipOutput.PutNextEntry(entry);

                    using (FileStream fs = System.IO.File.OpenRead(snfile))
                    {
                        int sourceBytes;
                        byte[] buffer = new byte[4096];
                        // The loop ends after a read that returns 0; the last Write then gets a
                        // zero count, which adds nothing.
                        do
                        {
                            sourceBytes = fs.Read(buffer, 0, buffer.Length);
                            zipOutput.Write(buffer, 0, sourceBytes);
                        } while (sourceBytes > 0);
                    }
                    entry = new ZipEntry(originalFilename)
                    {
                        DateTime = DateTime.Now,
                        Size = new FileInfo(originalFilePath).Length
                    };
                    zipOutput.PutNextEntry(entry);
                    using (FileStream fs = System.IO.File.OpenRead(originalFilePath))
                    {
                        int sourceBytes;
                        byte[] buffer = new byte[4096];
                        do
                        {
                            sourceBytes = fs.Read(buffer, 0, buffer.Length);
                            zipOutput.Write(buffer, 0, sourceBytes);
                        } while (sourceBytes > 0);
                    }
                    // Finish writes the archive's closing records before the using blocks dispose
                    // the streams.
                    zipOutput.Finish();
                }

                System.IO.File.Delete(snfile);
                MessageBox.Show("Complete, File:" + newFilePath, "Tips");
            }
            else
            {
                MessageBox.Show("No sn.", "Tips");
            }
        }
        /// <summary>
        /// Accepts six digits, optionally followed by six more with an optional dash between, e.g.
        /// "123456" or "123456-123999". Entries are not checked for duplicates or order.
        /// </summary>
        private void btnAddSN_Click(object sender, RoutedEventArgs e)
        {
            string v = tbxSNRange.Text;
            if (Regex.IsMatch(v, @"^[0-9]{6}([-]?[0-9]{6})?$"))
            {
                lbSN.Items.Add(new ListBoxItem() { Content = v });
                tbxSNRange.Text = "";
            }
            else
            {
                MessageBox.Show("SN or SN range format error.", "Tips");
            }

        }
        private void btnDelSN_Click(object sender, RoutedEventArgs e)
        {
            if (lbSN.SelectedItem != null)
            {
                lbSN.Items.Remove(lbSN.SelectedItem);
            }
        }
        private void btnClearSN_Click(object sender, RoutedEventArgs e)
        {
            this.lbSN.Items.Clear();
        }

        private void btnChooseProcessedFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Z File (*.z)|*.z";
            bool? result = ofd.ShowDialog();
            if (result.GetValueOrDefault())
            {
                this.tbxProcessedFilePath.Text = ofd.FileName;
            }
        }
        /// <summary>
        /// Extracts an archive the same way as the upgrade and shows its decrypted serial-number
        /// list; any failure, including a wrong password or bad list, ends in one generic error
        /// message, and an empty path does nothing.
        /// </summary>
        private void btnReadPackage_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(this.tbxProcessedFilePath.Text))
            {

            }
            else
            {
                try
                {
                    string tempFolder = System.IO.Path.GetTempPath();

                    if (System.IO.File.Exists(this.tbxProcessedFilePath.Text))
                    {

                        string snfile = string.Empty;
                        string snfilename = string.Empty;
                        string originalFilename = string.Empty;
                        using (ZipFile zfile = new ZipFile(this.tbxProcessedFilePath.Text))
                        {
                            zfile.Password = "ZIP_PASSWORD_PLACEHOLDER";
                            if (zfile.Count == 2)
                            {
                                foreach (ZipEntry z in zfile)
                                {
                                    if (z.IsFile)
                                    {
                                        if (Path.GetExtension(z.Name) == ".txt")
                                        {
                                            snfilename = z.Name;

                                            snfile = GetEntryPath(tempFolder, snfilename);
                                            if (File.Exists(snfile))
                                            {
                                                File.Delete(snfile);
                                            }

                                            using (FileStream fs = File.Create(snfile))
                                            {
                                                using (Stream s = zfile.GetInputStream(z))
                                                {
                                                    byte[] bytes = new byte[4096];
                                                    int readBytes = 0;
                                                    while ((readBytes = s.Read(bytes, 0, bytes.Length)) > 0)
                                                    {
                                                        fs.Write(bytes, 0, readBytes);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            originalFilename = z.Name;

                                            string originalFilePath = GetEntryPath(tempFolder, originalFilename);
                                            if (File.Exists(originalFilePath))
                                            {
                                                File.Delete(originalFilePath);
                                            }

                                            using (FileStream fs = File.Create(originalFilePath))
                                            {
                                                using (Stream s = zfile.GetInputStream(z))
                                                {
                                                    byte[] bytes = new byte[4096];
                                                    int readBytes = 0;
                                                    while ((readBytes = s.Read(bytes, 0, bytes.Length)) > 0)
                                                    {
                                                        fs.Write(bytes, 0, readBytes);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                throw new Exception("Invalid file.");
                            }
                        }
                        if (string.IsNullOrEmpty(snfilename) || string.IsNullOrEmpty(originalFilename))
                        {
                            throw new Exception("Files not found.");
                        }

                        string snList = Decrypt(System.IO.File.ReadAllText(snfile));

                        System.Windows.MessageBox.Show("SN List:" + snList);
                    }
                    else
                    {
                        throw new Exception("File not exists.");
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("Open file error.", "Tips");
                }
            }
        }

        /// <summary>
        /// AES-encrypts UTF-8 text and returns it as Base64. Key and IV both come from one
        /// Rfc2898DeriveBytes stream built from the two constants, with secretSalt as the password
        /// and the bytes of secretKey as the salt; the salt must be at least 8 bytes or the
        /// constructor throws.
        /// </summary>
        public static string Encrypt(string input)
        {
            string secretKey = "SECRET_KEY_PLACEHOLDER";
            string secretSalt = "SECRET_SALT_PLACEHOLDER";

            byte[] plainBytes = Encoding.UTF8.GetBytes(input);
            byte[] saltBytes = Encoding.UTF8.GetBytes(secretKey);
            AesManaged aes = new AesManaged();

            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(secretSalt, saltBytes);

            // For AesManaged the first legal sizes give a 128-bit block and a 256-bit key, so 32
            // key bytes are taken and then 16 IV bytes; Decrypt must take them in the same order
            // to get the same pair.
            aes.BlockSize = aes.LegalBlockSizes[0].MaxSize;
            aes.KeySize = aes.LegalKeySizes[0].MaxSize;
            aes.Key = key.GetBytes(aes.KeySize / 8);
            aes.IV = key.GetBytes(aes.BlockSize / 8);

            ICryptoTransform encryptor = aes.CreateEncryptor();
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);

            cs.Write(plainBytes, 0, plainBytes.Length);
            // Closing the CryptoStream writes the final padded block; reading ms before that would
            // lose it.
            cs.Close();

            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Mirrors Encrypt exactly, so only text produced by Encrypt with the same constants comes
        /// back; a non-Base64 input or a wrong key makes it throw, which the callers catch.
        /// </summary>
        public static string Decrypt(string input)
        {
            string secretKey = "SECRET_KEY_PLACEHOLDER";
            string secretSalt = "SECRET_SALT_PLACEHOLDER";
            byte[] cypherBytes = Convert.FromBase64String(input);
            byte[] saltBytes = Encoding.UTF8.GetBytes(secretKey);

            AesManaged aes = new AesManaged();
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(secretSalt, saltBytes);

            aes.BlockSize = aes.LegalBlockSizes[0].MaxSize;
            aes.KeySize = aes.LegalKeySizes[0].MaxSize;
            aes.Key = key.GetBytes(aes.KeySize / 8);
            aes.IV = key.GetBytes(aes.BlockSize / 8);

            ICryptoTransform decryptor = aes.CreateDecryptor();

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write);

            cs.Write(cypherBytes, 0, cypherBytes.Length);
            cs.Close();
            byte[] data = ms.ToArray();
            return System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
        }

        /// <summary>
        /// Frequency commands are ASCII ended with CR-LF; the device answers with the list messages
        /// that ReceiveMessage routes to the list boxes by their first letter.
        /// </summary>
        private async void btnQuerFreqS_Click(object sender, RoutedEventArgs e)
        {
            if (_SerialPort != null && _SerialPort.IsOpen)
            {
                List<byte> buffer = new List<byte>();
                buffer.AddRange(Encoding.ASCII.GetBytes("S?"));
                buffer.Add(0x0d);
                buffer.Add(0x0a);
                await _SerialPort.WriteAsync(buffer.ToArray(), 0, buffer.Count);
            }
            else
            {
                MessageBox.Show("Serial is not open");
            }
        }
        private async void btnQuerFreqM_Click(object sender, RoutedEventArgs e)
        {
            if (_SerialPort != null && _SerialPort.IsOpen)
            {
                List<byte> buffer = new List<byte>();
                buffer.AddRange(Encoding.ASCII.GetBytes("Z?"));
                buffer.Add(0x0d);
                buffer.Add(0x0a);
                await _SerialPort.WriteAsync(buffer.ToArray(), 0, buffer.Count);
            }
            else
            {
                MessageBox.Show("Serial is not open");
            }
        }
        private async void btnQuerFreq_Click(object sender, RoutedEventArgs e)
        {
            if (_SerialPort != null && _SerialPort.IsOpen)
            {
                List<byte> buffer = new List<byte>();
                buffer.AddRange(Encoding.ASCII.GetBytes("F?0000"));
                buffer.Add(0x0d);
                buffer.Add(0x0a);
                await _SerialPort.WriteAsync(buffer.ToArray(), 0, buffer.Count);
            }
            else
            {
                MessageBox.Show("Serial is not open");
            }
        }
        /// <summary>
        /// Sends the selected frequency padded to four digits; the list box is not changed here.
        /// </summary>
        private async void btnDelFreq_Click(object sender, RoutedEventArgs e)
        {
            if (lbFreq.SelectedItem != null)
            {
                if (_SerialPort != null && _SerialPort.IsOpen)
                {
                    List<byte> buffer = new List<byte>();
                    buffer.AddRange(Encoding.ASCII.GetBytes("F-" + ((ListBoxItem)(this.lbFreq.SelectedItem)).Content.ToString().PadLeft(4, '0')));
                    buffer.Add(0x0d);
                    buffer.Add(0x0a);
                    await _SerialPort.WriteAsync(buffer.ToArray(), 0, buffer.Count);
                }
                else
                {
                    MessageBox.Show("Serial is not open");
                }
            }
        }
        private async void btnClearFreq_Click(object sender, RoutedEventArgs e)
        {
            if (_SerialPort != null && _SerialPort.IsOpen)
            {
                List<byte> buffer = new List<byte>();
                buffer.AddRange(Encoding.ASCII.GetBytes("Fclear"));
                buffer.Add(0x0d);
                buffer.Add(0x0a);
                await _SerialPort.WriteAsync(buffer.ToArray(), 0, buffer.Count);
            }
            else
            {
                MessageBox.Show("Serial is not open");
            }
        }
        /// <summary>
        /// Adds the frequency to lbFreq right after the write finishes, without waiting for the
        /// device to confirm it; a later F list message replaces the box with the device's own
        /// list.
        /// </summary>
        private async void btnAddFreq_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(tbxFreq.Text))
            {
                string freq = tbxFreq.Text.PadLeft(4, '0');
                if (_SerialPort != null && _SerialPort.IsOpen)
                {
                    List<byte> buffer = new List<byte>();
                    buffer.AddRange(Encoding.ASCII.GetBytes("F+" + freq));
                    buffer.Add(0x0d);
                    buffer.Add(0x0a);
                    await _SerialPort.WriteAsync(buffer.ToArray(), 0, buffer.Count);
                    RunOnUIThread(() => { lbFreq.Items.Add(new ListBoxItem() { Content = freq }); });
                }
                else
                {
                    MessageBox.Show("Serial is not open");
                }
            }
        }
        #endregion

    }
}
