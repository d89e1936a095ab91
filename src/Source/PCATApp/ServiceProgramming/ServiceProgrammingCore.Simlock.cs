using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Common;
using QUTSManager;
using Talvavan.CommonUtils;

namespace Talvavan.PCATApp.ServiceProgramming
{
    public partial class ServiceProgrammingCore
    {
        /// <summary>
        /// The fields of each SIM-lock category, in the order they are serialized and listed in the XML file.
        /// </summary>
        private static readonly Dictionary<SimlockCategory, string[]> CategoryFields = new Dictionary<SimlockCategory, string[]>
        {
            { SimlockCategory.CATEGORY_3GPP_NW, new[] { "Mcc", "Mnc" } },
            { SimlockCategory.CATEGORY_3GPP_NS, new[] { "Mcc", "Mnc", "Imsi6", "Imsi7" } },
            { SimlockCategory.CATEGORY_3GPP_SP, new[] { "Mcc", "Mnc", "Gid1" } },
            { SimlockCategory.CATEGORY_3GPP_CP, new[] { "Mcc", "Mnc", "Gid1", "Gid2" } },
            { SimlockCategory.CATEGORY_3GPP_SIM, new[] { "Mcc", "Mnc", "Msin" } },
            { SimlockCategory.CATEGORY_3GPP_SPN, new[] { "Mcc", "Mnc", "Spn" } },
            { SimlockCategory.CATEGORY_3GPP_SP_EHPLMN, new[] { "EhplmnMcc", "EhplmnMnc", "Gid1" } },
            { SimlockCategory.CATEGORY_3GPP_ICCID, new[] { "Mcc", "Mnc", "Iccid" } },
            { SimlockCategory.CATEGORY_3GPP2_NW_TYPE2, new[] { "Irmcode" } }
        };

        public string Simlock_GetErrorString(SimlockStatus simlockStatus)
        {
            switch (simlockStatus)
            {
                case SimlockStatus.SIMLOCK_SUCCESS: return "Success";
                case SimlockStatus.SIMLOCK_GENERIC_ERROR: return "Generic error";
                case SimlockStatus.SIMLOCK_INVALID_ARGUMENT: return "Invalid argument";
                case SimlockStatus.SIMLOCK_INCORRECT_KEY: return "Incorrect key";
                case SimlockStatus.SIMLOCK_MAX_RETRIES_REACHED: return "Maximum retries reached";
                case SimlockStatus.SIMLOCK_INVALID_STATE: return "Invalid state";
                default: return "Unsupported target";
            }
        }

        private bool SimlockResult(SimlockStatus simlockStatus, out SimlockStatus status)
        {
            status = simlockStatus;
            if (simlockStatus != SimlockStatus.SIMLOCK_SUCCESS)
            {
                return SetError(ErrorCode.GENERAL_FAILURE, "SIM lock request failed - " + Simlock_GetErrorString(simlockStatus));
            }
            return ClearError();
        }

        #region Keys

        public string Simlock_GenerateRandomSaltData()
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            ClearError();
            return Utils.BytesToHex(salt);
        }

        public string Simlock_GenerateRandomCkData(int length)
        {
            if (length < 1)
            {
                SetError(ErrorCode.GENERAL_FAILURE, "Invalid CK length - " + length);
                return string.Empty;
            }
            byte[] random = new byte[length];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
            {
                StringBuilder ck = new StringBuilder();
                while (ck.Length < length)
                {
                    generator.GetBytes(random);
                    ck.Append(random.Where(b => b < 250).Select(b => (char)('0' + b % 10)).ToArray());
                }
                ClearError();
                return ck.ToString(0, length);
            }
        }

