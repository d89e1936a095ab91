include "Common.thrift"

namespace netstd FactoryService

enum SubscriptionType { SUBSCRIPTION_1, SUBSCRIPTION_2 }
enum SubscriptionId { SUBSCRIPTION_ID_1, SUBSCRIPTION_ID_2 }
enum OperatingMode { OFFLINE_A, OFFLINE_D, RESET, FTM, ONLINE, LPM, POWER_OFF }
enum SimlockSlot { SLOT_1, SLOT_2 }
enum SimlockCategory
{
    CATEGORY_3GPP_NW,
    CATEGORY_3GPP_NS,
    CATEGORY_3GPP_SP,
    CATEGORY_3GPP_CP,
    CATEGORY_3GPP_SIM,
    CATEGORY_3GPP_SPN,
    CATEGORY_3GPP_SP_EHPLMN,
    CATEGORY_3GPP_ICCID,
    CATEGORY_3GPP2_NW_TYPE2
}
enum SimlockStatus
{
    SIMLOCK_SUCCESS,
    SIMLOCK_GENERIC_ERROR,
    SIMLOCK_INVALID_ARGUMENT,
    SIMLOCK_INCORRECT_KEY,
    SIMLOCK_MAX_RETRIES_REACHED,
    SIMLOCK_INVALID_STATE,
    UNSUPPORTED_TARGET
}
enum SimlockXmlPaired { NOT_PAIRED, PAIRED }
enum SimlockXmlValuePriority { FIRST_VALUE, LAST_VALUE }
enum SimlockType { WHITELIST, BLACKLIST }
enum SimlockSlotPolicy { SAME_ON_ALL_SLOTS, UNIQUE_FOR_EACH_SLOT }
enum SimlockSubscriptionPolicy { INDEPENDENT, VALID_CARD_ON_ANY_SLOT }

struct ImeiResponse
{
    1: Common.ErrorType ErrorType,
    2: string Imei,
    3: string Tac,
    4: string Fac,
    5: string Snr,
    6: string Svn
}

struct MeidResponse
{
    1: Common.ErrorType ErrorType,
    2: string Meid
}

struct WcnssOptions
{
    1: string BinFilePath,
    2: string MacAddress
}

struct DownloadBuildOptions
{
    1: string BuildPath,
    2: Common.MemoryType MemoryType,
    3: string ProductFlavour = "",
    4: i32 Slot,
    5: bool UseMetaImages,
    6: string DeviceProgrammer,
    7: string ChainedDigestPath,
    8: string SingedDigestPath,
    9: string RawXmls,
    10: string PatchXmls,
    11: string UfsProvisioningPath,
    12: bool ErasePartition,
    13: bool SkipSahara,
    14: bool ReadImages,
    15: i32 ValidationMode,
    16: list<i32> PartitionIndexList,
    17: i32 PreservationOption,
    18: string ReadImagePath,
    19: bool ResetDevice,
    20: string RemoteEfsPath
}

struct FlattenResponse
{
    1: Common.ErrorType ErrorType,
    2: string FlatBuild,
    3: string DeviceProgrammer
}

struct BuildResponse
{
    1: Common.ErrorType ErrorType,
    2: string DeviceProgrammer,
    3: string RawXmls,
    4: string PatchXmls,
    5: string ChainedDigestPath,
    6: string SingedDigestPath
}

struct SimlockErrorType
{
    1: SimlockStatus ErrorCode,
    2: string ErrorString
}

struct SimlockDataConfiguration
{
    1: string Mcc,
    2: string Mnc,
    3: string Msin,
    4: string Imsi6,
    5: string Imsi7,
    6: string Spn,
    7: string Iccid,
    8: string EhplmnMcc,
    9: string EhplmnMnc,
    10: string Irmcode,
    11: list<i8> Gid1List,
    12: list<i8> Gid2List
}

struct SimlockDataConfigurationExt
{
    1: SimlockType SimlockType,
    2: string Mcc,
    3: string Mnc,
    4: string Msin,
    5: string Imsi6,
    6: string Imsi7,
    7: string Spn,
    8: string Iccid,
    9: string EhplmnMcc,
    10: string EhplmnMnc,
    11: string Irmcode,
    12: list<i8> Gid1List,
    13: list<i8> Gid2List
}

struct SimlockOptions
{
    1: SimlockSlot SimlockSlot,
    2: SimlockCategory SimlockCategory,
    3: SimlockXmlPaired SimlockXmlPaired,
    4: SimlockXmlValuePriority SimlockXmlValuePriority,
    5: list<SimlockDataConfiguration> SimlockDataConfigurations,
    6: string Ck,
    7: string Hck,
    8: string Salt,
    9: i16 Iterations,
    10: i32 NumRetries,
    11: SimlockSlotPolicy SlotPolicy,
    12: SimlockSubscriptionPolicy SubscriptionPolicy
}

