using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Common;
using FactoryService;

using Talvavan.CommonUtils;
using Talvavan.Logging;
using Talvavan.QMSL.QMSL_Interface;
using Talvavan.PCATApp.ServiceProgramming;
using Talvavan.PCATApp.DeviceDiagService;
using Talvavan.PCATApp.DeviceDiagService.Packets;
using Talvavan.PCATApp.DeviceManagerInterface;
using Talvavan.PCATApp.DeviceConfig;
using Talvavan.PCATApp.ADBService;
using Talvavan.PCATApp.ImageManagement;

namespace Talvavan.FactoryServer
{
    internal partial class FactoryServerHandler : FactoryService.FactoryService.IAsync, IDisposable
    {
        private ErrorType errorType;
        private string serviceName;
        private long deviceHandle;
        private QutsDevice qutsDevice;
        private DeviceManagerInterface deviceManagerInterface = null;
        private DevConfigService devConfigService = null;
        private DeviceDiagService devDiagService = null;
        private ImgManagementService imgManagementService = null;
        private ServiceProgrammingCore serviceProgrammingCore = null;
        private AdbManager adbManager = null;
        private const string WcnssBinFileDevicePath = "/persist/WCNSS_qcom_wlan_nv.bin";
        private const int WcnssMacAddressOffset = 4;

        public FactoryServerHandler(long lDeviceHandle, string sServiceName)
        {
            deviceHandle = lDeviceHandle;
            serviceName = sServiceName;
            qutsDevice = new QutsDevice();
            errorType = new ErrorType();

            deviceManagerInterface = DeviceManagerInterface.Instance;

            if (deviceManagerInterface.Response.ErrorCode != ErrorCode.NO_ERROR)
            {
                Logger.LogError("DeviceManagerInterface initialization failed. ErrorCode=" + deviceManagerInterface.Response.ErrorCode + " & ErrorString=" + deviceManagerInterface.Response.ErrorString);
            }

            devDiagService = DeviceDiagService.Instance;
            devConfigService = DevConfigService.Instance;
            adbManager = AdbManager.Instance;
            imgManagementService = ImgManagementService.Instance;

            serviceProgrammingCore = new ServiceProgrammingCore();
        }

        ~FactoryServerHandler()
        {
            deviceManagerInterface.DisposeQutsClient();
            deviceManagerInterface = null;
            adbManager = null;
            devConfigService = null;
            devDiagService = null;
        }

        private string SearchDigestFile(string BuildPath, string type)
        {
            if (String.IsNullOrWhiteSpace(BuildPath))
                return string.Empty;

            return Directory
                .GetFiles(BuildPath, "*.*", SearchOption.AllDirectories)
                .Where(s => s.EndsWith(type)).FirstOrDefault();
        }

        public bool isServiceIntialized(string serviceName)
        {
            errorType.ErrorCode = ErrorCode.SERVICE_NOT_INITIALIZED;
            if(!qutsDevice.IsConnectedToPCAT)
            {
                errorType.ErrorString = "The Service not intialized. Please invoke initializeService & initializeServiceByProtocol for intialize service";
                return false;
            }

            // Service Intialization check
            if (!qutsDevice.IsServiceInitialized(serviceName))
            {
                errorType.ErrorString = "The " + serviceName + " not intialized on the device - " + qutsDevice.Description + ".";
                return false;
            }

            errorType.ErrorCode = ErrorCode.NO_ERROR;
            errorType.ErrorString = string.Empty;

            return true;
        }