        /// <summary>
        /// PBKDF2-HMAC-SHA256 of the CK's ASCII bytes with the salt's bytes, 32 bytes as hex.
        /// </summary>
        public string Simlock_GenerateHckData(string ck, string salt, int iterations)
        {
            if (string.IsNullOrEmpty(ck) || salt == null || salt.Length % 2 != 0 || !salt.All(Uri.IsHexDigit) || iterations < 1)
            {
                SetError(ErrorCode.GENERAL_FAILURE, "Invalid CK, salt or iterations for the HCK");
                return string.Empty;
            }
            using (var pbkdf2 = new Rfc2898DeriveBytes(Encoding.ASCII.GetBytes(ck), Utils.HexToBytes(salt), iterations, HashAlgorithmName.SHA256))
            {
                ClearError();
                return Utils.BytesToHex(pbkdf2.GetBytes(32));
            }
        }

        #endregion

        #region Codes: XML file and bytes

        private static string GetField(SimlockDataConfiguration configuration, string field)
        {
            if (field.StartsWith("Gid"))
            {
                byte[] gid = field == "Gid1" ? configuration.Gid1 : configuration.Gid2;
                return gid == null ? null : Utils.BytesToHex(gid);
            }
            return (string)typeof(SimlockDataConfiguration).GetProperty(field).GetValue(configuration);
        }

        private static void SetField(SimlockDataConfiguration configuration, string field, string value)
        {
            if (field.StartsWith("Gid"))
            {
                byte[] gid = Utils.HexToBytes(value);
                if (field == "Gid1")
                {
                    configuration.Gid1 = gid;
                }
                else
                {
                    configuration.Gid2 = gid;
                }
                return;
            }
            typeof(SimlockDataConfiguration).GetProperty(field).SetValue(configuration, value);
        }

        public bool Simlock_CreateXMLFileSimlockCategories(string filePath)
        {
            XElement root = new XElement("SimlockCategories",
                new XComment(" Fill each field with comma-separated values; Gid1 and Gid2 in hex "),
                CategoryFields.Select(c => new XElement(c.Key.ToString(), c.Value.Select(f => new XElement(f, string.Empty)))));
            new XDocument(root).Save(filePath);
            return ClearError();
        }

        /// <summary>
        /// PAIRED takes the n-th value of every field into the n-th code; NOT_PAIRED makes every combination, the first
        /// field outermost for FIRST_VALUE and the last field outermost for LAST_VALUE.
        /// </summary>
        public bool Simlock_GetDataConfigurationsFromXmlFile(SimlockCategory category, SimlockXmlValuePriority priority, SimlockXmlPaired paired, string filePath, out List<SimlockDataConfiguration> simlockDataConfigurations)
        {
            simlockDataConfigurations = new List<SimlockDataConfiguration>();
            string[] fields = CategoryFields[category];
            XElement element = XDocument.Load(filePath).Root.Element(category.ToString());
            List<string[]> values = fields.Select(f => (element?.Element(f)?.Value ?? string.Empty)
                .Split(',').Select(v => v.Trim()).Where(v => v.Length > 0).ToArray()).ToList();
            if (values.Any(v => v.Length == 0))
            {
                return SetError(ErrorCode.GENERAL_FAILURE, "The category " + category + " has a field without values in " + filePath);
            }

            if (paired == SimlockXmlPaired.PAIRED)
            {
                if (values.Any(v => v.Length != values[0].Length))
                {
                    return SetError(ErrorCode.GENERAL_FAILURE, "The fields of the category " + category + " differ in their number of values");
                }
                for (int n = 0; n < values[0].Length; n++)
                {
                    SimlockDataConfiguration configuration = new SimlockDataConfiguration();
                    for (int f = 0; f < fields.Length; f++)
                    {
                        SetField(configuration, fields[f], values[f][n]);
                    }
                    simlockDataConfigurations.Add(configuration);
                }
                return ClearError();
            }

            IEnumerable<int> order = Enumerable.Range(0, fields.Length);
            if (priority == SimlockXmlValuePriority.LAST_VALUE)
            {
                order = order.Reverse();
            }
            IEnumerable<Dictionary<int, string>> combinations = new[] { new Dictionary<int, string>() };
            foreach (int f in order)
            {
                combinations = combinations.SelectMany(c => values[f].Select(v => new Dictionary<int, string>(c) { { f, v } })).ToList();
            }
            foreach (Dictionary<int, string> combination in combinations)
            {
                SimlockDataConfiguration configuration = new SimlockDataConfiguration();
                foreach (var value in combination)
                {
                    SetField(configuration, fields[value.Key], value.Value);
                }
                simlockDataConfigurations.Add(configuration);
            }
            return ClearError();
        }

