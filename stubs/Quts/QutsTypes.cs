// Stand-in for the types of QUTS, the Qualcomm tools service that reaches phones over USB.
// QUTS and the phones are not on these machines: see QutsClient.cs.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace QUTSManager
{
    public enum DeviceMode
    {
        MODE_NORMAL,
        MODE_QDL,
        MODE_SAHARA,
        MODE_FIREHOSE
    }

    public class ServiceLockInfo
    {
        public string ServiceName { get; set; }
        public long DeviceHandle { get; set; }
    }

    public class QutsProtocol
    {
        public long Handle { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string State { get; set; }
    }

    public class QutsSimlockCategory
    {
        public int Slot { get; set; }
        public int Category { get; set; }
        public bool IsLocked { get; set; }
        public int Type { get; set; }
        public string Ck { get; set; }
        public string Hck { get; set; }
        public string Salt { get; set; }
        public int Iterations { get; set; }
        public int RetriesLeft { get; set; }
        public string Codes { get; set; }
        public int NumCodes { get; set; }
    }

    public class QutsSimlock
    {
        public int SlotPolicy { get; set; }
        public int SubscriptionPolicy { get; set; }
        public List<QutsSimlockCategory> Categories { get; set; } = new List<QutsSimlockCategory>();
    }

    /// <summary>
    /// The state of one simulated phone, as kept in its device.json.
    /// </summary>
    public class QutsDeviceState
    {
        public string Description { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceMode Mode { get; set; }
        public bool IsFusion { get; set; }
        public List<QutsProtocol> Protocols { get; set; } = new List<QutsProtocol>();
        public List<string> Services { get; set; } = new List<string>();
        public List<string> ServiceLocks { get; set; } = new List<string>();
        public Dictionary<string, string> NvItems { get; set; } = new Dictionary<string, string>();
        public int OperatingMode { get; set; }
        public QutsSimlock Simlock { get; set; } = new QutsSimlock();
        public string RemoteEfsPath { get; set; }
    }
}

namespace DeviceManager
{
}

namespace Talvavan.QMSL.QMSL_Interface
{
}
