using Common;
using QUTSManager;

namespace Talvavan.PCATApp.DeviceManagerInterface
{
    /// <summary>
    /// A PCAT service over one QUTS service: marks itself initialized on a phone that offers that QUTS service,
    /// on OnDeviceAdded, or, when it needs a DMSS protocol, on OnDeviceInitialized; and uninitialized on OnDeviceRemoved.
    /// </summary>
    public abstract class QutsService
    {
        private readonly bool needsProtocol;

        public string ServiceName { get; private set; }
        public QutsDevice Device { get; private set; }
        public ProtocolInfo Protocol { get; private set; }
        public ErrorType Response { get; protected set; } = new ErrorType(ErrorCode.NO_ERROR, string.Empty);

        protected QutsService(string serviceName, bool needsProtocol)
        {
            ServiceName = serviceName;
            this.needsProtocol = needsProtocol;
            DeviceManagerInterface deviceManagerInterface = DeviceManagerInterface.Instance;
            if (needsProtocol)
            {
                deviceManagerInterface.OnDeviceInitialized += OnDeviceInitialized;
            }
            else
            {
                deviceManagerInterface.OnDeviceAdded += OnDeviceInitialized;
            }
            deviceManagerInterface.OnDeviceRemoved += OnDeviceRemoved;
        }

        protected QutsClient Client
        {
            get { return DeviceManagerInterface.Instance.Client; }
        }

        private void OnDeviceInitialized(object sender, QutsEventArgs e)
        {
            if ((needsProtocol && (e.Protocol == null || e.Protocol.ProtocolType != ProtocolType.DMSS))
                || !DeviceManagerInterface.Instance.IsServiceAvailable(e.Device, ServiceName))
            {
                return;
            }
            Device = e.Device;
            Protocol = e.Protocol;
            e.Device.SetServiceInitialized(ServiceName, true);
        }

        private void OnDeviceRemoved(object sender, QutsEventArgs e)
        {
            e.Device.SetServiceInitialized(ServiceName, false);
            if (Device == e.Device)
            {
                Device = null;
                Protocol = null;
            }
        }
    }
}
