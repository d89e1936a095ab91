using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FactoryService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talvavan.PCATApp.DeviceConfig
{
    /// <summary>
    /// Sets an NV item from a JSON object of its fields, as the NV database (Data/NvDatabase.json) describes the item.
    /// Field types: int8..int64, uint8..uint64, an array of one of them ("uint8[9]"), or ASCII text ("char[6]").
    /// </summary>
    public class NvManager
    {
        public class NvField
        {
            public string Name { get; set; }
            public string Type { get; set; }
        }

        public class NvItem
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public List<NvField> Fields { get; set; }
        }

        private static readonly string DatabasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "NvDatabase.json");

        private readonly string nvItemNameOrId;
        private readonly string valueJson;
        private readonly SubscriptionId subscriptionId;
        private readonly DevConfigService devConfigService;
        private NvItem nvItem;
        private byte[] nvItemValue;

        public NvManager(string nvItemNameOrId, string valueJson, SubscriptionId subscriptionId, DevConfigService devConfigService)
        {
            this.nvItemNameOrId = nvItemNameOrId;
            this.valueJson = valueJson;
            this.subscriptionId = subscriptionId;
            this.devConfigService = devConfigService;
        }

        public bool IsExistsInDB()
        {
            List<NvItem> database = JsonConvert.DeserializeObject<List<NvItem>>(File.ReadAllText(DatabasePath));
            nvItem = database.FirstOrDefault(i => i.Id.ToString() == nvItemNameOrId || i.Name.Equals(nvItemNameOrId, StringComparison.OrdinalIgnoreCase));
            return nvItem != null;
        }

        public bool ParseValueJson(out string error)
        {
            error = string.Empty;
            try
            {
                JObject value = JObject.Parse(valueJson);
                List<byte> bytes = new List<byte>();
                foreach (NvField field in nvItem.Fields)
                {
                    JToken token = value[field.Name];
                    if (token == null)
                    {
                        error = "Missing field - " + field.Name;
                        return false;
                    }
                    if (!AddField(field, token, bytes, out error))
                    {
                        return false;
                    }
                }
                nvItemValue = bytes.ToArray();
                return true;
            }
            catch (JsonException ex)
            {
                error = "Invalid value JSON - " + ex.Message;
                return false;
            }
        }

        private static bool AddField(NvField field, JToken token, List<byte> bytes, out string error)
        {
            error = string.Empty;
            Match type = Regex.Match(field.Type, @"^(u?int|char)(\d*)(?:\[(\d+)\])?$");
            int count = type.Groups[3].Success ? int.Parse(type.Groups[3].Value) : 1;
            if (type.Groups[1].Value == "char")
            {
                if (token.Type != JTokenType.String || ((string)token).Length > count || ((string)token).Any(c => c > 127))
                {
                    error = string.Format("Field - {0} takes ASCII text of at most {1} characters", field.Name, count);
                    return false;
                }
                byte[] text = new byte[count];
                Encoding.ASCII.GetBytes((string)token).CopyTo(text, 0);
                bytes.AddRange(text);
                return true;
            }

            JToken[] values = type.Groups[3].Success ? (token as JArray)?.ToArray() : new[] { token };
            if (values == null || values.Length != count)
            {
                error = string.Format("Field - {0} takes {1} values", field.Name, count);
                return false;
            }
            int size = int.Parse(type.Groups[2].Value) / 8;
            bool unsigned = type.Groups[1].Value == "uint";
            foreach (JToken item in values)
            {
                decimal number;
                decimal max = unsigned ? ulong.MaxValue >> (64 - size * 8) : long.MaxValue >> (64 - size * 8);
                decimal min = unsigned ? 0 : -max - 1;
                if (item.Type != JTokenType.Integer || !decimal.TryParse(item.ToString(), out number) || number < min || number > max)
                {
                    error = string.Format("Field - {0} value {1} does not fit {2}", field.Name, item, field.Type);
                    return false;
                }
                byte[] little = unsigned ? BitConverter.GetBytes((ulong)number) : BitConverter.GetBytes((long)number);
                bytes.AddRange(little.Take(size));
            }
            return true;
        }

        public bool SetNvItem(out string error)
        {
            error = string.Empty;
            try
            {
                devConfigService.WriteNvItem(nvItem.Id, (int)subscriptionId, nvItemValue);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