        private bool getDeviceByHandle(ref QutsDevice qutsDevice)
        {
            Logger.LogDebug("getDeviceByHandle()");

            errorType.ErrorCode = ErrorCode.NO_ERROR;
            errorType.ErrorString = string.Empty;

            try
            {
                deviceManagerInterface.OnQutsDeviceListRefreshTimer(null);
                
                List<QutsDevice> qutsDevices = DeviceManagerInterface.Devices;

                if (qutsDevices.Count == 0)
                {
                    errorType.ErrorCode = ErrorCode.UNKNOWN_ERROR;
                    errorType.ErrorString = "No devices found.";
                    return false;
                }

                foreach (QutsDevice device in qutsDevices.ToList())
                {
                    if (device.DeviceHandle == deviceHandle)
                    {
                        qutsDevice = device;
                        return true;
                    }
                }

                errorType.ErrorCode = ErrorCode.UNKNOWN_ERROR;
                errorType.ErrorString = string.Format("Unable to find the {0} device.", deviceHandle);
                return false;
            }
            catch (Exception e)
            {
                errorType.ErrorCode = ErrorCode.UNKNOWN_ERROR;
                errorType.ErrorString = string.Format("Unable to find the {0} device with Exception {1}.", deviceHandle, e.Message);
                Logger.LogException(e, errorType.ErrorString);
                return false;
            }
        }
        
        private bool destroyServices()
        {
            Logger.LogDebug("destroyServices()");

            errorType.ErrorCode = ErrorCode.NO_ERROR;
            errorType.ErrorString = string.Empty;

            try
            {
                // Trigger QUTS on device remove event
                deviceManagerInterface.TriggerQutsEvent(QutsRefreshStatus.OnDeviceRemoved,
                    new QutsEventArgs(qutsDevice, QutsRefreshStatus.OnDeviceRemoved, null)
                    );
                
                qutsDevice.IsConnectedToPCAT = false;
                return true;
            }
            catch (Exception ex)
            {
                errorType.ErrorCode = ErrorCode.UNKNOWN_ERROR;
                errorType.ErrorString = "destroyServices throws exception " + ex.Message;
                Logger.LogException(ex, errorType.ErrorString);
                return false;
            }
            finally
            {
                Logger.Stop();                
            }
        }

