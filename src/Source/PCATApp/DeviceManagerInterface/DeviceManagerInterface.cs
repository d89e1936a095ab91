using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common;
using QUTSManager;
using Talvavan.Logging;

namespace Talvavan.PCATApp.DeviceManagerInterface
{
    /// <summary>
    /// The single way to QUTS: keeps the list of phones and raises the events that the PCAT services subscribe to.
    /// </summary>
    public class DeviceManagerInterface
    {
        private static readonly Lazy<DeviceManagerInterface> instance = new Lazy<DeviceManagerInterface>(() => new DeviceManagerInterface());
        private readonly object clientLock = new object();
        private QutsClient qutsClient = null;

        public static DeviceManagerInterface Instance
        {
            get { return instance.Value; }
        }

        public static List<QutsDevice> Devices { get; } = new List<QutsDevice>();

        public ErrorType Response { get; private set; } = new ErrorType(ErrorCode.NO_ERROR, string.Empty);

        public event EventHandler<QutsEventArgs> OnDeviceAdded;
        public event EventHandler<QutsEventArgs> OnDeviceInitialized;
        public event EventHandler<QutsEventArgs> OnDeviceRemoved;

        private DeviceManagerInterface()
        {
            _ = Client;
        }

        /// <summary>
        /// The QUTS client, opened again when it was released; null when QUTS cannot be reached (Response says why).
        /// </summary>
        public QutsClient Client
        {
            get
            {
                lock (clientLock)
                {
                    if (qutsClient == null)
                    {
                        try
                        {
                            qutsClient = QutsClient.Connect();
                            Response = new ErrorType(ErrorCode.NO_ERROR, string.Empty);
                        }
                        catch (Exception ex)
                        {
                            Response = new ErrorType(ErrorCode.NOT_INITIALIZED, ex.Message);
                            Logger.LogError("Failed to connect to QUTS - " + ex.Message);
                        }
                    }
                    return qutsClient;
                }
            }
        }

        public void DisposeQutsClient()
        {
            lock (clientLock)
            {
                qutsClient?.Dispose();
                qutsClient = null;
            }
        }

        public void OnQutsDeviceListRefreshTimer(object state)
        {
            QutsClient client = Client;
            if (client == null)
            {
                return;
            }
            List<long> handles = client.GetDeviceList();
            List<QutsDevice> added = new List<QutsDevice>();
            lock (Devices)
            {
                Devices.RemoveAll(d => !handles.Contains(d.DeviceHandle));
                foreach (long handle in handles.Where(h => !Devices.Any(d => d.DeviceHandle == h)))
                {
                    QutsDeviceState deviceState = client.GetDevice(handle);
                    QutsDevice device = new QutsDevice
                    {
                        DeviceHandle = handle,
                        Description = deviceState.Description,
                        IsFusion = deviceState.IsFusion,
                        DeviceMode = deviceState.Mode,
                        Protocols = deviceState.Protocols.Select(p => new ProtocolInfo
                        {
                            ProtocolHandle = p.Handle,
                            ProtocolType = (ProtocolType)Enum.Parse(typeof(ProtocolType), p.Type, true),
                            Description = p.Description
                        }).ToList()
                    };
                    Devices.Add(device);
                    added.Add(device);
                }
            }
            foreach (QutsDevice device in added)
            {
                Logger.LogInfo("Device added - " + device.Description + ", Handle - " + device.DeviceHandle);
                TriggerQutsEvent(QutsRefreshStatus.OnDeviceAdded, new QutsEventArgs(device, QutsRefreshStatus.OnDeviceAdded, null));
            }
        }

        public void TriggerQutsEvent(QutsRefreshStatus status, QutsEventArgs args)
        {
            switch (status)
            {
                case QutsRefreshStatus.OnDeviceAdded:
                    OnDeviceAdded?.Invoke(this, args);
                    break;
                case QutsRefreshStatus.OnDeviceInitialized:
                    OnDeviceInitialized?.Invoke(this, args);
                    break;
                case QutsRefreshStatus.OnDeviceRemoved:
                    OnDeviceRemoved?.Invoke(this, args);
                    lock (Devices)
                    {
                        Devices.Remove(args.Device);
                    }
                    break;
            }
        }

        public bool IsServiceAvailable(QutsDevice device, string serviceName)
        {
            QutsClient client = Client;
            return client != null && client.GetDevice(device.DeviceHandle).Services.Contains(serviceName);
        }

        public bool WaitForServiceAvailable(QutsDevice device, string serviceName, int timeout)
        {
            return WaitFor(() => IsServiceAvailable(device, serviceName), timeout);
        }

        public bool WaitForServiceIntialized(QutsDevice device, string serviceName, int timeout)
        {
            return WaitFor(() => device.IsServiceInitialized(serviceName), timeout);
        }

        public bool WaitForProtocolState(QutsDevice device, long protocolHandle, ProtocolState protocolState, int timeout)
        {
            return WaitFor(() =>
            {
                QutsClient client = Client;
                return client != null && client.GetDevice(device.DeviceHandle).Protocols
                    .Any(p => p.Handle == protocolHandle && string.Equals(p.State, protocolState.ToString(), StringComparison.OrdinalIgnoreCase));
            }, timeout);
        }

        public bool WaitForDeviceMode(QutsDevice device, DeviceMode deviceMode, int timeout)
        {
            return WaitFor(() =>
            {
                device.DeviceMode = Client.GetDevice(device.DeviceHandle).Mode;
                return device.DeviceMode == deviceMode;
            }, timeout);
        }

        public void RebootDevice(QutsDevice device, int mode)
        {
            Logger.LogInfo("Rebooting device - " + device.Description + ", Mode - " + mode);
            Client.Reboot(device.DeviceHandle, mode);
        }

        public ServiceLockInfo CreateServiceLockInfo(string serviceName, long deviceHandle)
        {
            return new ServiceLockInfo { ServiceName = serviceName, DeviceHandle = deviceHandle };
        }

        public bool SetServiceLock(ServiceLockInfo serviceLockInfo)
        {
            string reason;
            if (!Client.SetServiceLock(serviceLockInfo.DeviceHandle, serviceLockInfo.ServiceName, out reason))
            {
                Response = new ErrorType(ErrorCode.GENERAL_FAILURE, reason);
                return false;
            }
            Response = new ErrorType(ErrorCode.NO_ERROR, string.Empty);
            return true;
        }

        /// <summary>
        /// Removes the service lock. A lock that is not held leaves nothing to undo, so Response keeps no error (a later
        /// initializeService is not refused on it) and only its string says why, for the caller's log.
        /// </summary>
        public bool RemoveServiceLock(ServiceLockInfo serviceLockInfo)
        {
            bool removed = Client.RemoveServiceLock(serviceLockInfo.DeviceHandle, serviceLockInfo.ServiceName);
            Response = new ErrorType(ErrorCode.NO_ERROR, removed ? string.Empty : "The service lock of " + serviceLockInfo.ServiceName + " is not held");
            return removed;
        }

        /// <summary>
        /// Polls until the condition holds or the timeout, in seconds, runs out.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int timeout)
        {
            DateTime end = DateTime.Now.AddSeconds(timeout);
            while (!condition())
            {
                if (DateTime.Now >= end)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }
    }
}
