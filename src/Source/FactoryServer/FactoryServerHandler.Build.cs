/*
 * Loads software builds onto a connected device through the image management service, and prepares
 * the files such a load uses. downloadBuild classifies the build path and holds a service lock on
 * the device while it works. It resolves the device programmer, the rawprogram and patch XMLs or a
 * partition-image json, and optional digest and provisioning files into an
 * ImageManagementService.DownloadBuildOptions. It then calls FlashBuildDownload for Firehose or
 * FlashlessBuildDownload for Sahara. flattenMetaBuild copies what a metabuild programs into one
 * local folder, and downloadBuild calls it when metabuild images are not used in place.
 * createDigestForVipDownload hashes the files a flat build's rawprogram XMLs program, and all
 * three methods reset and fill the handler's shared errorType object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using QUTSManager;
using Talvavan.Logging;
using ImageManagementService;
using Thrift;
using FactoryService;
using Talvavan.CommonUtils;
using Talvavan.CommonUtils.MetaBuild;
using Newtonsoft.Json;

namespace Talvavan.FactoryServer
{
    partial class FactoryServerHandler : FactoryService.FactoryService.IAsync, IDisposable
    {
        /// <summary>
        /// To download the build onto the phone.
        /// </summary>
        /// <param name="downloadBuildOptions"> Downloadbuild Options class </param>
        /// <returns>error code</returns>
        public Common.ErrorType downloadBuild(FactoryService.DownloadBuildOptions downloadBuildOptions)
        {
            // Every exit below reports through the shared errorType field. A failure sets
            // GENERAL_FAILURE, or a service's own code, with a message and returns at once;
            // success leaves the SUCCESS set on entry.
            Logger.LogDebug("downloadBuild()");
            errorType.ErrorCode = Common.ErrorCode.SUCCESS;
            errorType.ErrorString = string.Empty;

            // The lock info is created before the try so the finally block can always hand it to
            // RemoveServiceLock. That block runs on every exit from the try, including the two
            // early returns just below.
            ServiceLockInfo serviceLockInfoObj = deviceManagerInterface.CreateServiceLockInfo("Image Management Service", qutsDevice.DeviceHandle);
            try
            {
                // Initialize the service
                if (!isServiceIntialized("Image Management Service"))
                {
                    // Nothing is set on this path, so the caller receives errorType in whatever
                    // state the service check leaves it.
                    return errorType;
                }
                // Set the service lock to indicate start of download
                if (!deviceManagerInterface.SetServiceLock(serviceLockInfoObj))
                {
                    // On a lock failure the device manager's Response object is returned instead
                    // of errorType, so its code and text describe the lock failure.
                    return deviceManagerInterface.Response;
                }

                // Null BuildPath and ProductFlavour are logged as empty text so this log line
                // cannot throw; BuildPath itself is still used unguarded next.
                Logger.LogWarning($" {downloadBuildOptions.BuildPath ?? string.Empty}, {downloadBuildOptions.MemoryType.ToString()}, {downloadBuildOptions.ProductFlavour ?? string.Empty}");

                BuildDownloadInfo tmpInfo = null;
                FileInfo file = null;

                // Check whether the build path is directory or file path
                FileAttributes attr = System.IO.File.GetAttributes(@downloadBuildOptions.BuildPath);

                if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    file = new FileInfo(downloadBuildOptions.BuildPath);
                    tmpInfo = new BuildDownloadInfo(file);
                }
                else
                {
                    file = new FileInfo(downloadBuildOptions.BuildPath);
                    tmpInfo = new BuildDownloadInfo(file);
                }

                // Every later branch works from tmpInfo: BuildDownloadType picks Firehose or
                // Sahara, BuildType picks metabuild or flat build, and BuildParameter.Path is the
                // location each branch reads.
                if (!tmpInfo.BuildParameter.Exists)
                {
                    errorType.ErrorString = "BuildDownload Path/File - " + tmpInfo.BuildParameter.Path + " not exists";
                    errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                    Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                    return errorType;
                }
                string buildPath = string.Empty;
                // The outgoing options object is filled step by step below and handed to
                // FlashBuildDownload only in the Firehose branch; the Sahara branch never passes
                // it on.
                ImageManagementService.DownloadBuildOptions tmpdownloadBuildOptions = new ImageManagementService.DownloadBuildOptions();             
                tmpdownloadBuildOptions.Slot = downloadBuildOptions.Slot;
                // deviceProgrammerFile gets a value on every Firehose path that does not return
                // early, so the existence check after the build-type branches can use it safely.
                // relativePath is scratch space reused by each relative-path fallback below.
                FileInfo deviceProgrammerFile = null;
                string relativePath = string.Empty;
                if (tmpInfo.BuildDownloadType == BuildDownloadType.Firehose)
                {
                    if (tmpInfo.BuildType == BuildType.METABUILD)
                    {
                        // Without UseMetaImages, flattenMetaBuild first copies the metabuild into
                        // a flat folder. The download then runs from that folder like a flat
                        // build, with its XMLs discovered there. With UseMetaImages nothing is
                        // copied; a partition-image json is written instead and passed on as
                        // JsonPath.
                        if (!downloadBuildOptions.UseMetaImages)
                        {
                            // flattenMetaBuild resets and reuses this same errorType object, so on
                            // failure resp.ErrorType is returned, and on success errorType is
                            // SUCCESS again. The empty outputPath makes it use the local flat
                            // builds folder.
                            FlattenResponse resp = flattenMetaBuild(downloadBuildOptions, string.Empty);
                            if (resp.ErrorType.ErrorCode != Common.ErrorCode.SUCCESS)
                            {
                                return resp.ErrorType;
                            }
                            // The device programmer and buildPath both point into the flattened
                            // copy rather than into the metabuild itself.
                            deviceProgrammerFile = new FileInfo(resp.DeviceProgrammer);
                            buildPath = resp.FlatBuild;
                        } else
                        {
                            // Use partition images from metabuild and dont create flattened build
                            MetaBuild metaObj = new MetaBuild(tmpInfo.BuildParameter.Path);
                            if (metaObj == null)
                            {
                                errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                errorType.ErrorString = "Unable to create a object of MetaBuild";
                                Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                return errorType;
                            }
                            // ReadMeta runs before StorageTypes, GetDeviceProgrammerFile and
                            // GetPartitionImages are read, the same order flattenMetaBuild keeps.
                            metaObj.ReadMeta(BuildDownloadType.Firehose);
                            string productFlavor = (downloadBuildOptions.ProductFlavour ?? string.Empty).ToLower();
                            // The storage type is the last '_'-separated part of the MemoryType
                            // enum name, lower-cased: for a name like A_B_UFS it is "ufs", and a
                            // name without '_' is used whole. Split always yields at least one
                            // part, so LastOrDefault is never null. A metabuild listing no storage
                            // types gets an empty string here.
                            string storageType = metaObj.StorageTypes.Count > 0 ? downloadBuildOptions.MemoryType.ToString().Split('_').LastOrDefault().ToLower() : string.Empty;
                            // The programmer and the partition images are both looked up with the
                            // same storage type and flavor pair.
                            deviceProgrammerFile = new FileInfo(metaObj.GetDeviceProgrammerFile(storageType, productFlavor));
                            Logger.LogInfo("Getting partition images, Build - " + metaObj.MetaBuildPath + ", MemoryType - " + storageType + ", Flavor - " + productFlavor);
                            PartitionImages tmpPartitionImages = metaObj.GetPartitionImages(storageType.ToLower(), productFlavor);
                            if (tmpPartitionImages == null)
                            {
                                errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                errorType.ErrorString = "Failed to get partition images for build - " + metaObj.MetaBuildPath;
                                Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                return errorType;
                            }
                            else
                            {
                                // This fails only when both lists exist and both are empty; if
                                // either list is null or holds an entry, the download goes on.
                                if ((tmpPartitionImages.PartitionFiles != null && tmpPartitionImages.PartitionFiles.Count <= 0) && (tmpPartitionImages.PartitionBinFiles != null && tmpPartitionImages.PartitionBinFiles.Count <= 0))
                                {
                                    errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                    errorType.ErrorString = "Partition images found == None for the build - " + metaObj.MetaBuildPath;
                                    Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                    return errorType;
                                }
                                if (Utils.IsLinuxOS )
                                {
                                    // The folder layout is <flat builds
                                    // folder>/<METABUILDID>/<STORAGE>/FIREHOSE, the same default
                                    // flattenMetaBuild uses; for id "mb1" and storage "ufs" it
                                    // ends in MB1/UFS/FIREHOSE. With an empty storage type the
                                    // middle part disappears, since Path.Combine skips empty
                                    // segments.
                                    buildPath = System.IO.Path.Combine(Constants.localFlatBuildsFolderLinux, metaObj.MetaBuildId.ToUpper(), storageType.ToUpper(), "FIREHOSE");
                                }
                                else
                                {
                                    buildPath = System.IO.Path.Combine(Constants.localFlatBuildsFolder, metaObj.MetaBuildId.ToUpper(), storageType.ToUpper(), "FIREHOSE");
                                }
                                if (!Utils.CreateDirectory(buildPath, false))
                                {
                                    errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                    errorType.ErrorString = "Failed to create local flatbuild for metabuild - " + buildPath;
                                    Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                    return errorType;
                                }
                                // A timestamp to the second goes into the json name, so runs into
                                // the same folder get separate files unless they start within the
                                // same second.
                                string flatBuildPartitionFilePath = System.IO.Path.Combine(buildPath, "PartitionImages_" + System.DateTime.Now.ToString("yyyyddMM_HHmmss") + ".json");
                                // The serialized PartitionImages is what FlashBuildDownload
                                // receives through JsonPath; the same indented text is logged just
                                // after for diagnosis.
                                if (!Utils.SaveFile(flatBuildPartitionFilePath, JsonConvert.SerializeObject(tmpPartitionImages, Formatting.Indented)))
                                {
                                    errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                    errorType.ErrorString = "Failed to save partition images to json - " + flatBuildPartitionFilePath;
                                    Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                    return errorType;
                                }
                                Logger.LogInfo("Software images partition json file - " + flatBuildPartitionFilePath);
                                Logger.LogInfo("Partition Images - \n" + JsonConvert.SerializeObject(tmpPartitionImages, Formatting.Indented));
                                // A non-empty JsonPath is the switch that later skips collecting
                                // rawprogram and patch XMLs, so RawXmlList and PatchXmlList stay
                                // unassigned in this mode.
                                tmpdownloadBuildOptions.JsonPath = flatBuildPartitionFilePath;
                            }
                        }
                    }
                    else if (tmpInfo.BuildType == BuildType.FLATBUILD)
                    {
                        string tmpDeviceprogrammer = string.Empty;
                        // A caller-supplied programmer wins. Only when it is empty does the
                        // service search the flat build for one, and an empty result from that
                        // search stops the download.
                        if (!string.IsNullOrEmpty(downloadBuildOptions.DeviceProgrammer))
                        {
                            deviceProgrammerFile = new FileInfo(downloadBuildOptions.DeviceProgrammer);
                        }
                        else
                        {
                            tmpDeviceprogrammer = imgManagementService.GetDeviceProgrammerFromFlatBuild(tmpInfo.BuildParameter.Path);
                            if (string.IsNullOrWhiteSpace(tmpDeviceprogrammer))
                            {
                                errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                errorType.ErrorString = "Device Programmer == Empty, Flatbuild - " + tmpInfo.BuildParameter.Path;
                                Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                return errorType;
                            }
                            deviceProgrammerFile = new FileInfo(tmpDeviceprogrammer);
                        }

                        // A flat build is downloaded in place from its own folder, and every
                        // relative path resolved below is joined to it.
                        buildPath = tmpInfo.BuildParameter.Path;
                        // Digest paths are optional. A path that is missing as given and is
                        // relative is retried under buildPath, and when found it is written back
                        // into the caller's options object. A missing rooted path raises no error
                        // here and is passed on unchanged.
                        if (!string.IsNullOrWhiteSpace(downloadBuildOptions.ChainedDigestPath) )
                        {
                            if (!Utils.IsFileExists(downloadBuildOptions.ChainedDigestPath))
                            {
                                if (!Path.IsPathRooted(downloadBuildOptions.ChainedDigestPath))
                                {
                                    Logger.LogError("Chained Digest file path - " + downloadBuildOptions.ChainedDigestPath + " not exists. Looking for relative path");
                                    relativePath = Path.Combine(buildPath, downloadBuildOptions.ChainedDigestPath);
                                    if (!Utils.IsFileExists(relativePath))
                                    {
                                        errorType.ErrorString = "The Chained Digest relative file path - " + downloadBuildOptions.ChainedDigestPath + " not exist.";
                                        errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                        Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                        return errorType;
                                    }
                                    else
                                    {
                                        downloadBuildOptions.ChainedDigestPath = relativePath;
                                    }
                                }
                            }
                        }
                        // The signed digest follows the same rule as the chained digest:
                        // "digests/signed.bin", absent as given, is looked for as
                        // <buildPath>/digests/signed.bin.
                        if (!string.IsNullOrWhiteSpace(downloadBuildOptions.SingedDigestPath))
                        {
                            if (!Utils.IsFileExists(downloadBuildOptions.SingedDigestPath))
                            {
                                if (!Path.IsPathRooted(downloadBuildOptions.SingedDigestPath))
                                {
                                    Logger.LogError("Signed Digest file path - " + downloadBuildOptions.SingedDigestPath + " not exists. Looking for relative path");
                                    relativePath = Path.Combine(buildPath, downloadBuildOptions.SingedDigestPath);
                                    if (!Utils.IsFileExists(relativePath))
                                    {
                                        errorType.ErrorString = "The Signed Digest relative file path - " + downloadBuildOptions.SingedDigestPath + " not exist.";
                                        errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                        Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                        return errorType;
                                    }
                                    else
                                    {
                                        downloadBuildOptions.SingedDigestPath = relativePath;
                                    }
                                }
                            }
                        }
                        // These may be null or empty when no digests were given; they are copied
                        // across as they stand.
                        tmpdownloadBuildOptions.ChainedDigestsPath = downloadBuildOptions.ChainedDigestPath;
                        tmpdownloadBuildOptions.SignedDigestsPath = downloadBuildOptions.SingedDigestPath;
                    }
                    else
                    {
                        // A Firehose build that is neither a metabuild nor a flat build cannot be
                        // downloaded, so the method stops here.
                        errorType.ErrorString = "Unable to find Build Type for " + tmpInfo.BuildParameter.Path;
                        errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                        Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                        return errorType;
                    }
                    // Above logic for Metabuild or flatbuild is SUCCESS
                    if (!Utils.IsFileExists(deviceProgrammerFile.FullName))
                    {
                        if (!Path.IsPathRooted(downloadBuildOptions.DeviceProgrammer))
                        {
                            Logger.LogError("Device programmer file path - " + deviceProgrammerFile.FullName + " not exists. Looking for relative path");
                            relativePath = Path.Combine(buildPath, downloadBuildOptions.DeviceProgrammer);
                            if (!Utils.IsFileExists(relativePath))
                            {
                                errorType.ErrorString = "The Device programmer relative file path - " + deviceProgrammerFile.FullName + " not exist.";
                                errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                return errorType;
                            }
                            else
                            {
                                deviceProgrammerFile = new FileInfo(relativePath);
                            }
                        }
                        else
                        {
                            Logger.LogError("Device programmer file path - " + downloadBuildOptions.DeviceProgrammer + " not exists. Not looking for relative path because path is rooted");
                            errorType.ErrorString = "The Device programmer file path - " + downloadBuildOptions.DeviceProgrammer + " not exist.";
                            errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                            Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                            return errorType;
                        }
                    }
                    // An empty JsonPath means flattened-metabuild or flat-build mode, where the
                    // flashing call is given explicit rawprogram and patch XML lists.
                    if (string.IsNullOrWhiteSpace(tmpdownloadBuildOptions.JsonPath))
                    {
                        #region Raw program and patch XMLs
                        List<System.IO.FileInfo> tmpRawProgList = new List<System.IO.FileInfo>();
                        List<System.IO.FileInfo> tmpPatchProgList = new List<System.IO.FileInfo>();
                        tmpdownloadBuildOptions.PatchXmlList = new List<string>();
                        tmpdownloadBuildOptions.RawXmlList = new List<string>();
                        // When the caller names no XMLs at all, every rawprogram*.xml and
                        // patch*.xml at the top of buildPath is used, without searching
                        // subfolders. A folder with rawprogram0.xml, rawprogram1.xml and
                        // patch0.xml yields two raw entries and one patch entry.
                        // Directory.GetFiles does not promise an order, so list order follows the
                        // file system.
                        if (string.IsNullOrEmpty(downloadBuildOptions.RawXmls) && string.IsNullOrEmpty(downloadBuildOptions.PatchXmls))
                        {
                            tmpRawProgList = System.IO.Directory.GetFiles(buildPath, "rawprogram*.xml", System.IO.SearchOption.TopDirectoryOnly).Select(x => new System.IO.FileInfo(x)).ToList();
                            tmpPatchProgList = System.IO.Directory.GetFiles(buildPath, "patch*.xml", System.IO.SearchOption.TopDirectoryOnly).Select(x => new System.IO.FileInfo(x)).ToList();
                            tmpdownloadBuildOptions.RawXmlList.Clear();
                            foreach (System.IO.FileInfo fileName in tmpRawProgList)
                            {
                                // Each entry is rebuilt as buildPath plus the bare file name, so
                                // stored paths are rooted exactly as buildPath is.
                                string rawProgFilePath = Path.Combine(buildPath, System.IO.Path.GetFileName(fileName.ToString()));
                                if (!Utils.IsFileExists(rawProgFilePath))
                                {
                                    errorType.ErrorString = "Raw Program file - " + fileName.ToString() + " not exists";
                                    errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                    Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                    return errorType;
                                }
                                Logger.LogDebug("Adding raw program file - " + rawProgFilePath + " to RawXmlList");
                                tmpdownloadBuildOptions.RawXmlList.Add(rawProgFilePath);
                            }

                            tmpdownloadBuildOptions.PatchXmlList.Clear();
                            foreach (System.IO.FileInfo fileName in tmpPatchProgList)
                            {
                                string patchProgFilePath = Path.Combine(buildPath, System.IO.Path.GetFileName(fileName.ToString()));
                                if (!Utils.IsFileExists(patchProgFilePath))
                                {
                                    errorType.ErrorString = "Patch Program file - " + fileName.ToString() + " not exists";
                                    errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                    Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                    return errorType;
                                }
                                Logger.LogDebug("Adding patch program file - " + patchProgFilePath + " to PatchXmlList");
                                tmpdownloadBuildOptions.PatchXmlList.Add(patchProgFilePath);
                            }
                        }
                        else
                        {
                            // Once either list is named, rawprogram XMLs become mandatory while
                            // patch XMLs stay optional. RawXmls "rawprogram0.xml" with no
                            // PatchXmls passes with an empty patch list, but PatchXmls alone fails
                            // here.
                            if (string.IsNullOrEmpty(downloadBuildOptions.RawXmls))
                            {
                                errorType.ErrorString = "Raw Program Xml == Null or Empty";
                                errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                return errorType;
                            }
                            tmpdownloadBuildOptions.RawXmlList.Clear();
                            // Names are ';'-separated and empty segments are skipped, so
                            // "a.xml;;b.xml;" gives a.xml and b.xml.
                            string[] rawProgFileNameList = downloadBuildOptions.RawXmls.Split(';');
                            foreach (var rawProg in rawProgFileNameList)
                            {
                                if (string.IsNullOrEmpty(rawProg))
                                {
                                    continue;
                                }
                                // Each name is kept as given if it exists. Otherwise a relative
                                // name must exist under buildPath and the joined path is stored in
                                // its place, while a rooted name that is missing ends the
                                // download.
                                if (!Utils.IsFileExists(rawProg))
                                {
                                    if (!Path.IsPathRooted(rawProg))
                                    {
                                        Logger.LogError("Raw Program file - " + rawProg + " not exists. Looking for relative path");
                                        relativePath = Path.Combine(buildPath, rawProg);
                                        if (!Utils.IsFileExists(relativePath))
                                        {
                                            errorType.ErrorString = "Raw Program relative file - " + relativePath + " not exists";
                                            errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                            Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                            return errorType;
                                        }
                                        Logger.LogDebug("Adding raw program relative file - " + relativePath + " to RawXmlList");
                                        tmpdownloadBuildOptions.RawXmlList.Add(relativePath);
                                    } else
                                    {
                                        Logger.LogError("Raw Program file - " + rawProg + " not exists. Not looking for relative path because path is rooted");
                                        errorType.ErrorString = "Raw Program file - " + rawProg + " not exists.";
                                        errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                        Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                        return errorType;
                                    }
                                }
                                else
                                {
                                    Logger.LogDebug("Adding raw program file - " + rawProg + " to RawXmlList");
                                    tmpdownloadBuildOptions.RawXmlList.Add(rawProg);
                                }
                            }
                            tmpdownloadBuildOptions.PatchXmlList.Clear();
                            // A null PatchXmls becomes a single empty segment, which the loop
                            // skips, leaving PatchXmlList empty.
                            string[] patchProgFileNameList = (downloadBuildOptions.PatchXmls ?? string.Empty).Split(';');
                            foreach (var patchProgFileName in patchProgFileNameList)
                            {
                                if (string.IsNullOrEmpty(patchProgFileName))
                                {
                                    continue;
                                }

                                // Patch names follow the same three-way rule as the rawprogram
                                // names above: kept as given, joined to buildPath, or rejected
                                // when rooted and missing.
                                if (!Utils.IsFileExists(patchProgFileName))
                                {
                                    if (!Path.IsPathRooted(patchProgFileName))
                                    {
                                        Logger.LogError("Patch Program file - " + patchProgFileName + " not exists. Looking for relative path");
                                        relativePath = Path.Combine(buildPath, patchProgFileName);
                                        if (!Utils.IsFileExists(relativePath))
                                        {
                                            errorType.ErrorString = "Patch Program relative file - " + relativePath + " not exists";
                                            errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                            Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                            return errorType;
                                        }
                                        Logger.LogDebug("Adding patch program relative file - " + relativePath + " to RawXmlList");
                                        tmpdownloadBuildOptions.PatchXmlList.Add(relativePath);
                                    } else
                                    {
                                        Logger.LogError("Patch Program file - " + patchProgFileName + " not exists. Not looking for relative path because path is rooted");
                                        errorType.ErrorString = "Patch Program file - " + patchProgFileName + " not exists.";
                                        errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                        Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                        return errorType;
                                    }
                                }
                                else
                                {
                                    Logger.LogDebug("Adding patch program file - " + patchProgFileName + " to PatchXmlList");
                                    tmpdownloadBuildOptions.PatchXmlList.Add(patchProgFileName);
                                }
                            }
                        }
                        #endregion
                    }
                    
                    // UFS provisioning is optional, but unlike the digest files a missing rooted
                    // path is an error here. A relative one found under buildPath replaces the
                    // caller's value in downloadBuildOptions before being copied across.
                    if (!string.IsNullOrWhiteSpace(downloadBuildOptions.UfsProvisioningPath))
                    {
                        if (!Utils.IsFileExists(downloadBuildOptions.UfsProvisioningPath))
                        {
                            if (!Path.IsPathRooted(downloadBuildOptions.UfsProvisioningPath))
                            {
                                Logger.LogError("Ufs Provisioning file path - " + downloadBuildOptions.UfsProvisioningPath + " not exists. Looking for relative path");
                                relativePath = Path.Combine(buildPath, downloadBuildOptions.UfsProvisioningPath);
                                if (!Utils.IsFileExists(relativePath))
                                {
                                    errorType.ErrorString = "The Ufs Provisioning retative file path - " + relativePath + " not exist.";
                                    errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                    Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                    return errorType;
                                }
                                else
                                {
                                    downloadBuildOptions.UfsProvisioningPath = relativePath;
                                }
                            } else
                            {
                                Logger.LogError("Ufs Provisioning file path - " + downloadBuildOptions.UfsProvisioningPath + " not exists. Not looking for relative path because path is rooted");
                                errorType.ErrorString = "Ufs Provisioning file path - " + downloadBuildOptions.UfsProvisioningPath + " not exists.";
                                errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                                Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                                return errorType;
                            }
                        }
                        tmpdownloadBuildOptions.UfsProvisioningPath = downloadBuildOptions.UfsProvisioningPath;
                    }
                    // The remaining caller options pass through unchanged; Slot is assigned again
                    // with the same value it received right after the options object was created.
                    tmpdownloadBuildOptions.Erase = downloadBuildOptions.ErasePartition;
                    tmpdownloadBuildOptions.FirehoseProgPath = deviceProgrammerFile.FullName;
                    tmpdownloadBuildOptions.SkipSahara = downloadBuildOptions.SkipSahara;
                    tmpdownloadBuildOptions.MemoryType = downloadBuildOptions.MemoryType;
                    tmpdownloadBuildOptions.ReadImages = downloadBuildOptions.ReadImages;
                    tmpdownloadBuildOptions.ValidationMode = downloadBuildOptions.ValidationMode;
                    tmpdownloadBuildOptions.Slot = downloadBuildOptions.Slot;
                    tmpdownloadBuildOptions.PartitionIndexList = downloadBuildOptions.PartitionIndexList;
                    tmpdownloadBuildOptions.PreservationOption = downloadBuildOptions.PreservationOption;

                    // Read-back images go to the caller's folder, which must already exist, or to
                    // a temp folder from Constants when none is given. CreateDirectory below then
                    // makes sure the chosen folder is present, which matters for the temp folder.
                    if (string.IsNullOrEmpty(downloadBuildOptions.ReadImagePath))
                    {
                        tmpdownloadBuildOptions.ReadImagesPath = Constants.PcatTempFolder();
                    }
                    else
                    {
                        if (!Utils.IsDirectoryExists(downloadBuildOptions.ReadImagePath))
                        {
                            errorType.ErrorString = "The Read Image directory path ( " + downloadBuildOptions.ReadImagePath + " )  not exist on system.";
                            errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                            Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                            return errorType;
                        }
                        tmpdownloadBuildOptions.ReadImagesPath = downloadBuildOptions.ReadImagePath;
                    }
                    if (!Utils.CreateDirectory(tmpdownloadBuildOptions.ReadImagesPath, false))
                    {
                        errorType.ErrorString = "Failed to create read image directory path - " + downloadBuildOptions.ReadImagePath;
                        errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                        Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                        return errorType;
                    }

                    tmpdownloadBuildOptions.ResetAfterDownload = downloadBuildOptions.ResetDevice;
                    // FlashBuildDownload reports only success or failure. The detail comes from
                    // imgManagementService.Response, whose code becomes this method's code, so
                    // callers see the service's own error rather than GENERAL_FAILURE.
                    bool retVal = imgManagementService.FlashBuildDownload(qutsDevice, buildPath, tmpdownloadBuildOptions);
                    if (!retVal)
                    {
                        errorType.ErrorString = string.Format(" Failed to load the software build on the device - {0} using Firehose.\n ResponseCode - {1} ]\n [  ResponseString - {2} ]",
                                                             qutsDevice.Description, imgManagementService.Response.ErrorCode, imgManagementService.Response.ErrorString);
                        errorType.ErrorCode = imgManagementService.Response.ErrorCode;
                        Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                        return errorType;
                    }
                }
                else if (tmpInfo.BuildDownloadType == BuildDownloadType.Sahara)
                {
                    // BuildParameter.Path is handed straight to FlashlessBuildDownload for Sahara,
                    // so an empty one is rejected first.
                    if (string.IsNullOrEmpty(tmpInfo.BuildParameter.Path))
                    {
                        errorType.ErrorString = "SaharaConfig xml file is empty or Null";
                        errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                        Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                        return errorType;
                    }
                    // A device in QDL or Firehose mode is rebooted and then waited on, with a
                    // timeout argument of 60, to reach Sahara mode. Neither call's result is
                    // checked, so the mode query below decides whether to go on.
                    if (qutsDevice.DeviceMode == DeviceMode.MODE_QDL || qutsDevice.DeviceMode == DeviceMode.MODE_FIREHOSE)
                    {
                        Logger.LogInfo("Device found in normal state, resetting now");
                        deviceManagerInterface.RebootDevice(qutsDevice, 0);
                        deviceManagerInterface.WaitForDeviceMode(qutsDevice, DeviceMode.MODE_SAHARA, 60);
                    }
                    DeviceImageMode deviceImageMode = imgManagementService.GetDeviceMode(qutsDevice);
                    // Any mode other than Sahara stops here, whether the device was in some other
                    // mode or the reboot above had not finished.
                    if (deviceImageMode != DeviceImageMode.IMAGE_MODE_SAHARA)
                    {
                        errorType.ErrorString = "Device - " + qutsDevice.Description + " not in sahara download mode";
                        errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                        return errorType;
                    }
                    // RemoteEfsPath is passed through as given, and a failing TransferImageResult
                    // code becomes this method's code.
                    TransferImageResult result = imgManagementService.FlashlessBuildDownload(qutsDevice, tmpInfo.BuildParameter.Path, downloadBuildOptions.RemoteEfsPath);
                    if (result.ErrorCode != Common.ErrorCode.SUCCESS)
                    {
                        errorType.ErrorString = "Failed to load the software build on the device - " + qutsDevice.Description + " using Sahara protocol.";
                        errorType.ErrorCode = result.ErrorCode;
                        Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                        return errorType;
                    }
                }
                else
                {
                    errorType.ErrorString = "Unable to find Download Type for " + tmpInfo.BuildParameter.Path;
                    errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                    Logger.LogError("The downloadBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                    return errorType;
                }
            }
            catch (Exception ex)
            {
                // Any exception in the try, such as GetAttributes on a missing path or a file
                // access error, becomes GENERAL_FAILURE with its message. Execution then runs the
                // finally block and reaches the last return.
                errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                errorType.ErrorString = "downloadBuild throws exception " + ex.Message;
                Logger.LogException(ex, errorType.ErrorString);
            }
            finally
            {
                //Remove the Service Lock
                if (!deviceManagerInterface.RemoveServiceLock(serviceLockInfoObj))
                {
                    Logger.LogError("Failed to remove service lock " + deviceManagerInterface.Response.ErrorString, "ERROR");
                }
            }

            // Reached after the catch block, or after a download with no failure, in which case
            // errorType still holds the SUCCESS set on entry.
            return errorType;
        }

        /// <summary>
        /// To flatten a metabuild: copies its device programmer, rawprogram/patch XMLs and the files they program.
        /// </summary>
        /// <param name="downloadBuildOptions"> Downloadbuild Options class </param>
        /// <param name="outputPath"> flat build folder, or empty for the local flat builds folder </param>
        /// <returns>flat build folder and device programmer</returns>
        public FlattenResponse flattenMetaBuild(FactoryService.DownloadBuildOptions downloadBuildOptions, string outputPath)
        {
            Logger.LogDebug("flattenMetaBuild()");
            errorType.ErrorCode = Common.ErrorCode.SUCCESS;
            errorType.ErrorString = string.Empty;
            // flattenResponse carries the shared errorType object itself, so the failure paths
            // below only set errorType's fields and return flattenResponse. FlatBuild and
            // DeviceProgrammer are filled only on success.
            FlattenResponse flattenResponse = new FlattenResponse();
            flattenResponse.ErrorType = errorType;

            try
            {
                BuildDownloadInfo tmpInfo = new BuildDownloadInfo(new FileInfo(downloadBuildOptions.BuildPath));
                // Only an existing Firehose metabuild can be flattened; a flat build or a Sahara
                // build is refused before anything is read or copied.
                if (!tmpInfo.BuildParameter.Exists || tmpInfo.BuildType != BuildType.METABUILD || tmpInfo.BuildDownloadType != BuildDownloadType.Firehose)
                {
                    errorType.ErrorString = "Metabuild Path/File - " + tmpInfo.BuildParameter.Path + " not exists or not a metabuild";
                    errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                    Logger.LogError("The flattenMetaBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                    return flattenResponse;
                }

                MetaBuild metaObj = new MetaBuild(tmpInfo.BuildParameter.Path);
                metaObj.ReadMeta(BuildDownloadType.Firehose);
                string productFlavor = (downloadBuildOptions.ProductFlavour ?? string.Empty).ToLower();
                string storageType = metaObj.StorageTypes.Count > 0 ? downloadBuildOptions.MemoryType.ToString().Split('_').LastOrDefault().ToLower() : string.Empty;
                // An empty outputPath falls back to the <flat builds
                // folder>/<METABUILDID>/<STORAGE>/FIREHOSE layout downloadBuild uses for metabuild
                // images. Repeated flattening of one metabuild and storage type therefore lands in
                // one folder.
                if (string.IsNullOrWhiteSpace(outputPath))
                {
                    outputPath = System.IO.Path.Combine(Utils.IsLinuxOS ? Constants.localFlatBuildsFolderLinux : Constants.localFlatBuildsFolder, metaObj.MetaBuildId.ToUpper(), storageType.ToUpper(), "FIREHOSE");
                }
                Logger.LogInfo("Flattening metabuild - " + metaObj.MetaBuildPath + ", MemoryType - " + storageType + ", Flavor - " + productFlavor + " to " + outputPath);

                PartitionImages tmpPartitionImages = metaObj.GetPartitionImages(storageType, productFlavor);
                // A device programmer and at least one partition file are required; patch files
                // and partition binaries may be absent.
                if (string.IsNullOrEmpty(tmpPartitionImages.DeviceProgrammer) || tmpPartitionImages.PartitionFiles.Count <= 0)
                {
                    errorType.ErrorString = "Device programmer or raw program files == None for the build - " + metaObj.MetaBuildPath;
                    errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                    Logger.LogError("The flattenMetaBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                    return flattenResponse;
                }
                if (!Utils.CreateDirectory(outputPath, false))
                {
                    errorType.ErrorString = "Failed to create local flatbuild for metabuild - " + outputPath;
                    errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                    Logger.LogError("The flattenMetaBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                    return flattenResponse;
                }

                // Each entry pairs a source path with its path inside outputPath. The programmer,
                // partition files and patch files go to the top level under their bare names,
                // while each partition binary keeps its FileName, which may include a subfolder.
                var filesToCopy = new List<KeyValuePair<string, string>>();
                foreach (string xmlFile in new[] { tmpPartitionImages.DeviceProgrammer }.Concat(tmpPartitionImages.PartitionFiles).Concat(tmpPartitionImages.PatchFiles))
                {
                    filesToCopy.Add(new KeyValuePair<string, string>(xmlFile, Path.GetFileName(xmlFile)));
                }
                filesToCopy.AddRange(tmpPartitionImages.PartitionBinFiles.Select(f => new KeyValuePair<string, string>(f.FilePath, f.FileName)));
                foreach (var fileToCopy in filesToCopy)
                {
                    // Files are checked and copied one at a time, so when one is missing, those
                    // copied before it stay in outputPath.
                    if (!Utils.IsFileExists(fileToCopy.Key))
                    {
                        errorType.ErrorString = "Metabuild file - " + fileToCopy.Key + " not exists";
                        errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                        Logger.LogError("The flattenMetaBuild failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                        return flattenResponse;
                    }
                    string target = Path.Combine(outputPath, fileToCopy.Value);
                    // Creates any subfolder a FileName carries: for "images/boot.img" the folder
                    // <outputPath>/images is made before the copy.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Overwrite is allowed, so two sources sharing a target name leave only the
                    // last one copied. Files from an earlier flattening into the same folder are
                    // replaced.
                    File.Copy(fileToCopy.Key, target, true);
                }

                flattenResponse.FlatBuild = outputPath;
                // The returned programmer path is the copy inside outputPath, which downloadBuild
                // then uses as its device programmer.
                flattenResponse.DeviceProgrammer = Path.Combine(outputPath, Path.GetFileName(tmpPartitionImages.DeviceProgrammer));
                Logger.LogInfo("Flat build - " + flattenResponse.FlatBuild + ", Device programmer - " + flattenResponse.DeviceProgrammer);
            }
            catch (Exception ex)
            {
                // An exception leaves FlatBuild and DeviceProgrammer unset; the caller sees the
                // failure through flattenResponse.ErrorType, which is this same errorType.
                errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                errorType.ErrorString = "flattenMetaBuild throws exception " + ex.Message;
                Logger.LogException(ex, errorType.ErrorString);
            }

            return flattenResponse;
        }

        /// <summary>
        /// To create the digests for a VIP download of a flat build: ChainedTableOfDigests.bin, the SHA-256 of each file
        /// its rawprogram XMLs program, in order, and DigestsToSign.bin, the SHA-256 of that table.
        /// </summary>
        /// <param name="downloadBuildOptions"> Downloadbuild Options class </param>
        /// <param name="outputPath"> folder of the digest files </param>
        /// <returns>error code</returns>
        public Common.ErrorType createDigestForVipDownload(FactoryService.DownloadBuildOptions downloadBuildOptions, string outputPath)
        {
            // The result goes through the shared errorType: it stays SUCCESS unless the folder
            // check, a missing image, directory creation or an exception fails it.
            Logger.LogDebug("createDigestForVipDownload()");
            errorType.ErrorCode = Common.ErrorCode.SUCCESS;
            errorType.ErrorString = string.Empty;

            try
            {
                BuildDownloadInfo tmpInfo = new BuildDownloadInfo(new FileInfo(downloadBuildOptions.BuildPath));
                // The build path must be an existing directory that BuildDownloadInfo classifies
                // as a flat build.
                if (!Utils.IsDirectoryExists(tmpInfo.BuildParameter.Path) || tmpInfo.BuildType != BuildType.FLATBUILD)
                {
                    errorType.ErrorString = "Flatbuild Path - " + tmpInfo.BuildParameter.Path + " not exists or not a flat build";
                    errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                    Logger.LogError("The createDigestForVipDownload failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                    return errorType;
                }

                // Without RawXmls, every top-level rawprogram*.xml is used; otherwise the
                // ';'-separated names are joined to the build folder after empty segments are
                // dropped. Path.Combine returns a rooted name unchanged, so
                // "rawprogram0.xml;/x/r.xml" gives <build>/rawprogram0.xml and /x/r.xml.
                List<string> rawProgList = string.IsNullOrEmpty(downloadBuildOptions.RawXmls)
                    ? Directory.GetFiles(tmpInfo.BuildParameter.Path, "rawprogram*.xml", SearchOption.TopDirectoryOnly).ToList()
                    : downloadBuildOptions.RawXmls.Split(';').Where(f => !string.IsNullOrEmpty(f)).Select(f => Path.Combine(tmpInfo.BuildParameter.Path, f)).ToList();
                // GetProgrammedFiles takes this list as input, and the digest table follows the
                // order of its result.
                List<PartitionBinFile> programmedFiles = MetaBuild.GetProgrammedFiles(rawProgList);
                // Only the first missing file is reported, and nothing is hashed or written unless
                // every programmed file exists.
                string missingFile = programmedFiles.Select(f => f.FilePath).FirstOrDefault(f => !Utils.IsFileExists(f));
                if (missingFile != null)
                {
                    errorType.ErrorString = "Image file - " + missingFile + " not exists";
                    errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                    Logger.LogError("The createDigestForVipDownload failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                    return errorType;
                }

                using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    // Each file contributes its 32-byte SHA-256 digest in turn, so the table is 32
                    // × N bytes; three files give 96 bytes. ToArray runs the lazy SelectMany
                    // inside the using block while sha256 is still alive, and each file stream is
                    // closed before the next one opens.
                    byte[] chainedTable = programmedFiles.SelectMany(f =>
                    {
                        using (FileStream imageStream = File.OpenRead(f.FilePath))
                        {
                            return sha256.ComputeHash(imageStream);
                        }
                    }).ToArray();
                    // The directory is created only after all hashing has succeeded, so an
                    // exception while hashing never reaches this creation step.
                    if (!Utils.CreateDirectory(outputPath, false))
                    {
                        errorType.ErrorString = "Failed to create digest directory path - " + outputPath;
                        errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                        Logger.LogError("The createDigestForVipDownload failed. ErrorCode=" + errorType.ErrorCode.ToString() + ",  ErrorString=" + errorType.ErrorString);
                        return errorType;
                    }
                    File.WriteAllBytes(Path.Combine(outputPath, "ChainedTableOfDigests.bin"), chainedTable);
                    // DigestsToSign.bin holds the 32-byte SHA-256 of the whole table.
                    // WriteAllBytes replaces either file if it already exists.
                    File.WriteAllBytes(Path.Combine(outputPath, "DigestsToSign.bin"), sha256.ComputeHash(chainedTable));
                }
                Logger.LogInfo("VIP digests of " + programmedFiles.Count + " files written to " + outputPath);
            }
            catch (Exception ex)
            {
                errorType.ErrorCode = Common.ErrorCode.GENERAL_FAILURE;
                errorType.ErrorString = "createDigestForVipDownload throws exception " + ex.Message;
                Logger.LogException(ex, errorType.ErrorString);
            }

            return errorType;
        }
    }
}
