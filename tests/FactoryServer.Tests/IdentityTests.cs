using System.IO;
using Common;
using FactoryService;
using Talvavan.FactoryServer;
using Xunit;

namespace FactoryServer.Tests
{
    public class IdentityTests
    {
        [Fact]
        public void ImeiIsReadSplitAndWritten()
        {
            FactoryServerHandler handler = TestPhones.NewInitializedPhone();

            ImeiResponse imei = handler.getImei(SubscriptionType.SUBSCRIPTION_1);
            Assert.Equal(ErrorCode.NO_ERROR, imei.ErrorType.ErrorCode);
            Assert.Equal("490154203237518", imei.Imei);
            Assert.Equal(new[] { "490154", "20", "323751", "8" }, new[] { imei.Tac, imei.Fac, imei.Snr, imei.Svn });

            Assert.Equal(ErrorCode.NO_ERROR, handler.setImei(SubscriptionType.SUBSCRIPTION_2, "356938035643809").ErrorCode);
            Assert.Equal("356938035643809", handler.getImei(SubscriptionType.SUBSCRIPTION_2).Imei);
            Assert.Equal("490154203237518", handler.getImei(SubscriptionType.SUBSCRIPTION_1).Imei);
        }

        [Fact]
        public void SetImeiRefusesAMalformedImei()
        {
            FactoryServerHandler handler = TestPhones.NewInitializedPhone();

            Assert.Equal(ErrorCode.GENERAL_FAILURE, handler.setImei(SubscriptionType.SUBSCRIPTION_1, "35693803564380A").ErrorCode);
            Assert.Equal("490154203237518", handler.getImei(SubscriptionType.SUBSCRIPTION_1).Imei);
        }

        [Fact]
        public void MeidIsReadAndWrittenAsFourteenHexDigits()
        {
            FactoryServerHandler handler = TestPhones.NewInitializedPhone();

            Assert.Equal("A0000012345678", handler.getMeid(SubscriptionType.SUBSCRIPTION_1).Meid);
            Assert.Equal(ErrorCode.NO_ERROR, handler.setMeid(SubscriptionType.SUBSCRIPTION_1, "a10000009296f2").ErrorCode);
            Assert.Equal("A10000009296F2", handler.getMeid(SubscriptionType.SUBSCRIPTION_1).Meid);
            Assert.Equal(ErrorCode.GENERAL_FAILURE, handler.setMeid(SubscriptionType.SUBSCRIPTION_1, "A10000009296F").ErrorCode);
            Assert.Equal(ErrorCode.GENERAL_FAILURE, handler.getMeid(SubscriptionType.SUBSCRIPTION_2).ErrorType.ErrorCode);
        }

        [Fact]
        public void EsnIsEightHexDigitsAndMissingOnTheSecondSubscription()
        {
            FactoryServerHandler handler = TestPhones.NewInitializedPhone();

            Assert.Equal("8012ABCD", handler.getEsn(SubscriptionType.SUBSCRIPTION_1));
            Assert.Equal(string.Empty, handler.getEsn(SubscriptionType.SUBSCRIPTION_2));
            Assert.Equal(ErrorCode.UNKNOWN_ERROR, handler.getLastError().ErrorCode);
        }

        [Fact]
        public void OperatingModeIsReadAndSet()
        {
            FactoryServerHandler handler = TestPhones.NewInitializedPhone();

            Assert.Equal(OperatingMode.ONLINE, handler.getOperatingMode());
            Assert.Equal(ErrorCode.NO_ERROR, handler.setOperatingMode(OperatingMode.FTM).ErrorCode);
            Assert.Equal(OperatingMode.FTM, handler.getOperatingMode());
        }

        [Fact]
        public void SpcIsValidatedAndProvisionedOnlyWithTheCurrentOne()
        {
            FactoryServerHandler handler = TestPhones.NewInitializedPhone();

            Assert.True(handler.validateSpc("000000"));
            Assert.False(handler.validateSpc("123456"));
            Assert.Equal(ErrorCode.GENERAL_FAILURE, handler.getLastError().ErrorCode);

            Assert.Equal(ErrorCode.GENERAL_FAILURE, handler.provisionSpc("111111", "123456").ErrorCode);
            Assert.Equal(ErrorCode.GENERAL_FAILURE, handler.provisionSpc("000000", "12345").ErrorCode);
            Assert.Equal(ErrorCode.NO_ERROR, handler.provisionSpc("000000", "123456").ErrorCode);
            Assert.True(handler.validateSpc("123456"));
        }