struct SimlockCategoryDataResponse
{
    1: Common.ErrorType ErrorType,
    2: SimlockErrorType SimlockErrorType,
    3: list<SimlockDataConfiguration> SimlockDataConfigurations
}

struct SimlockCategoryDataExtResponse
{
    1: Common.ErrorType ErrorType,
    2: SimlockErrorType SimlockErrorType,
    3: list<SimlockDataConfigurationExt> SimlockDataConfigurationExts
}

struct SimlockCategoryDataByteResponse
{
    1: Common.ErrorType ErrorType,
    2: SimlockErrorType SimlockErrorType,
    3: list<i8> SimlockDataByteConfigurations,
    4: i8 NumOfCodes
}

struct SimlockCommonResponse
{
    1: Common.ErrorType ErrorType,
    2: SimlockErrorType SimlockErrorType
}

struct SimlockUnlockResponse
{
    1: Common.ErrorType ErrorType,
    2: SimlockErrorType SimlockErrorType,
    3: i32 NumRetriesLeft
}

struct SimlockCategoryStatus
{
    1: SimlockSlot SimlockSlot,
    2: SimlockCategory SimlockCategory,
    3: bool IsLocked,
    4: i32 NumRetriesLeft
}

struct SimlockLockResponse
{
    1: Common.ErrorType ErrorType,
    2: SimlockErrorType SimlockErrorType,
    3: list<SimlockCategoryStatus> CategoryStatuses
}

service FactoryService
{
    Common.ErrorType initializeService(),
    Common.ErrorType initializeServiceByProtocol(1: i64 protocolHandle),
    Common.ErrorType destroyService(),
    ImeiResponse getImei(1: SubscriptionType subType),
    Common.ErrorType setImei(1: SubscriptionType subType, 2: string imei),
    MeidResponse getMeid(1: SubscriptionType subType),
    Common.ErrorType setMeid(1: SubscriptionType subType, 2: string meid),
    string getEsn(1: SubscriptionType subType),
    OperatingMode getOperatingMode(),
    Common.ErrorType setOperatingMode(1: OperatingMode operatingMode),
    bool validateSpc(1: string spc),
    Common.ErrorType provisionSpc(1: string currentSpc, 2: string newSpc),
    Common.ErrorType wcnssBackupBinFile(1: WcnssOptions wcnssOptions),
    Common.ErrorType wcnssRestoreBinFile(1: WcnssOptions wcnssOptions),
    string wcnssReadMacAddress(1: WcnssOptions wcnssOptions),
    Common.ErrorType wcnssWriteMacAddress(1: WcnssOptions wcnssOptions),
    FlattenResponse flattenMetaBuild(1: DownloadBuildOptions downloadBuildOptions, 2: string outputPath),
    Common.ErrorType createDigestForVipDownload(1: DownloadBuildOptions downloadBuildOptions, 2: string outputPath),
    Common.ErrorType downloadBuild(1: DownloadBuildOptions downloadBuildOptions),
    string prlGetVersion(1: string prlFilePath),
    string simlockGenerateRandomSaltData(),
    string simlockGenerateRandomCkData(1: i8 length),
    string simlockGenerateHckData(1: string ckData, 2: string saltData, 3: i16 iterations),
    Common.ErrorType simlockCreateXmlFile(1: string filePath),
    SimlockCategoryDataResponse simlockGetDataConfigurationsFromXmlFile(1: SimlockOptions simlockOptions, 2: string filePath),
    SimlockLockResponse simlockGetLockStatus(),
    SimlockCommonResponse simlockSetPolicy(1: SimlockOptions simlockOptions),
    SimlockCommonResponse simlockCkLock(1: SimlockOptions simlockOptions),
    SimlockCommonResponse simlockAddLockCodesCK(1: SimlockOptions simlockOptions),
    SimlockCommonResponse simlockHckLock(1: SimlockOptions simlockOptions),
    SimlockUnlockResponse simlockUnlock(1: SimlockOptions simlockOptions),
    SimlockCategoryDataResponse simlockGetCategoryData(1: SimlockOptions simlockOptions),
    SimlockCategoryDataExtResponse simlockGetCategoryDataExt(1: SimlockOptions simlockOptions),
    SimlockCategoryDataByteResponse simlockSerializeDataConfigurations(1: SimlockOptions simlockOptions),
    SimlockCategoryDataResponse simlockDeserializeDataConfigurations(1: SimlockOptions simlockOptions, 2: list<i8> simlockDataByteConfigurations, 3: i8 numOfCodes),
    Common.ErrorCode setNvItem(1: string nvItemNameOrId, 2: string valueJson, 3: SubscriptionId subscriptionId),
    Common.ErrorType getLastError(),
    BuildResponse buildInfo(1: DownloadBuildOptions downloadBuildOptions),
    bool WaitForProtocolState(1: i64 deviceHandle, 2: i64 protocolHandle, 3: Common.ProtocolState protocolState, 4: i32 timeout)
}
