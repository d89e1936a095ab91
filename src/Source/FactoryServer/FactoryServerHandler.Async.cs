using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using DeviceManager;
using FactoryService;
using Talvavan.CommonUtils;
using Talvavan.CommonUtils.MetaBuild;
using Talvavan.Logging;
using Talvavan.PCATApp.ADBService;
using Talvavan.PCATApp.DeviceConfig;
using Talvavan.PCATApp.DeviceDiagService;
using Talvavan.PCATApp.DeviceManagerInterface;
using Talvavan.PCATApp.ImageManagement;
using Thrift;

namespace Talvavan.FactoryServer
{
    internal partial class FactoryServerHandler : FactoryService.FactoryService.IAsync, IDisposable
    {
        public BuildResponse buildInfo(DownloadBuildOptions downloadBuildOptions)
        {
            var response = new BuildResponse();
            Logger.LogDebug("downloadBuild()");
            this.errorType.ErrorCode = ErrorCode.ERROR_NONE;
            this.errorType.ErrorString = string.Empty;
            response.ErrorType = this.errorType;

            try
            {
                if (String.IsNullOrWhiteSpace(downloadBuildOptions.BuildPath))
                {
                    this.errorType.ErrorString = "BuildDownload Path/File == Empty";
                    this.errorType.ErrorCode = ErrorCode.ERROR_FAILED;
                    Logger.LogError("The downloadBuild failed. ErrorCode=" + this.errorType.ErrorCode.ToString() + ",  ErrorString="
                        + this.errorType.ErrorString);
                    response.ErrorType = this.errorType;
                }

                BuildDownloadInfo buildDownloadInfo = null;
                FileInfo buildParameterOrCpFile = null;
                var attr = File.GetAttributes(downloadBuildOptions.BuildPath);
                if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    buildParameterOrCpFile = new FileInfo(downloadBuildOptions.BuildPath);
                    buildDownloadInfo = new BuildDownloadInfo(buildParameterOrCpFile);
                }
                else
                {
                    buildParameterOrCpFile = new FileInfo(downloadBuildOptions.BuildPath);
                    buildDownloadInfo = new BuildDownloadInfo(buildParameterOrCpFile);
                }

                if (!buildDownloadInfo.BuildParameter.Exists)
                {
                    this.errorType.ErrorString = "BuildDownload Path/File - " + buildDownloadInfo.BuildParameter.Path + " not exists";
                    this.errorType.ErrorCode = ErrorCode.ERROR_FAILED;
                    Logger.LogError("The downloadBuild failed. ErrorCode=" + this.errorType.ErrorCode.ToString() + ",  ErrorString="
                        + this.errorType.ErrorString);
                    response.ErrorType = this.errorType;
                }
                else
                {
                    if (buildDownloadInfo.BuildDownloadType == BuildDownloadType.META_BUILD)
                    {
                        if (buildDownloadInfo.BuildType == BuildType.CP_FILE)
                        {
                            MetaBuild metaBuild = new MetaBuild(buildDownloadInfo.BuildParameter.Path);
                            if (metaBuild == null)
                            {
                                this.errorType.ErrorCode = ErrorCode.ERROR_FAILED;
                                this.errorType.ErrorString = "Unable to create a object of MetaBuild";
                                Logger.LogError("The downloadBuild failed. ErrorCode=" + this.errorType.ErrorCode.ToString() + ",  ErrorString="
                                    + this.errorType.ErrorString);
                                response.ErrorType = this.errorType;
                            }
                            else
                            {
                                metaBuild.ReadMeta(BuildDownloadType.META_BUILD);

                                string productFlavor = (downloadBuildOptions.ProductFlavour ?? string.Empty).ToLower();
                                string storageType = (metaBuild.StorageTypes.Count > 0) ? downloadBuildOptions.MemoryType.ToString().Split('_').LastOrDefault().ToLower() : string.Empty;

                                response.DeviceProgrammer = metaBuild.GetDeviceProgrammerFile(storageType, productFlavor);

                                var rawXmlPathList = metaBuild.GetRawProgramsFiles(storageType, productFlavor);
                                var patchXmlPathList = metaBuild.GetPatchProgramsFiles(storageType, productFlavor);

                                response.PatchXmls = string.Join(";", patchXmlPathList.Select(f => f.FullName).ToArray());
                                response.RawXmls = string.Join(";", rawXmlPathList.Select(f => f.FullName).ToArray());
                            }
                        }
                        else if (buildDownloadInfo.BuildType == BuildType.FLAT_BUILD)
                        {
                            response.DeviceProgrammer = this.imgManagementService.GetDeviceProgrammerFromFlatBuild(buildDownloadInfo.BuildParameter.Path);

                            var rawprogram_files = Directory.GetFiles(buildDownloadInfo.BuildParameter.Path, "rawprogram*.xml", SearchOption.TopDirectoryOnly).Select(x => new FileInfo(x)).ToList();
                            var patch_files = Directory.GetFiles(buildDownloadInfo.BuildParameter.Path, "patch*.xml", SearchOption.TopDirectoryOnly).Select(x => new FileInfo(x)).ToList();

                            response.PatchXmls = string.Join(";", patch_files.Select(f => f.FullName).ToArray());
                            response.RawXmls = string.Join(";", rawprogram_files.Select(f => f.FullName).ToArray());

                            response.ChainedDigestPath = SearchDigestFile(buildDownloadInfo.BuildParameter.Path, @"ChainedTableOfDigests.bin");
                            response.SingedDigestPath = SearchDigestFile(buildDownloadInfo.BuildParameter.Path, @"DigestsToSign.bin.mbn");
                        }
                        else
                        {
                            this.errorType.ErrorString = "Invalid BuildType - " + buildDownloadInfo.BuildType.ToString() + " found ";
                            this.errorType.ErrorCode = ErrorCode.ERROR_FAILED;
                            Logger.LogError("The downloadBuild failed. ErrorCode=" + this.errorType.ErrorCode.ToString() + ",  ErrorString="
                                + this.errorType.ErrorString);
                            response.ErrorType = this.errorType;
                        }
                    }
                    else
                    {
                        this.errorType.ErrorString = "Invalid BuildDownloadType - " + buildDownloadInfo.BuildDownloadType.ToString() + " found ";
                        this.errorType.ErrorCode = ErrorCode.ERROR_FAILED;
                        Logger.LogError("The downloadBuild failed. ErrorCode=" + this.errorType.ErrorCode.ToString() + ",  ErrorString="
                            + this.errorType.ErrorString);
                        response.ErrorType = this.errorType;
                    }
                }
            }
            catch (Exception ex)
            {
                response.ErrorType = new ErrorType(ErrorCode.ERROR_PCAT_ONLY_EXCEPTION, ex.Message);
                Logger.LogException(ex, this.errorType.ErrorString);
            }
            return response;
        }