        private ErrorType initializeServices(long protocolHandle = 0)
        {

            errorType.ErrorCode = ErrorCode.UNKNOWN_ERROR;
            errorType.ErrorString = string.Empty;

            bool adbServiceInitialized = false;
            bool devCfgServiceInitialized = false;
            bool diagServiceInitialized = false;
            bool imgManagementServiceInitialized = false;

            try
            {
                Logger.LogDebug(String.Format("Initializing Factory Service, PH - {0}", protocolHandle));

                if (qutsDevice.IsConnectedToPCAT)
                {
                    errorType.ErrorCode = ErrorCode.SERVICE_INIT_FAILED;
                    errorType.ErrorString = "Factory service already initialized on the device";
                    return errorType;
                }

                if (deviceManagerInterface.Response.ErrorCode != ErrorCode.NO_ERROR)
                {
                    Logger.LogError("DeviceManagerInterface initialization failed. ErrorCode=" + deviceManagerInterface.Response.ErrorCode + " & ErrorString=" + deviceManagerInterface.Response.ErrorString);

                    errorType.ErrorString = deviceManagerInterface.Response.ErrorString;
                    errorType.ErrorCode = deviceManagerInterface.Response.ErrorCode;
                    return errorType;
                }

                if (!getDeviceByHandle(ref qutsDevice))
                {
                    errorType.ErrorCode = ErrorCode.NOT_INITIALIZED;
                    errorType.ErrorString = "Invalid device handle for the device - " + qutsDevice.Description;
                    return errorType;
                }
                qutsDevice.IsConnectedToPCAT = true;


                Logger.LogDebug("Initilizing device services on the device - " + qutsDevice?.Description);


                // Image Management Service
                imgManagementServiceInitialized = qutsDevice.IsServiceInitialized("Image Management Service");
                if (!imgManagementServiceInitialized)
                {
                    if (deviceManagerInterface.WaitForServiceAvailable(qutsDevice, "Image Management Service", 30))
                    {
                        if (!qutsDevice.IsServiceInitialized("Image Management Service"))
                        {
                            errorType.ErrorCode = ErrorCode.SERVICE_NOT_INITIALIZED;
                            errorType.ErrorString = "Image Management Service not initialized on the device - " + qutsDevice.Description;
                        }
                        else
                        {
                            imgManagementServiceInitialized = true;
                        }
                    }
                    else
                    {
                        errorType.ErrorCode = ErrorCode.SERVICE_NOT_INITIALIZED;
                        errorType.ErrorString = "Image Management Service not available on the device - " + qutsDevice.Description;
                    }
                }

                var protocolInfo = qutsDevice.Protocols.Where(p => p.ProtocolType == ProtocolType.Sahara || p.ProtocolType == ProtocolType.Fastboot).FirstOrDefault();

                bool haveBootProtocol = qutsDevice.Protocols.Any(p => p.ProtocolType == ProtocolType.Fastboot || p.ProtocolType == ProtocolType.Sahara);
                if (!haveBootProtocol)
                {
                    // ADB Service
                    adbServiceInitialized = qutsDevice.IsServiceInitialized("ADB Service");
                    if (!adbServiceInitialized)
                    {
                        if (deviceManagerInterface.WaitForServiceAvailable(qutsDevice, "ADB Service", 30))
                        {
                            if (!qutsDevice.IsServiceInitialized("ADB Service"))
                            {
                                errorType.ErrorCode = ErrorCode.SERVICE_NOT_INITIALIZED;
                                errorType.ErrorString = "ADB Service not initialized on the device - " + qutsDevice.Description;
                            }
                            else
                            {
                                adbServiceInitialized = true;
                            }
                        }
                        else
                        {
                            errorType.ErrorCode = ErrorCode.SERVICE_NOT_INITIALIZED;
                            errorType.ErrorString = "ADB Service not available on the device - " + qutsDevice.Description;
                        }
                    }

                    // Device Config Service
                    devCfgServiceInitialized = qutsDevice.IsServiceInitialized("Device Config Service");
                    if (!devCfgServiceInitialized)
                    {
                        if (deviceManagerInterface.WaitForServiceAvailable(qutsDevice, "Device Config Service", 30))
                        {
                            protocolInfo = GetProtocolInfo(qutsDevice, protocolHandle);

                            // Trigger QUTS on device initialized event
                            deviceManagerInterface.TriggerQutsEvent(QutsRefreshStatus.OnDeviceInitialized,
                                new QutsEventArgs(qutsDevice, QutsRefreshStatus.OnDeviceAdded, protocolInfo));

                            if (!deviceManagerInterface.WaitForServiceIntialized(qutsDevice, "Device Config Service", 30))
                            {
                                errorType.ErrorCode = ErrorCode.SERVICE_NOT_INITIALIZED;
                                errorType.ErrorString = "Device Config Service not initialized on the device - " + qutsDevice.Description;
                            }
                            else
                            {
                                devCfgServiceInitialized = true;
                            }
                        }
                        else
                        {
                            errorType.ErrorCode = ErrorCode.SERVICE_NOT_INITIALIZED;
                            errorType.ErrorString = "Device Config Service not available on the device - " + qutsDevice.Description;
                        }
                    }

                    // Diag Service
                    diagServiceInitialized = qutsDevice.IsServiceInitialized("Diag Service");
                    if (!diagServiceInitialized)
                    {
                        if (deviceManagerInterface.WaitForServiceAvailable(qutsDevice, "Diag Service", 30))
                        {
                            protocolInfo = GetProtocolInfo(qutsDevice, protocolHandle);

                            // Trigger QUTS on device initialized event
                            deviceManagerInterface.TriggerQutsEvent(QutsRefreshStatus.OnDeviceInitialized,
                                new QutsEventArgs(qutsDevice, QutsRefreshStatus.OnDeviceAdded, protocolInfo));

                            if (!deviceManagerInterface.WaitForServiceIntialized(qutsDevice, "Diag Service", 30))
                            {
                                errorType.ErrorCode = ErrorCode.SERVICE_NOT_INITIALIZED;
                                errorType.ErrorString = "Diag Service not initialized on the device - " + qutsDevice.Description;
                            }
                            else
                            {
                                diagServiceInitialized = true;
                            }
                        }
                        else
                        {
                            errorType.ErrorCode = ErrorCode.SERVICE_NOT_INITIALIZED;
                            errorType.ErrorString = "Diag Service not available on the device - " + qutsDevice.Description;
                        }
                    }
                }

                Logger.LogDebug(String.Format("Service Initialization Status, ADB Service - {0},  Diag Service - {1},  Device Config Service - {2},  Image Management Service - {3}",
                    adbServiceInitialized, diagServiceInitialized, devCfgServiceInitialized, imgManagementServiceInitialized));

                if (adbServiceInitialized | diagServiceInitialized | devCfgServiceInitialized | imgManagementServiceInitialized)
                {
                    errorType.ErrorCode = ErrorCode.NO_ERROR;
                    errorType.ErrorString = "Factory service initialized successfully on the device - " + qutsDevice.Description;
                }
            }
            catch (Exception ex)
            {
                errorType.ErrorCode = ErrorCode.UNKNOWN_ERROR;
                errorType.ErrorString = "Failed to initialize factory service - " + ex.Message;
                Logger.LogException(ex);
            }

            return errorType;
        }

