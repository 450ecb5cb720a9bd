/*
 * Stand-in for the vendor's Automation.BDaq data-acquisition library, which cannot be had here.
 * It holds only the members RW_1730 calls. The card keeps each port's byte in memory per device,
 * and a port's input reads what was last written to its output.
 */
using System.Collections.Generic;

namespace Automation.BDaq
{
    public enum ErrorCode
    {
        Success = 0,
        ErrorPortIndexOutOfRange
    }

    public class DeviceInformation
    {
        public DeviceInformation(string description)
        {
            Description = description;
        }

        public string Description { get; set; }
    }

    public abstract class InstantCtrlBase
    {
        private const int PortCount = 8;
        private static readonly Dictionary<string, byte[]> cards = new Dictionary<string, byte[]>();

        public DeviceInformation SelectedDevice { get; set; }

        public bool Initialized
        {
            get { return SelectedDevice != null; }
        }

        protected ErrorCode Access(int port, System.Func<byte[], byte> action, out byte data)
        {
            data = 0;
            if (port < 0 || port >= PortCount)
            {
                return ErrorCode.ErrorPortIndexOutOfRange;
            }
            lock (cards)
            {
                if (!cards.TryGetValue(SelectedDevice.Description, out byte[] ports))
                {
                    ports = new byte[PortCount];
                    cards[SelectedDevice.Description] = ports;
                }
                data = action(ports);
            }
            return ErrorCode.Success;
        }
    }

    public class InstantDoCtrl : InstantCtrlBase
    {
        public ErrorCode Write(int port, byte data)
        {
            return Access(port, ports => ports[port] = data, out _);
        }
    }

    public class InstantDiCtrl : InstantCtrlBase
    {
        public ErrorCode Read(int port, out byte data)
        {
            return Access(port, ports => ports[port], out data);
        }
    }
}
