using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Common;
using Talvavan.Logging;
using Talvavan.PCATApp.DeviceConfig;

namespace Talvavan.PCATApp.ServiceProgramming
{
    /// <summary>
    /// Service programming of the phone: identity (IMEI, MEID, ESN), SPC, operating mode, PRL and SIM lock.
    /// </summary>
    public partial class ServiceProgrammingCore
    {
        public const int NV_ESN_I = 0;
        public const int NV_SEC_CODE_I = 85;
        public const int NV_UE_IMEI_I = 550;
        public const int NV_MEID_I = 1943;

        private ErrorCode lastError = ErrorCode.NO_ERROR;
        private string lastErrorMessage = string.Empty;

        private static DevConfigService DevConfig
        {
            get { return DevConfigService.Instance; }
        }

        private static DeviceDiagService.DeviceDiagService Diag
        {
            get { return DeviceDiagService.DeviceDiagService.Instance; }
        }

        public ErrorCode GetLastError()
        {
            return lastError;
        }

        public string GetLastErrorMessage()
        {
            return lastErrorMessage;
        }

        private bool SetError(ErrorCode errorCode, string message)
        {
            lastError = errorCode;
            lastErrorMessage = message;
            if (errorCode != ErrorCode.NO_ERROR)
            {
                Logger.LogError(message);
            }
            return errorCode == ErrorCode.NO_ERROR;
        }

        private bool ClearError()
        {
            return SetError(ErrorCode.NO_ERROR, string.Empty);
        }

        /// <summary>
        /// NV 550: the length 8, then BCD digits low nibble first, the very first nibble 0xA (the IMEI type).
        /// </summary>
        public ImeiInfo GetIMEI(SubscriptionIds subscriptionId)
        {
            ImeiInfo imeiInfo = new ImeiInfo();
            byte[] value = DevConfig.ReadNvItem(NV_UE_IMEI_I, (int)subscriptionId);
            if (value == null || value.Length < 9 || value[0] != 8 || (value[1] & 0x0F) != 0x0A)
            {
                SetError(ErrorCode.GENERAL_FAILURE, "IMEI (NV " + NV_UE_IMEI_I + ") not found on the device, Subscription - " + subscriptionId);
                return imeiInfo;
            }
            StringBuilder digits = new StringBuilder();
            for (int i = 1; i <= 8; i++)
            {
                if (i > 1)
                {
                    digits.Append(value[i] & 0x0F);
                }
                digits.Append(value[i] >> 4);
            }
            string imei = digits.ToString();
            if (!Regex.IsMatch(imei, "^[0-9]{15}$"))
            {
                SetError(ErrorCode.GENERAL_FAILURE, "Invalid IMEI (NV " + NV_UE_IMEI_I + ") on the device, Subscription - " + subscriptionId);
                return imeiInfo;
            }
            imeiInfo.TAC = imei.Substring(0, 6);
            imeiInfo.FAC = imei.Substring(6, 2);
            imeiInfo.SNR = imei.Substring(8, 6);
            imeiInfo.SVN = imei.Substring(14, 1);
            imeiInfo.IsSuccess = ClearError();
            return imeiInfo;
        }

        public bool SetIMEI(SubscriptionIds subscriptionId, string imei)
        {
            if (imei == null || !Regex.IsMatch(imei, "^[0-9]{15}$"))
            {
                return SetError(ErrorCode.GENERAL_FAILURE, "Invalid IMEI - " + imei + ", an IMEI has 15 decimal digits");
            }
            int[] nibbles = new[] { 0x0A }.Concat(imei.Select(c => c - '0')).ToArray();
            byte[] value = new byte[9];
            value[0] = 8;
            for (int i = 0; i < 8; i++)
            {
                value[i + 1] = (byte)(nibbles[2 * i] | (nibbles[2 * i + 1] << 4));
            }
            DevConfig.WriteNvItem(NV_UE_IMEI_I, (int)subscriptionId, value);
            return ClearError();
        }