        private List<FactoryService.SimlockDataConfiguration> getSimlockDataConfigurations(List<Talvavan.PCATApp.ServiceProgramming.SimlockDataConfiguration> simlockDataConfigurations)
        {
            Logger.LogDebug("getSimlockDataConfiguration()");

            List<FactoryService.SimlockDataConfiguration> ftSimlockDataConfigurations = new List<FactoryService.SimlockDataConfiguration>();
            try
            {
                foreach (var item in simlockDataConfigurations)
                {
                    FactoryService.SimlockDataConfiguration Obj = new FactoryService.SimlockDataConfiguration();
                    Obj.EhplmnMcc = item.EhplmnMcc;
                    Obj.EhplmnMnc = item.EhplmnMnc;
                    Obj.Irmcode = item.Irmcode;
                    Obj.Mcc = item.Mcc;
                    Obj.Mnc = item.Mnc;
                    Obj.Msin = item.Msin;
                    Obj.Imsi6 = item.Imsi6;
                    Obj.Imsi7 = item.Imsi7;
                    Obj.Spn = item.Spn;
                    Obj.Iccid = item.Iccid;
                    if (item.Gid1 != null)
                    {
                        Obj.Gid1List = new List<sbyte>();
                        foreach (byte byte1 in item.Gid1)
                        {
                            Obj.Gid1List.Add((sbyte)byte1);
                        }
                    }
                    if (item.Gid2 != null)
                    {
                        Obj.Gid2List = new List<sbyte>();
                        foreach (byte byte1 in item.Gid2)
                        {
                            Obj.Gid2List.Add((sbyte)byte1);
                        }
                    }
                    ftSimlockDataConfigurations.Add(Obj);
                }
            }
            catch (Exception e1)
            {
                Logger.LogException(e1, "getSimlockDataConfiguration throws exception " + e1.Message);
            }
            return ftSimlockDataConfigurations;
        }

