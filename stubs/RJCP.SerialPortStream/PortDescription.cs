// Replacement for the SerialPortStream package (RJCP.IO.Ports), which this project's NuGet registry doesn't serve.
namespace RJCP.IO.Ports
{
    /// <summary>
    /// A serial port and the device's name as Windows shows it
    /// </summary>
    public class PortDescription
    {
        public PortDescription(string port, string description)
        {
            this.Port = port;
            this.Description = description;
        }

        public string Port { get; }

        public string Description { get; }
    }
}
