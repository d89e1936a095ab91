using System.IO;
using Common;
using FactoryService;
using Newtonsoft.Json.Linq;
using Talvavan.FactoryServer;
using Xunit;

namespace FactoryServer.Tests
{
    public class WcnssTests
    {
        [Fact]
        public void BinFileIsBackedUpAndRestored()
        {
            long phone = TestPhones.NewPhone();
            FactoryServerHandler handler = TestPhones.Initialized(phone);
            string phoneFile = Path.Combine(TestPhones.PhoneFolder(phone), "fs", "persist", "WCNSS_qcom_wlan_nv.bin");
            string backup = Path.Combine(TestPhones.NewFolder(), "wlan.bin");

            Assert.Equal(ErrorCode.NO_ERROR, handler.wcnssBackupBinFile(new WcnssOptions { BinFilePath = backup }).ErrorCode);
            Assert.Equal(File.ReadAllBytes(phoneFile), File.ReadAllBytes(backup));

            File.WriteAllBytes(backup, new byte[] { 9, 8, 7 });
            Assert.Equal(ErrorCode.NO_ERROR, handler.wcnssRestoreBinFile(new WcnssOptions { BinFilePath = backup }).ErrorCode);
            Assert.Equal(new byte[] { 9, 8, 7 }, File.ReadAllBytes(phoneFile));
            Assert.Equal(ErrorCode.GENERAL_FAILURE, handler.wcnssRestoreBinFile(new WcnssOptions { BinFilePath = backup + ".missing" }).ErrorCode);
        }

        [Fact]
        public void MacAddressIsReadAndWrittenInTheBinFile()
        {
            FactoryServerHandler handler = TestPhones.NewInitializedPhone();

            Assert.Equal("00A0C6123456", handler.wcnssReadMacAddress(new WcnssOptions()));
            Assert.Equal(ErrorCode.NO_ERROR, handler.wcnssWriteMacAddress(new WcnssOptions { MacAddress = "02:1a:2B:3c:4D:5e" }).ErrorCode);
            Assert.Equal("021A2B3C4D5E", handler.wcnssReadMacAddress(new WcnssOptions()));

            Assert.Equal(ErrorCode.GENERAL_FAILURE, handler.wcnssWriteMacAddress(new WcnssOptions { MacAddress = "02:1a:2B:3c:4D" }).ErrorCode);
            Assert.Equal("021A2B3C4D5E", handler.wcnssReadMacAddress(new WcnssOptions()));
        }

        [Fact]
        public void WcnssJobsNeedTheAdbService()
        {
            FactoryServerHandler handler = TestPhones.NewInitializedPhone(state =>
            {
                state["Protocols"][0]["Type"] = "Sahara";
                state["Services"] = new JArray("Image Management Service");
            });

            Assert.Equal(string.Empty, handler.wcnssReadMacAddress(new WcnssOptions()));
            Assert.Equal(ErrorCode.SERVICE_NOT_INITIALIZED, handler.getLastError().ErrorCode);
            Assert.Contains("ADB Service", handler.getLastError().ErrorString);
        }
    }
}