        private ProtocolInfo GetProtocolInfo(QutsDevice qutsDevice, long protocolHandle, ProtocolType protocolType = ProtocolType.DMSS)
        {
            ProtocolInfo protocolInfo = null;
            if (protocolHandle == 0)
            {
                // Find DM protocol info
                if (qutsDevice.IsFusion)
                {
                    foreach (var protocol in qutsDevice.Protocols.ToList())
                    {
                        if (protocol.ProtocolType == protocolType)
                        {
                            if (!String.IsNullOrWhiteSpace(protocol.Description) &&
                                (protocol.Description.ToUpper().Contains("MDM") ||
                                protocol.Description.ToUpper().Contains("SDX") ||
                                protocol.Description.ToUpper().Contains("SURF")))
                            {
                                protocolInfo = protocol;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    protocolInfo = qutsDevice.Protocols.Where(p => p.ProtocolType == protocolType).FirstOrDefault();
                }
            }
            else
            {
                protocolInfo = qutsDevice.Protocols.Where(p => p.ProtocolHandle == protocolHandle).FirstOrDefault();
            }

            return protocolInfo;
        }

        private List<SimlockDataConfigurationExt> getSimlockDataConfigurationExts(List<Talvavan.PCATApp.ServiceProgramming.SimlockDataConfiguration> simlockDataConfigurations)
        {
            Logger.LogDebug("getSimlockDataConfigurationExts()");

            List<SimlockDataConfigurationExt> ftSimlockDataConfigurations = new List<SimlockDataConfigurationExt>();
            try
            {
                foreach (var item in simlockDataConfigurations)
                {
                    SimlockDataConfigurationExt Obj = new SimlockDataConfigurationExt();
                    Obj.SimlockType = (SimlockType)item.typeList;
                    Obj.EhplmnMcc = item.EhplmnMcc;
                    Obj.EhplmnMnc = item.EhplmnMnc;
                    Obj.Irmcode = item.Irmcode;
                    Obj.Mcc = item.Mcc;
                    Obj.Mnc = item.Mnc;
                    Obj.Msin = item.Msin;
                    Obj.Imsi6 = item.Imsi6;
                    Obj.Imsi7 = item.Imsi7;
                    Obj.Spn = item.Spn;
                    Obj.Iccid = item.Iccid;
                    if (item.Gid1 != null)
                    {
                        Obj.Gid1List = new List<sbyte>();
                        foreach (byte byte1 in item.Gid1)
                        {
                            Obj.Gid1List.Add((sbyte)byte1);
                        }
                    }
                    if (item.Gid2 != null)
                    {
                        Obj.Gid2List = new List<sbyte>();
                        foreach (byte byte1 in item.Gid2)
                        {
                            Obj.Gid2List.Add((sbyte)byte1);
                        }
                    }
                    ftSimlockDataConfigurations.Add(Obj);
                }
            }
            catch (Exception e1)
            {
                Logger.LogException(e1, "getSimlockDataConfigurationExts throws exception " + e1.Message);
            }
            return ftSimlockDataConfigurations;
        }

        private List<Talvavan.PCATApp.ServiceProgramming.SimlockDataConfiguration> getSimlockDataConfigurations(List<FactoryService.SimlockDataConfiguration> ftSimlockDataConfigurations)
        {
            Logger.LogDebug("getSimlockDataConfiguration()");

            List<Talvavan.PCATApp.ServiceProgramming.SimlockDataConfiguration> simlockDataConfigurations = new List<Talvavan.PCATApp.ServiceProgramming.SimlockDataConfiguration>();
            try
            {
                foreach (var item in ftSimlockDataConfigurations)
                {
                    Talvavan.PCATApp.ServiceProgramming.SimlockDataConfiguration Obj = new Talvavan.PCATApp.ServiceProgramming.SimlockDataConfiguration();
                    Obj.EhplmnMcc = item.EhplmnMcc;
                    Obj.EhplmnMnc = item.EhplmnMnc;
                    Obj.Irmcode = item.Irmcode;
                    Obj.Mcc = item.Mcc;
                    Obj.Mnc = item.Mnc;
                    Obj.Msin = item.Msin;
                    Obj.Imsi6 = item.Imsi6;
                    Obj.Imsi7 = item.Imsi7;
                    Obj.Spn = item.Spn;
                    Obj.Iccid = item.Iccid;
                    if (item.Gid1List != null)
                    {
                        Obj.Gid1 = item.Gid1List.Select(value => (byte)value).ToArray();
                    }
                    if (item.Gid2List != null)
                    {
                        Obj.Gid2 = item.Gid2List.Select(value => (byte)value).ToArray();
                    }
                    simlockDataConfigurations.Add(Obj);
                }
            }
            catch (Exception e1)
            {
                Logger.LogException(e1, "getSimlockDataConfiguration throws exception " + e1.Message);
            }
            return simlockDataConfigurations;
        }

        public ErrorType initializeService()
        {
            return initializeServices(0);
        }

        public ErrorType initializeServiceByProtocol(long protocolHandle)
        {
            return initializeServices(protocolHandle);
        }

        public ErrorType destroyService()
        {
            Logger.LogDebug("destroyService()");

            errorType.ErrorCode = ErrorCode.NO_ERROR;
            errorType.ErrorString = string.Empty;

            try
            {
                if(!qutsDevice.IsConnectedToPCAT)
                {
                    errorType.ErrorCode = ErrorCode.SERVICE_NOT_INITIALIZED;
                    errorType.ErrorString = "The Service not intialized. Please invoke initializeService & initializeServiceByProtocol for intialize service";
                    return errorType;
                }

                destroyServices();
            }
            catch (Exception ex)
            {
                errorType.ErrorCode = ErrorCode.UNKNOWN_ERROR;
                errorType.ErrorString = "destroyService throws exception " + ex.Message;
                Logger.LogException(ex, errorType.ErrorString);
            }

            return errorType;
        }

        public string getEsn(SubscriptionType subType)
        {
            Logger.LogDebug("getEsn()");

            string esn = string.Empty;
            errorType.ErrorString = string.Empty;
            errorType.ErrorCode = ErrorCode.NO_ERROR;

            try
            {
                // Device Config Service Intialization check
                if(!isServiceIntialized("Device Config Service"))
                {
                    return string.Empty;
                }

                Logger.LogDebug("SubscriptionType=" + subType);

                if (subType == SubscriptionType.SUBSCRIPTION_1)
                {
                    esn = serviceProgrammingCore.GetElectronicSerialNumber(SubscriptionIds.SUBSCRIPTION_1);
                }
                else if (subType == SubscriptionType.SUBSCRIPTION_2)
                {
                    esn = serviceProgrammingCore.GetElectronicSerialNumber(SubscriptionIds.SUBSCRIPTION_2);
                }

                if (string.IsNullOrEmpty(esn))
                {
                    errorType.ErrorCode = ErrorCode.UNKNOWN_ERROR;
                    errorType.ErrorString = serviceProgrammingCore.GetLastErrorMessage();
                    Logger.LogError("The getEsn failed. ErrorCode=" + errorType.ErrorCode + ",  ErrorString=" + errorType.ErrorString);
                }
            }
            catch (Exception ex)
            {
                errorType.ErrorCode = ErrorCode.UNKNOWN_ERROR;
                errorType.ErrorString = "getEsn throws exception " + ex.Message;
                Logger.LogException(ex, errorType.ErrorString);
            }

            return esn;
        }

        public ImeiResponse getImei(SubscriptionType subType)
        {
            Logger.LogDebug("getImei()");

            ImeiResponse imeiResponse = new ImeiResponse();

            errorType.ErrorCode = ErrorCode.NO_ERROR;
            errorType.ErrorString = string.Empty;

            try
            {
                // Device Config Service Intialization check
                if (!isServiceIntialized("Device Config Service"))
                {
                    imeiResponse.ErrorType = errorType;
                    return imeiResponse;
                }

                Logger.LogDebug("SubscriptionType=" + subType);

                ImeiInfo imei = new ImeiInfo();
                if (subType == SubscriptionType.SUBSCRIPTION_1)
                {
                    imei = serviceProgrammingCore.GetIMEI(SubscriptionIds.SUBSCRIPTION_1);
                }
                else if (subType == SubscriptionType.SUBSCRIPTION_2)
                {
                    imei = serviceProgrammingCore.GetIMEI(SubscriptionIds.SUBSCRIPTION_2);
                }

                if (imei.IsSuccess)
                {
                    imeiResponse.Tac = imei.TAC;
                    imeiResponse.Fac = imei.FAC;
                    imeiResponse.Snr = imei.SNR;
                    imeiResponse.Svn = imei.SVN;
                    imeiResponse.Imei = imei.TAC.Trim() + imei.FAC.Trim() + imei.SNR.Trim() + imei.SVN.Trim();
                    imeiResponse.ErrorType = errorType;
                }
                else
                {
                    errorType.ErrorCode = serviceProgrammingCore.GetLastError();
                    errorType.ErrorString = serviceProgrammingCore.GetLastErrorMessage();
                    imeiResponse.ErrorType = errorType;
                    Logger.LogError("The getImei failed. ErrorCode=" + errorType.ErrorCode + ",  ErrorString=" + errorType.ErrorString);
                }
            }
            catch (Exception ex)
            {
                errorType.ErrorCode = ErrorCode.UNKNOWN_ERROR;
                errorType.ErrorString = "getImei throws exception " + ex.Message;
                imeiResponse.ErrorType = errorType;
                Logger.LogException(ex, errorType.ErrorString);
            }

            return imeiResponse;
        }

        /// <summary>
        /// Runs a request once the services it needs are initialized, and sets errorType on every path: a failed
        /// request leaves its reason in errorType (requestFailed), or else in the service programming core.
        /// </summary>
        private bool serviceRequest(string methodName, Func<bool> request, params string[] serviceNames)
        {
            Logger.LogDebug(methodName + "()");

            errorType.ErrorCode = ErrorCode.NO_ERROR;
            errorType.ErrorString = string.Empty;

            try
            {
                // Service Intialization check
                if (serviceNames.Any(name => !isServiceIntialized(name)))
                {
                    return false;
                }

                if (!request())
                {
                    if (errorType.ErrorCode == ErrorCode.NO_ERROR)
                    {
                        errorType.ErrorCode = serviceProgrammingCore.GetLastError();
                        errorType.ErrorString = serviceProgrammingCore.GetLastErrorMessage();
                    }
                    Logger.LogError("The " + methodName + " failed. ErrorCode=" + errorType.ErrorCode + ",  ErrorString=" + errorType.ErrorString);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                errorType.ErrorCode = ErrorCode.UNKNOWN_ERROR;
                errorType.ErrorString = methodName + " throws exception " + ex.Message;
                Logger.LogException(ex, errorType.ErrorString);
                return false;
            }
        }

        public ErrorType setImei(SubscriptionType subType, string imei)
        {
            serviceRequest("setImei", () => serviceProgrammingCore.SetIMEI(getSubscriptionId(subType), imei), "Device Config Service");
            return errorType;
        }

        public MeidResponse getMeid(SubscriptionType subType)
        {
            string meid = string.Empty;
            serviceRequest("getMeid", () => !string.IsNullOrEmpty(meid = serviceProgrammingCore.GetMEID(getSubscriptionId(subType))), "Device Config Service");
            return new MeidResponse { ErrorType = errorType, Meid = meid };
        }

        public ErrorType setMeid(SubscriptionType subType, string meid)
        {
            serviceRequest("setMeid", () => serviceProgrammingCore.SetMEID(getSubscriptionId(subType), meid), "Device Config Service");
            return errorType;
        }

        public OperatingMode getOperatingMode()
        {
            int operatingMode = 0;
            serviceRequest("getOperatingMode", () => serviceProgrammingCore.GetOperatingMode(out operatingMode), "Diag Service");
            return (OperatingMode)operatingMode;
        }

        public ErrorType setOperatingMode(OperatingMode operatingMode)
        {
            serviceRequest("setOperatingMode", () => serviceProgrammingCore.SetOperatingMode((int)operatingMode), "Diag Service");
            return errorType;
        }

        public bool validateSpc(string spc)
        {
            return serviceRequest("validateSpc", () => serviceProgrammingCore.ValidateSpc(spc), "Diag Service");
        }

        public ErrorType provisionSpc(string currentSpc, string newSpc)
        {
            serviceRequest("provisionSpc", () => serviceProgrammingCore.ProvisionSpc(currentSpc, newSpc), "Diag Service", "Device Config Service");
            return errorType;
        }

        public string prlGetVersion(string prlFilePath)
        {
            string version = string.Empty;
            serviceRequest("prlGetVersion", () => !string.IsNullOrEmpty(version = serviceProgrammingCore.GetPrlVersion(prlFilePath)));
            return version;
        }

        public ErrorType getLastError()
        {
            Logger.LogDebug("getLastError()");

            return errorType;
        }

        private static SubscriptionIds getSubscriptionId(SubscriptionType subType)
        {
            return subType == SubscriptionType.SUBSCRIPTION_2 ? SubscriptionIds.SUBSCRIPTION_2 : SubscriptionIds.SUBSCRIPTION_1;
        }

        private bool requestFailed(string errorString)
        {
            errorType.ErrorCode = ErrorCode.GENERAL_FAILURE;
            errorType.ErrorString = errorString;
            return false;
        }

        public ErrorType wcnssBackupBinFile(WcnssOptions wcnssOptions)
        {
            serviceRequest("wcnssBackupBinFile", () =>
            {
                adbManager.PullFile(qutsDevice, WcnssBinFileDevicePath, wcnssOptions.BinFilePath);
                return true;
            }, "ADB Service");
            return errorType;
        }

        public ErrorType wcnssRestoreBinFile(WcnssOptions wcnssOptions)
        {
            serviceRequest("wcnssRestoreBinFile", () =>
            {
                if (!Utils.IsFileExists(wcnssOptions.BinFilePath))
                {
                    return requestFailed("WCNSS bin file - " + wcnssOptions.BinFilePath + " not exists");
                }
                adbManager.PushFile(qutsDevice, wcnssOptions.BinFilePath, WcnssBinFileDevicePath);
                return true;
            }, "ADB Service");
            return errorType;
        }

        private string pullWcnssBinFile()
        {
            string localFile = Path.Combine(Constants.PcatTempFolder(), "WCNSS_qcom_wlan_nv_" + deviceHandle + ".bin");
            adbManager.PullFile(qutsDevice, WcnssBinFileDevicePath, localFile);
            return localFile;
        }

        public string wcnssReadMacAddress(WcnssOptions wcnssOptions)
        {
            string macAddress = string.Empty;
            serviceRequest("wcnssReadMacAddress", () =>
            {
                byte[] binFile = File.ReadAllBytes(pullWcnssBinFile());
                if (binFile.Length < WcnssMacAddressOffset + 6)
                {
                    return requestFailed("WCNSS bin file on the device - " + qutsDevice.Description + " holds no MAC address");
                }
                macAddress = Utils.BytesToHex(binFile.Skip(WcnssMacAddressOffset).Take(6).ToArray());
                return true;
            }, "ADB Service");
            return macAddress;
        }

        public ErrorType wcnssWriteMacAddress(WcnssOptions wcnssOptions)
        {
            serviceRequest("wcnssWriteMacAddress", () =>
            {
                if (wcnssOptions.MacAddress == null || !System.Text.RegularExpressions.Regex.IsMatch(wcnssOptions.MacAddress, "^[0-9A-Fa-f]{2}([:-]?[0-9A-Fa-f]{2}){5}$"))
                {
                    return requestFailed("Invalid MAC address - " + wcnssOptions.MacAddress + ", a MAC address has 12 hex digits");
                }
                string localFile = pullWcnssBinFile();
                byte[] binFile = File.ReadAllBytes(localFile);
                if (binFile.Length < WcnssMacAddressOffset + 6)
                {
                    Array.Resize(ref binFile, WcnssMacAddressOffset + 6);
                }
                Utils.HexToBytes(wcnssOptions.MacAddress.Replace(":", string.Empty).Replace("-", string.Empty)).CopyTo(binFile, WcnssMacAddressOffset);
                File.WriteAllBytes(localFile, binFile);
                adbManager.PushFile(qutsDevice, localFile, WcnssBinFileDevicePath);
                return true;
            }, "ADB Service");
            return errorType;
        }
    }
}
