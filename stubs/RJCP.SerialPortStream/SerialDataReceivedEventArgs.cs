// Replacement for the SerialPortStream package (RJCP.IO.Ports), which this project's NuGet registry doesn't serve.
using System;

namespace RJCP.IO.Ports
{
    /// <summary>
    /// Arguments of SerialPortStream.DataReceived
    /// </summary>
    public class SerialDataReceivedEventArgs : EventArgs
    {
    }
}
