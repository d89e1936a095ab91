using Talvavan.PCATApp.DeviceManagerInterface;

namespace Talvavan.PCATApp.ADBService
{
    /// <summary>
    /// The QUTS ADB Service: pulls files from and pushes files to the phone's file system.
    /// </summary>
    public class AdbManager : QutsService
    {
        public static AdbManager Instance { get; } = new AdbManager();

        private AdbManager() : base("ADB Service", false)
        {
        }

        public void PullFile(QutsDevice qutsDevice, string devicePath, string localPath)
        {
            Client.PullFile(qutsDevice.DeviceHandle, devicePath, localPath);
        }

        public void PushFile(QutsDevice qutsDevice, string localPath, string devicePath)
        {
            Client.PushFile(qutsDevice.DeviceHandle, localPath, devicePath);
        }
    }
}
