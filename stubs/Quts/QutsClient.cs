// Stand-in for QUTS, the Qualcomm tools service that reaches phones over USB, and for the phones themselves.
// Neither is on these machines. This simulated QUTS serves the phones of the folder named by the environment
// variable QUTS_DEVICES: one folder per phone, named by its device handle, holding device.json (its state),
// fs/ (its file system, for ADB) and partitions/ (what was programmed). State lasts between runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QUTSManager
{
    public class QutsClient : IDisposable
    {
        private readonly string devicesFolder;
        private static readonly object syncObject = new object();

        private QutsClient(string folder)
        {
            devicesFolder = folder;
        }

        /// <summary>
        /// Connects to QUTS; throws when QUTS cannot be reached (no QUTS_DEVICES, or no such folder).
        /// </summary>
        public static QutsClient Connect()
        {
            string folder = Environment.GetEnvironmentVariable("QUTS_DEVICES");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                throw new InvalidOperationException("Unable to connect to QUTS: the devices folder (QUTS_DEVICES) is not found");
            }
            return new QutsClient(folder);
        }

        public void Dispose()
        {
        }

        public List<long> GetDeviceList()
        {
            var handles = new List<long>();
            foreach (string folder in Directory.GetDirectories(devicesFolder))
            {
                long handle;
                if (long.TryParse(Path.GetFileName(folder), out handle) && File.Exists(Path.Combine(folder, "device.json")))
                {
                    handles.Add(handle);
                }
            }
            return handles;
        }

        public QutsDeviceState GetDevice(long deviceHandle)
        {
            lock (syncObject)
            {
                return JsonConvert.DeserializeObject<QutsDeviceState>(File.ReadAllText(StatePath(deviceHandle)));
            }
        }

        private T Update<T>(long deviceHandle, Func<QutsDeviceState, T> change)
        {
            lock (syncObject)
            {
                QutsDeviceState state = GetDevice(deviceHandle);
                T result = change(state);
                File.WriteAllText(StatePath(deviceHandle), JsonConvert.SerializeObject(state, Formatting.Indented));
                return result;
            }
        }

        private string DeviceFolder(long deviceHandle)
        {
            return Path.Combine(devicesFolder, deviceHandle.ToString());
        }

        private string StatePath(long deviceHandle)
        {
            return Path.Combine(DeviceFolder(deviceHandle), "device.json");
        }

        public bool SetServiceLock(long deviceHandle, string serviceName, out string reason)
        {
            string lockReason = null;
            bool result = Update(deviceHandle, state =>
            {
                if (state.ServiceLocks.Contains(serviceName))
                {
                    lockReason = "The service lock of " + serviceName + " is held already";
                    return false;
                }
                state.ServiceLocks.Add(serviceName);
                return true;
            });
            reason = lockReason;
            return result;
        }

        public bool RemoveServiceLock(long deviceHandle, string serviceName)
        {
            return File.Exists(StatePath(deviceHandle)) && Update(deviceHandle, state => state.ServiceLocks.Remove(serviceName));
        }

        /// <summary>
        /// Reboots the phone: mode 0 into Sahara download mode, any other into normal mode.
        /// </summary>
        public void Reboot(long deviceHandle, int mode)
        {
            Update(deviceHandle, state => state.Mode = mode == 0 ? DeviceMode.MODE_SAHARA : DeviceMode.MODE_NORMAL);
        }

        #region Device Config and Diag

        public byte[] ReadNvItem(long deviceHandle, int itemId, int subscription)
        {
            string value;
            return GetDevice(deviceHandle).NvItems.TryGetValue(itemId + "/" + subscription, out value) ? HexToBytes(value) : null;
        }

        public void WriteNvItem(long deviceHandle, int itemId, int subscription, byte[] value)
        {
            Update(deviceHandle, state => state.NvItems[itemId + "/" + subscription] = BytesToHex(value));
        }

        public int GetOperatingMode(long deviceHandle)
        {
            return GetDevice(deviceHandle).OperatingMode;
        }

        public void SetOperatingMode(long deviceHandle, int mode)
        {
            Update(deviceHandle, state => state.OperatingMode = mode);
        }

        /// <summary>
        /// The phone compares the SPC with its own, NV 85 (six ASCII digits).
        /// </summary>
        public bool ValidateSpc(long deviceHandle, string spc)
        {
            byte[] phoneSpc = ReadNvItem(deviceHandle, 85, 0);
            return phoneSpc != null && System.Text.Encoding.ASCII.GetString(phoneSpc) == spc;
        }

        #endregion

        #region SIM lock (status numbers as SimlockStatus: 0 success, 3 incorrect key, 4 max retries, 5 invalid state)

        public int SimlockSetPolicy(long deviceHandle, int slotPolicy, int subscriptionPolicy)
        {
            return Update(deviceHandle, state =>
            {
                state.Simlock.SlotPolicy = slotPolicy;
                state.Simlock.SubscriptionPolicy = subscriptionPolicy;
                return 0;
            });
        }

        public int SimlockLock(long deviceHandle, int slot, int category, byte[] codes, int numCodes, string ck, string hck, string salt, int iterations, int numRetries)
        {
            return Update(deviceHandle, state =>
            {
                QutsSimlockCategory entry = FindCategory(state, slot, category, true);
                if (entry.IsLocked)
                {
                    return 5;
                }
                entry.IsLocked = true;
                entry.Ck = ck;
                entry.Hck = hck;
                entry.Salt = salt;
                entry.Iterations = iterations;
                entry.RetriesLeft = numRetries;
                entry.Codes = BytesToHex(codes);
                entry.NumCodes = numCodes;
                return 0;
            });
        }

        public int SimlockAddLockCodes(long deviceHandle, int slot, int category, byte[] codes, int numCodes, string ck)
        {
            return Update(deviceHandle, state =>
            {
                QutsSimlockCategory entry = FindCategory(state, slot, category, false);
                if (entry == null || !entry.IsLocked)
                {
                    return 5;
                }
                if (!IsKeyCorrect(entry, ck))
                {
                    return 3;
                }
                entry.Codes += BytesToHex(codes);
                entry.NumCodes += numCodes;
                return 0;
            });
        }

        public int SimlockUnlock(long deviceHandle, int slot, int category, string ck, out int retriesLeft)
        {
            int left = 0;
            int status = Update(deviceHandle, state =>
            {
                QutsSimlockCategory entry = FindCategory(state, slot, category, false);
                if (entry == null || !entry.IsLocked)
                {
                    return 5;
                }
                if (entry.RetriesLeft <= 0)
                {
                    return 4;
                }
                if (!IsKeyCorrect(entry, ck))
                {
                    entry.RetriesLeft--;
                    left = entry.RetriesLeft;
                    return entry.RetriesLeft > 0 ? 3 : 4;
                }
                left = entry.RetriesLeft;
                state.Simlock.Categories.Remove(entry);
                return 0;
            });
            retriesLeft = left;
            return status;
        }

        public List<QutsSimlockCategory> SimlockGetStatus(long deviceHandle)
        {
            return GetDevice(deviceHandle).Simlock.Categories;
        }

        private static QutsSimlockCategory FindCategory(QutsDeviceState state, int slot, int category, bool create)
        {
            QutsSimlockCategory entry = state.Simlock.Categories.FirstOrDefault(c => c.Slot == slot && c.Category == category);
            if (entry == null && create)
            {
                entry = new QutsSimlockCategory { Slot = slot, Category = category };
                state.Simlock.Categories.Add(entry);
            }
            return entry;
        }

        private static bool IsKeyCorrect(QutsSimlockCategory entry, string ck)
        {
            if (string.IsNullOrEmpty(entry.Hck))
            {
                return entry.Ck == ck;
            }
            using (var pbkdf2 = new Rfc2898DeriveBytes(System.Text.Encoding.ASCII.GetBytes(ck ?? string.Empty), HexToBytes(entry.Salt), entry.Iterations, HashAlgorithmName.SHA256))
            {
                return BytesToHex(pbkdf2.GetBytes(32)).Equals(entry.Hck, StringComparison.OrdinalIgnoreCase);
            }
        }

        #endregion

        #region ADB

        public void PullFile(long deviceHandle, string devicePath, string localPath)
        {
            File.Copy(DeviceFilePath(deviceHandle, devicePath), localPath, true);
        }

        public void PushFile(long deviceHandle, string localPath, string devicePath)
        {
            string target = DeviceFilePath(deviceHandle, devicePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(localPath, target, true);
        }

        private string DeviceFilePath(long deviceHandle, string devicePath)
        {
            return Path.Combine(DeviceFolder(deviceHandle), "fs", devicePath.TrimStart('/'));
        }

        #endregion

        #region Image Management

        /// <summary>
        /// Firehose download: programs each program entry's file to its partition label, from the rawprogram XMLs or,
        /// when JsonPath is set, from the partition images JSON.
        /// </summary>
        public ImageManagementService.TransferImageResult FlashBuild(long deviceHandle, string buildPath, ImageManagementService.DownloadBuildOptions options)
        {
            if (!File.Exists(options.FirehoseProgPath))
            {
                return Failure("Device programmer - " + options.FirehoseProgPath + " not exists");
            }
            var images = new List<Tuple<string, int, string>>();
            if (!string.IsNullOrEmpty(options.JsonPath))
            {
                foreach (JObject image in JObject.Parse(File.ReadAllText(options.JsonPath))["PartitionBinFiles"])
                {
                    images.Add(Tuple.Create((string)image["Label"], (int)image["PhysicalPartitionNumber"], (string)image["FilePath"]));
                }
            }
            else
            {
                foreach (string rawXml in options.RawXmlList)
                {
                    foreach (XElement program in XDocument.Load(rawXml).Descendants("program"))
                    {
                        string fileName = (string)program.Attribute("filename");
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            images.Add(Tuple.Create((string)program.Attribute("label"), (int?)program.Attribute("physical_partition_number") ?? 0, Path.Combine(Path.GetDirectoryName(rawXml), fileName)));
                        }
                    }
                }
            }
            if (options.PartitionIndexList != null && options.PartitionIndexList.Count > 0)
            {
                images = images.Where(i => options.PartitionIndexList.Contains(i.Item2)).ToList();
            }
            string missing = images.Where(i => !File.Exists(i.Item3)).Select(i => i.Item3).FirstOrDefault();
            if (missing != null)
            {
                return Failure("Image file - " + missing + " not exists");
            }
            if (options.ValidationMode != 0)
            {
                byte[] table;
                using (SHA256 sha = SHA256.Create())
                {
                    table = images.SelectMany(i => sha.ComputeHash(File.ReadAllBytes(i.Item3))).ToArray();
                }
                if (!File.Exists(options.ChainedDigestsPath) || !File.ReadAllBytes(options.ChainedDigestsPath).SequenceEqual(table))
                {
                    return Failure("VIP validation failed: the chained table of digests does not match the images");
                }
            }
            string partitions = Path.Combine(DeviceFolder(deviceHandle), "partitions");
            if (options.Erase && Directory.Exists(partitions))
            {
                Directory.Delete(partitions, true);
            }
            Directory.CreateDirectory(partitions);
            foreach (var image in images)
            {
                File.Copy(image.Item3, Path.Combine(partitions, image.Item1), true);
                if (options.ReadImages)
                {
                    File.Copy(Path.Combine(partitions, image.Item1), Path.Combine(options.ReadImagesPath, image.Item1), true);
                }
            }
            if (options.ResetAfterDownload)
            {
                Reboot(deviceHandle, 1);
            }
            return new ImageManagementService.TransferImageResult { ErrorCode = Common.ErrorCode.SUCCESS, ErrorString = string.Empty };
        }

        /// <summary>
        /// Sahara (flashless) download: transfers every image that the Sahara configuration XML lists.
        /// </summary>
        public ImageManagementService.TransferImageResult SaharaDownload(long deviceHandle, string saharaXml, string remoteEfsPath)
        {
            if (GetDevice(deviceHandle).Mode != DeviceMode.MODE_SAHARA)
            {
                return Failure("The device is not in Sahara mode");
            }
            var images = XDocument.Load(saharaXml).Descendants("image").Select(i => Path.Combine(Path.GetDirectoryName(saharaXml), (string)i.Attribute("image_path"))).ToList();
            string missing = images.FirstOrDefault(i => !File.Exists(i));
            if (missing != null)
            {
                return Failure("Sahara image - " + missing + " not exists");
            }
            string partitions = Path.Combine(DeviceFolder(deviceHandle), "partitions", "sahara");
            Directory.CreateDirectory(partitions);
            foreach (string image in images)
            {
                File.Copy(image, Path.Combine(partitions, Path.GetFileName(image)), true);
            }
            if (!string.IsNullOrEmpty(remoteEfsPath))
            {
                Directory.CreateDirectory(remoteEfsPath);
            }
            Update(deviceHandle, state =>
            {
                state.RemoteEfsPath = remoteEfsPath;
                return state.Mode = DeviceMode.MODE_NORMAL;
            });
            return new ImageManagementService.TransferImageResult { ErrorCode = Common.ErrorCode.SUCCESS, ErrorString = string.Empty };
        }

        private static ImageManagementService.TransferImageResult Failure(string message)
        {
            return new ImageManagementService.TransferImageResult { ErrorCode = Common.ErrorCode.GENERAL_FAILURE, ErrorString = message };
        }

        #endregion

        private static string BytesToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        private static byte[] HexToBytes(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
