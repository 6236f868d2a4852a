// Replacement for the SerialPortStream package (RJCP.IO.Ports), which this project's NuGet registry doesn't serve.
// It holds only the members that MainWindow calls and hands the work on to System.IO.Ports.SerialPort.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace RJCP.IO.Ports
{
    /// <summary>
    /// A serial port with 8 data bits, no parity and one stop bit
    /// </summary>
    public class SerialPortStream : IDisposable
    {
        private readonly string _PortName;
        private readonly SerialPort _SerialPort;

        public SerialPortStream(string port, int baud)
        {
            this._PortName = port;
            this._SerialPort = new SerialPort() { BaudRate = baud };
            this._SerialPort.DataReceived += (sender, e) => this.DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
        }

        public event EventHandler<SerialDataReceivedEventArgs> DataReceived;

        public bool IsOpen
        {
            get { return this._SerialPort.IsOpen; }
        }

        public int BytesToRead
        {
            get { return this._SerialPort.BytesToRead; }
        }

        public static PortDescription[] GetPortDescriptions()
        {
            List<string> names = new List<string>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
            {
                foreach (ManagementBaseObject device in searcher.Get())
                {
                    names.Add(Convert.ToString(device["Name"]));
                }
            }
            return SerialPort.GetPortNames()
                .Select(port => new PortDescription(port, names.FirstOrDefault(name => name.Contains("(" + port + ")")) ?? port))
                .ToArray();
        }

        public void Open()
        {
            // The name is set here, so that an empty one throws from Open() and not from the constructor.
            this._SerialPort.PortName = this._PortName;
            this._SerialPort.Open();
        }

        public void Close()
        {
            this._SerialPort.Close();
        }

        public void Dispose()
        {
            this._SerialPort.Dispose();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return this._SerialPort.Read(buffer, offset, count);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            this._SerialPort.Write(buffer, offset, count);
        }

        public Task WriteAsync(byte[] buffer, int offset, int count)
        {
            return this._SerialPort.BaseStream.WriteAsync(buffer, offset, count);
        }
    }
}
