namespace Talvavan.PCATApp.ServiceProgramming
{
    public enum SubscriptionIds
    {
        SUBSCRIPTION_1,
        SUBSCRIPTION_2
    }

    public enum SimlockSlot
    {
        SLOT_1,
        SLOT_2
    }

    public enum SimlockCategory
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

    public enum SimlockStatus
    {
        SIMLOCK_SUCCESS,
        SIMLOCK_GENERIC_ERROR,
        SIMLOCK_INVALID_ARGUMENT,
        SIMLOCK_INCORRECT_KEY,
        SIMLOCK_MAX_RETRIES_REACHED,
        SIMLOCK_INVALID_STATE,
        UNSUPPORTED_TARGET
    }

    public enum SimlockXmlPaired
    {
        NOT_PAIRED,
        PAIRED
    }

    public enum SimlockXmlValuePriority
    {
        FIRST_VALUE,
        LAST_VALUE
    }

    public enum SimlockListType
    {
        WHITELIST,
        BLACKLIST
    }

    public enum SimlockSlotPolicy
    {
        SAME_ON_ALL_SLOTS,
        UNIQUE_FOR_EACH_SLOT
    }

    public enum SimlockSubscriptionPolicy
    {
        INDEPENDENT,
        VALID_CARD_ON_ANY_SLOT
    }

    public class ImeiInfo
    {
        public bool IsSuccess { get; set; }
        public string TAC { get; set; } = string.Empty;
        public string FAC { get; set; } = string.Empty;
        public string SNR { get; set; } = string.Empty;
        public string SVN { get; set; } = string.Empty;
    }

    public class SimlockDataConfiguration
    {
        public SimlockListType typeList { get; set; }
        public string Mcc { get; set; }
        public string Mnc { get; set; }
        public string Msin { get; set; }
        public string Imsi6 { get; set; }
        public string Imsi7 { get; set; }
        public string Spn { get; set; }
        public string Iccid { get; set; }
        public string EhplmnMcc { get; set; }
        public string EhplmnMnc { get; set; }
        public string Irmcode { get; set; }
        public byte[] Gid1 { get; set; }
        public byte[] Gid2 { get; set; }
    }

    public class SimlockCategoryStatus
    {
        public SimlockSlot Slot { get; set; }
        public SimlockCategory Category { get; set; }
        public bool IsLocked { get; set; }
        public int NumRetriesLeft { get; set; }
    }
}
