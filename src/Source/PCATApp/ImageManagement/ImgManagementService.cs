using System.IO;
using System.Linq;
using Common;
using ImageManagementService;
using QUTSManager;
using Talvavan.Logging;
using Talvavan.PCATApp.DeviceManagerInterface;

namespace Talvavan.PCATApp.ImageManagement
{
    /// <summary>
    /// The QUTS Image Management Service: Firehose and Sahara downloads of software builds.
    /// </summary>
    public class ImgManagementService : QutsService
    {
        public static ImgManagementService Instance { get; } = new ImgManagementService();

        private ImgManagementService() : base("Image Management Service", false)
        {
        }

        /// <summary>
        /// The device programmer of a flat build: its prog_firehose*.elf, else any prog_*.elf or prog_*.mbn.
        /// </summary>
        public string GetDeviceProgrammerFromFlatBuild(string buildPath)
        {
            return Directory.GetFiles(buildPath, "prog_*", SearchOption.TopDirectoryOnly)
                .Where(f => f.EndsWith(".elf") || f.EndsWith(".mbn"))
                .OrderBy(f => Path.GetFileName(f).StartsWith("prog_firehose") ? 0 : 1)
                .ThenBy(f => f)
                .FirstOrDefault() ?? string.Empty;
        }

        public bool FlashBuildDownload(QutsDevice qutsDevice, string buildPath, DownloadBuildOptions downloadBuildOptions)
        {
            Logger.LogInfo("Firehose download of " + buildPath + " to the device - " + qutsDevice.Description);
            TransferImageResult result = Client.FlashBuild(qutsDevice.DeviceHandle, buildPath, downloadBuildOptions);
            Response = new ErrorType(result.ErrorCode, result.ErrorString);
            return result.ErrorCode == ErrorCode.SUCCESS;
        }

        public DeviceImageMode GetDeviceMode(QutsDevice qutsDevice)
        {
            qutsDevice.DeviceMode = Client.GetDevice(qutsDevice.DeviceHandle).Mode;
            switch (qutsDevice.DeviceMode)
            {
                case DeviceMode.MODE_SAHARA:
                    return DeviceImageMode.IMAGE_MODE_SAHARA;
                case DeviceMode.MODE_FIREHOSE:
                    return DeviceImageMode.IMAGE_MODE_FIREHOSE;
                default:
                    return DeviceImageMode.IMAGE_MODE_NONE;
            }
        }

        public TransferImageResult FlashlessBuildDownload(QutsDevice qutsDevice, string saharaXmlPath, string remoteEfsPath)
        {
            Logger.LogInfo("Sahara download of " + saharaXmlPath + " to the device - " + qutsDevice.Description);
            TransferImageResult result = Client.SaharaDownload(qutsDevice.DeviceHandle, saharaXmlPath, remoteEfsPath);
            Response = new ErrorType(result.ErrorCode, result.ErrorString);
            if (result.ErrorCode != ErrorCode.SUCCESS)
            {
                Logger.LogError("Sahara download failed - " + result.ErrorString);
            }
            return result;
        }
    }
}