        /// <summary>
        /// Each code is, for each field of the category, its length in one byte and then its bytes (ASCII; Gid raw).
        /// </summary>
        public bool Simlock_SerializeDataConfigurations(SimlockCategory category, List<SimlockDataConfiguration> simlockDataConfigurations, out List<byte> simlockDataByteConfigurations, out SimlockStatus simlockStatus)
        {
            simlockDataByteConfigurations = new List<byte>();
            foreach (SimlockDataConfiguration configuration in simlockDataConfigurations)
            {
                foreach (string field in CategoryFields[category])
                {
                    string value = GetField(configuration, field);
                    byte[] bytes = value == null ? null : field.StartsWith("Gid") ? Utils.HexToBytes(value) : Encoding.ASCII.GetBytes(value);
                    if (bytes == null || bytes.Length > byte.MaxValue)
                    {
                        return SimlockResult(SimlockStatus.SIMLOCK_INVALID_ARGUMENT, out simlockStatus);
                    }
                    simlockDataByteConfigurations.Add((byte)bytes.Length);
                    simlockDataByteConfigurations.AddRange(bytes);
                }
            }
            return SimlockResult(SimlockStatus.SIMLOCK_SUCCESS, out simlockStatus);
        }

        public bool Simlock_DeserializeDataConfigurations(SimlockCategory category, List<byte> simlockDataByteConfigurations, byte numOfCodes, out List<SimlockDataConfiguration> simlockDataConfigurations, out SimlockStatus simlockStatus)
        {
            simlockDataConfigurations = new List<SimlockDataConfiguration>();
            int position = 0;
            for (int n = 0; n < numOfCodes; n++)
            {
                SimlockDataConfiguration configuration = new SimlockDataConfiguration();
                foreach (string field in CategoryFields[category])
                {
                    if (position >= simlockDataByteConfigurations.Count || position + 1 + simlockDataByteConfigurations[position] > simlockDataByteConfigurations.Count)
                    {
                        return SimlockResult(SimlockStatus.SIMLOCK_INVALID_ARGUMENT, out simlockStatus);
                    }
                    byte[] bytes = simlockDataByteConfigurations.Skip(position + 1).Take(simlockDataByteConfigurations[position]).ToArray();
                    position += 1 + bytes.Length;
                    SetField(configuration, field, field.StartsWith("Gid") ? Utils.BytesToHex(bytes) : Encoding.ASCII.GetString(bytes));
                }
                simlockDataConfigurations.Add(configuration);
            }
            if (position != simlockDataByteConfigurations.Count)
            {
                return SimlockResult(SimlockStatus.SIMLOCK_INVALID_ARGUMENT, out simlockStatus);
            }
            return SimlockResult(SimlockStatus.SIMLOCK_SUCCESS, out simlockStatus);
        }

        #endregion

        #region Phone

        public bool Simlock_SetPolicy(SimlockSlotPolicy slotPolicy, SimlockSubscriptionPolicy subscriptionPolicy, out SimlockStatus simlockStatus)
        {
            return SimlockResult((SimlockStatus)Diag.SimlockSetPolicy((int)slotPolicy, (int)subscriptionPolicy), out simlockStatus);
        }