        [Fact]
        public void PrlVersionIsTheListIdAfterTheListSize()
        {
            FactoryServerHandler handler = new FactoryServerHandler(TestPhones.NewPhone(), "FactoryService");
            string prl = Path.Combine(TestPhones.NewFolder(), "test.prl");
            File.WriteAllBytes(prl, new byte[] { 0x00, 0x40, 0x30, 0x39, 0xAA, 0xBB });
            Assert.Equal("12345", handler.prlGetVersion(prl));

            File.WriteAllBytes(prl, new byte[] { 0x00, 0x40, 0x30 });
            Assert.Equal(string.Empty, handler.prlGetVersion(prl));
            Assert.Contains("too short", handler.getLastError().ErrorString);
        }

        [Fact]
        public void SetNvItemWritesAnItemByNameOrIdAndRefusesWhatTheDatabaseDoesNotHold()
        {
            FactoryServerHandler handler = TestPhones.NewInitializedPhone();

            Assert.Equal(ErrorCode.Success, handler.setNvItem("NV_SEC_CODE_I", "{\"digits\":\"654321\"}", SubscriptionId.SUBSCRIPTION_ID_1));
            Assert.True(handler.validateSpc("654321"));
            Assert.Equal(ErrorCode.Success, handler.setNvItem(" 0 ", "{\"esn\":305419896}", SubscriptionId.SUBSCRIPTION_ID_1));
            Assert.Equal("12345678", handler.getEsn(SubscriptionType.SUBSCRIPTION_1));

            Assert.Equal(ErrorCode.InvalidNVItem, handler.setNvItem("NV_UNKNOWN_I", "{}", SubscriptionId.SUBSCRIPTION_ID_1));
            Assert.Equal(ErrorCode.InvalidNVItem, handler.setNvItem("0", "{\"esn\":4294967296}", SubscriptionId.SUBSCRIPTION_ID_1));
            Assert.Equal(ErrorCode.InvalidNVItem, handler.setNvItem("NV_MEID_I", "{\"meid\":18446744073709551616}", SubscriptionId.SUBSCRIPTION_ID_1));
            Assert.Equal(ErrorCode.InvalidNVItem, handler.setNvItem("0", "{\"serial\":1}", SubscriptionId.SUBSCRIPTION_ID_1));
            Assert.Equal(ErrorCode.InvalidNVItem, handler.setNvItem("550", "{\"ue_imei\":[8,1,2]}", SubscriptionId.SUBSCRIPTION_ID_1));
            Assert.Equal(ErrorCode.InvalidNVItem, handler.setNvItem("85", "{\"digits\":\"1234567\"}", SubscriptionId.SUBSCRIPTION_ID_1));
            Assert.Equal("12345678", handler.getEsn(SubscriptionType.SUBSCRIPTION_1));
        }

        [Fact]
        public void IdentityJobsAnswerServiceNotInitializedBeforeInitializeService()
        {
            FactoryServerHandler handler = new FactoryServerHandler(TestPhones.NewPhone(), "FactoryService");

            Assert.Equal(ErrorCode.SERVICE_NOT_INITIALIZED, handler.setImei(SubscriptionType.SUBSCRIPTION_1, "356938035643809").ErrorCode);
            Assert.Equal(ErrorCode.SERVICE_NOT_INITIALIZED, handler.getMeid(SubscriptionType.SUBSCRIPTION_1).ErrorType.ErrorCode);
            Assert.False(handler.validateSpc("000000"));
            Assert.Equal(ErrorCode.SERVICE_NOT_INITIALIZED, handler.getLastError().ErrorCode);
            Assert.Equal(ErrorCode.ServiceNotInitialized, handler.setNvItem("85", "{\"digits\":\"654321\"}", SubscriptionId.SUBSCRIPTION_ID_1));
        }
    }
}