        public bool WaitForProtocolState(long deviceHandle, long protocolHandle, ProtocolState protocolState, int timeout)
        {
            this.errorType = new ErrorType(ErrorCode.ERROR_NONE, string.Empty);
            var value = false;
            try
            {
                var device = DeviceManagerInterface.Devices.Where((QutsDevice d) => d.DeviceHandle == deviceHandle).FirstOrDefault();

                if (device == null || device.DeviceHandle == 0)
                {
                    this.errorType = new ErrorType(ErrorCode.ERROR_FAILED, string.Format("unable to find the device, device handle - {0}", deviceHandle));
                }
                else if (protocolHandle == 0)
                {
                    this.errorType = new ErrorType(ErrorCode.ERROR_FAILED, string.Format("invalid protocol handle found, protocol handle - {0}", protocolHandle));
                }
                else
                {
                    value = this.deviceManagerInterface.WaitForProtocolState(device, protocolHandle, protocolState, timeout);
                }
            }
            catch (Exception ex)
            {
                this.errorType = new ErrorType(ErrorCode.ERROR_FAILED, ex.Message);
                Logger.LogException(ex, this.errorType.ErrorString);
            }
            return value;
        }

        public void Dispose()
        {
            this.deviceManagerInterface.DisposeQutsClient();
            this.deviceManagerInterface = null;

            this.adbManager = null;
            this.devConfigService = null;
            this.devDiagService = null;
        }

        #region FactoryService Methods

