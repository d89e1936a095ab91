using System;
using System.IO;

namespace Talvavan.CommonUtils
{
    public static class Constants
    {
        public static readonly string localFlatBuildsFolder = Path.Combine(PcatTempFolder(), "FlatBuilds");
        public static readonly string localFlatBuildsFolderLinux = Path.Combine(PcatTempFolder(), "FlatBuilds");

        /// <summary>
        /// The PCAT temp folder, made when missing: PCAT_TEMP when set, else PCAT under the system's temp folder.
        /// </summary>
        public static string PcatTempFolder()
        {
            string folder = Environment.GetEnvironmentVariable("PCAT_TEMP");
            return Directory.CreateDirectory(string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "PCAT") : folder).FullName;
        }
    }
}
