using Talvavan.PCATApp.DeviceManagerInterface;

namespace Talvavan.PCATApp.DeviceConfig
{
    /// <summary>
    /// The QUTS Device Config Service: reads and writes NV items of the phone.
    /// </summary>
    public class DevConfigService : QutsService
    {
        public static DevConfigService Instance { get; } = new DevConfigService();

        private DevConfigService() : base("Device Config Service", true)
        {
        }

        /// <summary>
        /// The NV item's bytes, or null when the phone does not hold it.
        /// </summary>
        public byte[] ReadNvItem(int itemId, int subscription)
        {
            return Client.ReadNvItem(Device.DeviceHandle, itemId, subscription);
        }

        public void WriteNvItem(int itemId, int subscription, byte[] value)
        {
            Client.WriteNvItem(Device.DeviceHandle, itemId, subscription, value);
        }
    }
}