        /// <summary>
        /// Locks a category with the CK, or, when hck is given, with the HCK, salt and iterations.
        /// </summary>
        public bool Simlock_Lock(SimlockSlot slot, SimlockCategory category, List<SimlockDataConfiguration> simlockDataConfigurations, string ck, string hck, string salt, int iterations, int numRetries, out SimlockStatus simlockStatus)
        {
            List<byte> codes;
            if (!Simlock_SerializeDataConfigurations(category, simlockDataConfigurations, out codes, out simlockStatus))
            {
                return false;
            }
            return SimlockResult((SimlockStatus)Diag.SimlockLock((int)slot, (int)category, codes.ToArray(), simlockDataConfigurations.Count, ck, hck, salt, iterations, numRetries), out simlockStatus);
        }

        public bool Simlock_AddLockCodesCk(SimlockSlot slot, SimlockCategory category, List<SimlockDataConfiguration> simlockDataConfigurations, string ck, out SimlockStatus simlockStatus)
        {
            List<byte> codes;
            if (!Simlock_SerializeDataConfigurations(category, simlockDataConfigurations, out codes, out simlockStatus))
            {
                return false;
            }
            return SimlockResult((SimlockStatus)Diag.SimlockAddLockCodes((int)slot, (int)category, codes.ToArray(), simlockDataConfigurations.Count, ck), out simlockStatus);
        }

        public bool Simlock_Unlock(SimlockSlot slot, SimlockCategory category, string ck, out int numRetriesLeft, out SimlockStatus simlockStatus)
        {
            return SimlockResult((SimlockStatus)Diag.SimlockUnlock((int)slot, (int)category, ck, out numRetriesLeft), out simlockStatus);
        }

        /// <summary>
        /// Each slot and category, locked or not.
        /// </summary>
        public bool Simlock_GetLockStatus(out List<SimlockCategoryStatus> categoryStatuses, out SimlockStatus simlockStatus)
        {
            List<QutsSimlockCategory> locked = Diag.SimlockGetStatus();
            categoryStatuses = new List<SimlockCategoryStatus>();
            foreach (SimlockSlot slot in Enum.GetValues(typeof(SimlockSlot)))
            {
                foreach (SimlockCategory category in Enum.GetValues(typeof(SimlockCategory)))
                {
                    QutsSimlockCategory entry = locked.FirstOrDefault(c => c.Slot == (int)slot && c.Category == (int)category && c.IsLocked);
                    categoryStatuses.Add(new SimlockCategoryStatus { Slot = slot, Category = category, IsLocked = entry != null, NumRetriesLeft = entry?.RetriesLeft ?? 0 });
                }
            }
            return SimlockResult(SimlockStatus.SIMLOCK_SUCCESS, out simlockStatus);
        }

        public bool Simlock_GetCategoryData(SimlockSlot slot, SimlockCategory category, out List<SimlockDataConfiguration> simlockDataConfigurations, out SimlockStatus simlockStatus)
        {
            simlockDataConfigurations = new List<SimlockDataConfiguration>();
            QutsSimlockCategory entry = Diag.SimlockGetStatus().FirstOrDefault(c => c.Slot == (int)slot && c.Category == (int)category && c.IsLocked);
            if (entry == null)
            {
                return SimlockResult(SimlockStatus.SIMLOCK_SUCCESS, out simlockStatus);
            }
            if (!Simlock_DeserializeDataConfigurations(category, Utils.HexToBytes(entry.Codes).ToList(), (byte)entry.NumCodes, out simlockDataConfigurations, out simlockStatus))
            {
                return false;
            }
            simlockDataConfigurations.ForEach(c => c.typeList = (SimlockListType)entry.Type);
            return true;
        }

        public bool Simlock_GetCategoryDataExt(SimlockSlot slot, SimlockCategory category, out List<SimlockDataConfiguration> simlockDataConfigurations, out SimlockStatus simlockStatus)
        {
            return Simlock_GetCategoryData(slot, category, out simlockDataConfigurations, out simlockStatus);
        }

        #endregion
    }
}
