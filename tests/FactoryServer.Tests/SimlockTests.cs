using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Common;
using FactoryService;
using Talvavan.FactoryServer;
using Xunit;

namespace FactoryServer.Tests
{
    public class SimlockTests
    {
        private static SimlockOptions Options(SimlockCategory category, params string[] mccMnc)
        {
            return new SimlockOptions
            {
                SimlockSlot = SimlockSlot.SLOT_1,
                SimlockCategory = category,
                SimlockDataConfigurations = mccMnc.Select(m => new SimlockDataConfiguration { Mcc = m.Substring(0, 3), Mnc = m.Substring(3) }).ToList(),
                Ck = "12345678",
                NumRetries = 2
            };
        }

        private static string Codes(List<SimlockDataConfiguration> codes)
        {
            return string.Join(",", codes.Select(c => c.Mcc + c.Mnc + c.Msin + (c.Gid1List == null ? string.Empty : "/" + string.Join(".", c.Gid1List))));
        }

        [Fact]
        public void KeysAreRandomSaltAndCkAndPbkdf2Hck()
        {
            FactoryServerHandler handler = new FactoryServerHandler(TestPhones.NewPhone(), "FactoryService");

            string salt = handler.simlockGenerateRandomSaltData();
            Assert.Matches("^[0-9A-F]{32}$", salt);
            Assert.NotEqual(salt, handler.simlockGenerateRandomSaltData());
            Assert.Matches("^[0-9]{16}$", handler.simlockGenerateRandomCkData(16));
            Assert.Equal(string.Empty, handler.simlockGenerateRandomCkData(0));
            Assert.Equal(ErrorCode.GENERAL_FAILURE, handler.getLastError().ErrorCode);
            // PBKDF2-HMAC-SHA256("password", "saltsalt", 2), as Python's hashlib computes it
            Assert.Equal("8F45EBD930D419BD84C40A8713D738DC5D5BE95B663751DE873588F70910A6C4", handler.simlockGenerateHckData("password", "73616C7473616C74", 2));
        }

        [Fact]
        public void XmlFileGivesPairedOrEveryCombinationOfValues()
        {
            FactoryServerHandler handler = new FactoryServerHandler(TestPhones.NewPhone(), "FactoryService");
            string file = Path.Combine(TestPhones.NewFolder(), "simlock.xml");
            Assert.Equal(ErrorCode.Success, handler.simlockCreateXmlFile(file).ErrorCode);
            XDocument xml = XDocument.Load(file);
            xml.Root.Element("CATEGORY_3GPP_NW").Element("Mcc").Value = "310,311";
            xml.Root.Element("CATEGORY_3GPP_NW").Element("Mnc").Value = "41, 42";
            xml.Root.Element("CATEGORY_3GPP_SIM").Element("Mcc").Value = "310,311";
            xml.Root.Element("CATEGORY_3GPP_SIM").Element("Mnc").Value = "41,42";
            xml.Root.Element("CATEGORY_3GPP_SIM").Element("Msin").Value = "9";
            xml.Save(file);
            var options = new SimlockOptions { SimlockCategory = SimlockCategory.CATEGORY_3GPP_NW, SimlockXmlPaired = SimlockXmlPaired.PAIRED };

            Assert.Equal("31041,31142", Codes(handler.simlockGetDataConfigurationsFromXmlFile(options, file).SimlockDataConfigurations));
            options.SimlockCategory = SimlockCategory.CATEGORY_3GPP_SIM;
            Assert.Equal(SimlockStatus.SIMLOCK_INVALID_ARGUMENT, handler.simlockGetDataConfigurationsFromXmlFile(options, file).SimlockErrorType.ErrorCode);
            options.SimlockXmlPaired = SimlockXmlPaired.NOT_PAIRED;
            Assert.Equal("310419,310429,311419,311429", Codes(handler.simlockGetDataConfigurationsFromXmlFile(options, file).SimlockDataConfigurations));
            options.SimlockXmlValuePriority = SimlockXmlValuePriority.LAST_VALUE;
            Assert.Equal("310419,311419,310429,311429", Codes(handler.simlockGetDataConfigurationsFromXmlFile(options, file).SimlockDataConfigurations));

            options.SimlockCategory = SimlockCategory.CATEGORY_3GPP_NS;
            Assert.Equal(SimlockStatus.SIMLOCK_INVALID_ARGUMENT, handler.simlockGetDataConfigurationsFromXmlFile(options, file).SimlockErrorType.ErrorCode);
        }

        [Fact]
        public void CodesSerializeAndDeserializeWithTheCategoryFields()
        {
            FactoryServerHandler handler = new FactoryServerHandler(TestPhones.NewPhone(), "FactoryService");
            SimlockOptions options = Options(SimlockCategory.CATEGORY_3GPP_SP, "310410", "31026");
            options.SimlockDataConfigurations.ForEach(c => c.Gid1List = new List<sbyte> { 1, -2 });

            SimlockCategoryDataByteResponse bytes = handler.simlockSerializeDataConfigurations(options);
            Assert.Equal(SimlockStatus.SIMLOCK_SUCCESS, bytes.SimlockErrorType.ErrorCode);
            Assert.Equal(2, bytes.NumOfCodes);
            SimlockCategoryDataResponse codes = handler.simlockDeserializeDataConfigurations(options, bytes.SimlockDataByteConfigurations, bytes.NumOfCodes);
            Assert.Equal("310410/1.-2,31026/1.-2", Codes(codes.SimlockDataConfigurations));

            SimlockCategoryDataResponse broken = handler.simlockDeserializeDataConfigurations(options, bytes.SimlockDataByteConfigurations.Take(5).ToList(), bytes.NumOfCodes);
            Assert.Equal(SimlockStatus.SIMLOCK_INVALID_ARGUMENT, broken.SimlockErrorType.ErrorCode);
            Assert.NotEqual(ErrorCode.Success, broken.ErrorType.ErrorCode);
        }

