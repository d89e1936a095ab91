using System.Collections.Generic;
using QUTSManager;
using Talvavan.PCATApp.DeviceManagerInterface;

namespace Talvavan.PCATApp.DeviceDiagService
{
    /// <summary>
    /// The QUTS Diag Service: operating mode, SPC check and the SIM-lock requests of the phone.
    /// </summary>
    public class DeviceDiagService : QutsService
    {
        public static DeviceDiagService Instance { get; } = new DeviceDiagService();

        private DeviceDiagService() : base("Diag Service", true)
        {
        }

        public int GetOperatingMode()
        {
            return Client.GetOperatingMode(Device.DeviceHandle);
        }

        public void SetOperatingMode(int mode)
        {
            Client.SetOperatingMode(Device.DeviceHandle, mode);
        }

        public bool ValidateSpc(string spc)
        {
            return Client.ValidateSpc(Device.DeviceHandle, spc);
        }

        public int SimlockSetPolicy(int slotPolicy, int subscriptionPolicy)
        {
            return Client.SimlockSetPolicy(Device.DeviceHandle, slotPolicy, subscriptionPolicy);
        }

        public int SimlockLock(int slot, int category, byte[] codes, int numCodes, string ck, string hck, string salt, int iterations, int numRetries)
        {
            return Client.SimlockLock(Device.DeviceHandle, slot, category, codes, numCodes, ck, hck, salt, iterations, numRetries);
        }

        public int SimlockAddLockCodes(int slot, int category, byte[] codes, int numCodes, string ck)
        {
            return Client.SimlockAddLockCodes(Device.DeviceHandle, slot, category, codes, numCodes, ck);
        }

        public int SimlockUnlock(int slot, int category, string ck, out int retriesLeft)
        {
            return Client.SimlockUnlock(Device.DeviceHandle, slot, category, ck, out retriesLeft);
        }

        public List<QutsSimlockCategory> SimlockGetStatus()
        {
            return Client.SimlockGetStatus(Device.DeviceHandle);
        }
    }
}

namespace Talvavan.PCATApp.DeviceDiagService.Packets
{
}