        /// <summary>
        /// NV 0, 32 bits, as 8 hex digits.
        /// </summary>
        public string GetElectronicSerialNumber(SubscriptionIds subscriptionId)
        {
            byte[] value = DevConfig.ReadNvItem(NV_ESN_I, (int)subscriptionId);
            if (value == null || value.Length < 4)
            {
                SetError(ErrorCode.GENERAL_FAILURE, "ESN (NV " + NV_ESN_I + ") not found on the device, Subscription - " + subscriptionId);
                return string.Empty;
            }
            ClearError();
            return BitConverter.ToUInt32(value, 0).ToString("X8");
        }

        /// <summary>
        /// NV 1943, 56 bits, as 14 hex digits.
        /// </summary>
        public string GetMEID(SubscriptionIds subscriptionId)
        {
            byte[] value = DevConfig.ReadNvItem(NV_MEID_I, (int)subscriptionId);
            if (value == null || value.Length < 8)
            {
                SetError(ErrorCode.GENERAL_FAILURE, "MEID (NV " + NV_MEID_I + ") not found on the device, Subscription - " + subscriptionId);
                return string.Empty;
            }
            ClearError();
            return (BitConverter.ToUInt64(value, 0) & 0x00FFFFFFFFFFFFFF).ToString("X14");
        }

        public bool SetMEID(SubscriptionIds subscriptionId, string meid)
        {
            if (meid == null || !Regex.IsMatch(meid, "^[0-9A-Fa-f]{14}$"))
            {
                return SetError(ErrorCode.GENERAL_FAILURE, "Invalid MEID - " + meid + ", a MEID has 14 hex digits");
            }
            DevConfig.WriteNvItem(NV_MEID_I, (int)subscriptionId, BitConverter.GetBytes(Convert.ToUInt64(meid, 16)));
            return ClearError();
        }

        public bool GetOperatingMode(out int operatingMode)
        {
            operatingMode = Diag.GetOperatingMode();
            return ClearError();
        }

        public bool SetOperatingMode(int operatingMode)
        {
            Diag.SetOperatingMode(operatingMode);
            return ClearError();
        }

        public bool ValidateSpc(string spc)
        {
            if (!Diag.ValidateSpc(spc))
            {
                return SetError(ErrorCode.GENERAL_FAILURE, "The SPC is not valid for the device");
            }
            return ClearError();
        }

        /// <summary>
        /// Validates the current SPC, then writes the new one (six digits) to NV 85.
        /// </summary>
        public bool ProvisionSpc(string currentSpc, string newSpc)
        {
            if (newSpc == null || !Regex.IsMatch(newSpc, "^[0-9]{6}$"))
            {
                return SetError(ErrorCode.GENERAL_FAILURE, "Invalid new SPC - " + newSpc + ", a SPC has 6 decimal digits");
            }
            if (!ValidateSpc(currentSpc))
            {
                return false;
            }
            DevConfig.WriteNvItem(NV_SEC_CODE_I, 0, Encoding.ASCII.GetBytes(newSpc));
            return ClearError();
        }

        /// <summary>
        /// The PRL's version, PR_LIST_ID: the big-endian 16-bit value after the 2-byte list size.
        /// </summary>
        public string GetPrlVersion(string prlFilePath)
        {
            if (!File.Exists(prlFilePath))
            {
                SetError(ErrorCode.GENERAL_FAILURE, "PRL file - " + prlFilePath + " not exists");
                return string.Empty;
            }
            byte[] prl = File.ReadAllBytes(prlFilePath);
            if (prl.Length < 4)
            {
                SetError(ErrorCode.GENERAL_FAILURE, "PRL file - " + prlFilePath + " is too short");
                return string.Empty;
            }
            ClearError();
            return ((prl[2] << 8) | prl[3]).ToString();
        }
    }
}
