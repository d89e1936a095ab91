using System.Collections.Generic;
using QUTSManager;

namespace Talvavan.PCATApp.DeviceManagerInterface
{
    public enum ProtocolType
    {
        DMSS,
        Sahara,
        Fastboot
    }

    public enum QutsRefreshStatus
    {
        OnDeviceAdded,
        OnDeviceInitialized,
        OnDeviceRemoved
    }

    public class ProtocolInfo
    {
        public long ProtocolHandle { get; set; }
        public ProtocolType ProtocolType { get; set; }
        public string Description { get; set; }
    }

    public class QutsEventArgs : System.EventArgs
    {
        public QutsDevice Device { get; private set; }
        public QutsRefreshStatus Status { get; private set; }
        public ProtocolInfo Protocol { get; private set; }

        public QutsEventArgs(QutsDevice device, QutsRefreshStatus status, ProtocolInfo protocol)
        {
            Device = device;
            Status = status;
            Protocol = protocol;
        }
    }

    /// <summary>
    /// A phone as QUTS reports it, with the PCAT services initialized on it.
    /// </summary>
    public class QutsDevice
    {
        private readonly HashSet<string> initializedServices = new HashSet<string>();

        public long DeviceHandle { get; set; }
        public string Description { get; set; }
        public bool IsFusion { get; set; }
        public DeviceMode DeviceMode { get; set; }
        public bool IsConnectedToPCAT { get; set; }
        public List<ProtocolInfo> Protocols { get; set; } = new List<ProtocolInfo>();

        public bool IsServiceInitialized(string serviceName)
        {
            lock (initializedServices)
            {
                return initializedServices.Contains(serviceName);
            }
        }

        public void SetServiceInitialized(string serviceName, bool initialized)
        {
            lock (initializedServices)
            {
                if (initialized)
                {
                    initializedServices.Add(serviceName);
                }
                else
                {
                    initializedServices.Remove(serviceName);
                }
            }
        }
    }
}
