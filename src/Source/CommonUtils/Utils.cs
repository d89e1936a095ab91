using System;
using System.IO;
using Talvavan.Logging;

namespace Talvavan.CommonUtils
{
    public static class Utils
    {
        public static bool IsLinuxOS
        {
            get { return Environment.OSVersion.Platform == PlatformID.Unix; }
        }

        public static bool IsFileExists(string filePath)
        {
            return !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath);
        }

        public static bool IsDirectoryExists(string directoryPath)
        {
            return !string.IsNullOrWhiteSpace(directoryPath) && Directory.Exists(directoryPath);
        }

        public static bool CreateDirectory(string directoryPath, bool deleteIfExists)
        {
            try
            {
                if (deleteIfExists && Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }
                Directory.CreateDirectory(directoryPath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Failed to create directory - " + directoryPath);
                return false;
            }
        }

        public static bool SaveFile(string filePath, string content)
        {
            try
            {
                File.WriteAllText(filePath, content);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Failed to save file - " + filePath);
                return false;
            }
        }

        public static byte[] HexToBytes(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        public static string BytesToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