        [Fact]
        public void CkLockHoldsTheCodesTakesMoreWithTheCkAndRefusesASecondLock()
        {
            FactoryServerHandler handler = TestPhones.NewInitializedPhone();
            SimlockOptions options = Options(SimlockCategory.CATEGORY_3GPP_NW, "310410");
            Assert.Equal(SimlockStatus.SIMLOCK_SUCCESS, handler.simlockSetPolicy(new SimlockOptions { SlotPolicy = SimlockSlotPolicy.UNIQUE_FOR_EACH_SLOT }).SimlockErrorType.ErrorCode);

            Assert.Equal(SimlockStatus.SIMLOCK_SUCCESS, handler.simlockCkLock(options).SimlockErrorType.ErrorCode);
            Assert.Equal(SimlockStatus.SIMLOCK_INVALID_STATE, handler.simlockCkLock(options).SimlockErrorType.ErrorCode);
            SimlockOptions more = Options(SimlockCategory.CATEGORY_3GPP_NW, "311480");
            Assert.Equal(SimlockStatus.SIMLOCK_SUCCESS, handler.simlockAddLockCodesCK(more).SimlockErrorType.ErrorCode);
            more.Ck = "87654321";
            Assert.Equal(SimlockStatus.SIMLOCK_INCORRECT_KEY, handler.simlockAddLockCodesCK(more).SimlockErrorType.ErrorCode);

            Assert.Equal("310410,311480", Codes(handler.simlockGetCategoryData(options).SimlockDataConfigurations));
            Assert.Equal(SimlockType.WHITELIST, handler.simlockGetCategoryDataExt(options).SimlockDataConfigurationExts[1].SimlockType);
            SimlockCategoryStatus status = handler.simlockGetLockStatus().CategoryStatuses.Single(s => s.IsLocked);
            Assert.Equal(SimlockCategory.CATEGORY_3GPP_NW, status.SimlockCategory);
            Assert.Equal(2, status.NumRetriesLeft);
        }

        [Fact]
        public void UnlockTakesTheCkOfAnHckLockAndCountsDownWrongKeys()
        {
            FactoryServerHandler handler = TestPhones.NewInitializedPhone();
            SimlockOptions options = Options(SimlockCategory.CATEGORY_3GPP_NW, "310410");
            options.Salt = handler.simlockGenerateRandomSaltData();
            options.Iterations = 100;
            options.Hck = handler.simlockGenerateHckData(options.Ck, options.Salt, options.Iterations);
            options.NumRetries = 3;
            Assert.Equal(SimlockStatus.SIMLOCK_SUCCESS, handler.simlockHckLock(options).SimlockErrorType.ErrorCode);

            options.Ck = "00000000";
            SimlockUnlockResponse wrong = handler.simlockUnlock(options);
            Assert.Equal(SimlockStatus.SIMLOCK_INCORRECT_KEY, wrong.SimlockErrorType.ErrorCode);
            Assert.Equal(2, wrong.NumRetriesLeft);
            options.Ck = "12345678";
            SimlockUnlockResponse right = handler.simlockUnlock(options);
            Assert.Equal(SimlockStatus.SIMLOCK_SUCCESS, right.SimlockErrorType.ErrorCode);
            Assert.Equal(ErrorCode.Success, right.ErrorType.ErrorCode);
            Assert.DoesNotContain(handler.simlockGetLockStatus().CategoryStatuses, s => s.IsLocked);
        }

        [Fact]
        public void UnlockWithAWrongCkEndsAtMaxRetries()
        {
            FactoryServerHandler handler = TestPhones.NewInitializedPhone();
            SimlockOptions options = Options(SimlockCategory.CATEGORY_3GPP_NW, "310410");
            handler.simlockCkLock(options);
            options.Ck = "00000000";

            Assert.Equal(SimlockStatus.SIMLOCK_INCORRECT_KEY, handler.simlockUnlock(options).SimlockErrorType.ErrorCode);
            SimlockUnlockResponse last = handler.simlockUnlock(options);
            Assert.Equal(SimlockStatus.SIMLOCK_MAX_RETRIES_REACHED, last.SimlockErrorType.ErrorCode);
            Assert.Equal(0, last.NumRetriesLeft);
            options.Ck = "12345678";
            Assert.Equal(SimlockStatus.SIMLOCK_MAX_RETRIES_REACHED, handler.simlockUnlock(options).SimlockErrorType.ErrorCode);
        }

        [Fact]
        public void PhoneRequestsNeedTheDiagService()
        {
            FactoryServerHandler handler = new FactoryServerHandler(TestPhones.NewPhone(), "FactoryService");

            Assert.Equal(ErrorCode.SERVICE_NOT_INITIALIZED, handler.simlockCkLock(Options(SimlockCategory.CATEGORY_3GPP_NW, "310410")).ErrorType.ErrorCode);
            Assert.Equal(ErrorCode.SERVICE_NOT_INITIALIZED, handler.simlockGetLockStatus().ErrorType.ErrorCode);
        }
    }
}