        public Task<ErrorType> initializeServiceAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.initializeService());
        }

        public Task<ErrorType> initializeServiceByProtocolAsync(long protocolHandle, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.initializeServiceByProtocol(protocolHandle));
        }

        public Task<ErrorType> destroyServiceAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.destroyService());
        }

        public Task<ImeiResponse> getImeiAsync(SubscriptionType subType, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.getImei(subType));
        }

        public Task<ErrorType> setImeiAsync(SubscriptionType subType, string imei, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.setImei(subType, imei));
        }

        public Task<MeidResponse> getMeidAsync(SubscriptionType subType, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.getMeid(subType));
        }

        public Task<ErrorType> setMeidAsync(SubscriptionType subType, string meid, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.setMeid(subType, meid));
        }

        public Task<string> getEsnAsync(SubscriptionType subType, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.getEsn(subType));
        }

        public Task<OperatingMode> getOperatingModeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.getOperatingMode());
        }

        public Task<ErrorType> setOperatingModeAsync(OperatingMode operatingMode, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.setOperatingMode(operatingMode));
        }

        public Task<bool> validateSpcAsync(string spc, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.validateSpc(spc));
        }

        public Task<ErrorType> provisionSpcAsync(string currentSpc, string newSpc, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.provisionSpc(currentSpc, newSpc));
        }

        public Task<ErrorType> wcnssBackupBinFileAsync(WcnssOptions wcnssOptions, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.wcnssBackupBinFile(wcnssOptions));
        }

        public Task<ErrorType> wcnssRestoreBinFileAsync(WcnssOptions wcnssOptions, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.wcnssRestoreBinFile(wcnssOptions));
        }

        public Task<string> wcnssReadMacAddressAsync(WcnssOptions wcnssOptions, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.wcnssReadMacAddress(wcnssOptions));
        }

        public Task<ErrorType> wcnssWriteMacAddressAsync(WcnssOptions wcnssOptions, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.wcnssWriteMacAddress(wcnssOptions));
        }

        public Task<FlattenResponse> flattenMetaBuildAsync(DownloadBuildOptions downloadBuildOptions, string outputPath, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.flattenMetaBuild(downloadBuildOptions, outputPath));
        }

        public Task<ErrorType> createDigestForVipDownloadAsync(DownloadBuildOptions downloadBuildOptions, string outputPath, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.createDigestForVipDownload(downloadBuildOptions, outputPath));
        }

        public Task<ErrorType> downloadBuildAsync(DownloadBuildOptions downloadBuildOptions, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.downloadBuild(downloadBuildOptions));
        }

        public Task<string> prlGetVersionAsync(string prlFilePath, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.prlGetVersion(prlFilePath));
        }

        public Task<string> simlockGenerateRandomSaltDataAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.simlockGenerateRandomSaltData());
        }

        public Task<string> simlockGenerateRandomCkDataAsync(sbyte length, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.simlockGenerateRandomCkData(length));
        }

        public Task<string> simlockGenerateHckDataAsync(string ckData, string saltData, short iterations, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.simlockGenerateHckData(ckData, saltData, iterations));
        }

        public Task<ErrorType> simlockCreateXmlFileAsync(string filePath, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.simlockCreateXmlFile(filePath));
        }

        public Task<SimlockCategoryDataResponse> simlockGetDataConfigurationsFromXmlFileAsync(SimlockOptions simlockOptions, string filePath, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.simlockGetDataConfigurationsFromXmlFile(simlockOptions, filePath));
        }

        public Task<SimlockLockResponse> simlockGetLockStatusAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.simlockGetLockStatus());
        }

        public Task<SimlockCommonResponse> simlockSetPolicyAsync(SimlockOptions simlockOptions, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.simlockSetPolicy(simlockOptions));
        }

        public Task<SimlockCommonResponse> simlockCkLockAsync(SimlockOptions simlockOptions, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.simlockCkLock(simlockOptions));
        }

        Task<SimlockCommonResponse> FactoryService.FactoryService.IAsync.simlockAddLockCodesCKAsync(SimlockOptions simlockOptions, CancellationToken cancellationToken)
        {
            return Task.FromResult(this.simlockAddLockCodesCK(simlockOptions));
        }

        public Task<SimlockCommonResponse> simlockHckLockAsync(SimlockOptions simlockOptions, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.simlockHckLock(simlockOptions));
        }

        public Task<SimlockUnlockResponse> simlockUnlockAsync(SimlockOptions simlockOptions, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.simlockUnlock(simlockOptions));
        }

        public Task<SimlockCategoryDataResponse> simlockGetCategoryDataAsync(SimlockOptions simlockOptions, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.simlockGetCategoryData(simlockOptions));
        }

        public Task<SimlockCategoryDataExtResponse> simlockGetCategoryDataExtAsync(SimlockOptions simlockOptions, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.simlockGetCategoryDataExt(simlockOptions));
        }

        public Task<SimlockCategoryDataByteResponse> simlockSerializeDataConfigurationsAsync(SimlockOptions simlockOptions, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.simlockSerializeDataConfigurations(simlockOptions));
        }

        public Task<SimlockCategoryDataResponse> simlockDeserializeDataConfigurationsAsync(SimlockOptions simlockOptions, List<sbyte> simlockDataByteConfigurations, sbyte numOfCodes, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.simlockDeserializeDataConfigurations(simlockOptions, simlockDataByteConfigurations, numOfCodes));
        }

        public Task<ErrorCode> setNvItemAsync(string nvItemNameOrId, string valueJson, SubscriptionId subscriptionId, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.setNvItem(nvItemNameOrId, valueJson, subscriptionId));
        }

        public Task<ErrorType> getLastErrorAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.getLastError());
        }

        public Task<BuildResponse> buildInfoAsync(DownloadBuildOptions downloadBuildOptions, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.buildInfo(downloadBuildOptions));
        }

        public Task<bool> WaitForProtocolStateAsync(long deviceHandle, long protocolHandle, ProtocolState protocolState, int timeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(this.WaitForProtocolState(deviceHandle, protocolHandle, protocolState, timeout));
        }

        #endregion FactoryService Methods
    }
}
