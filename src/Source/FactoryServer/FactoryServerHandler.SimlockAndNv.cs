/*
 * Serves the factory-service calls for SIM lock and NV items. Request options are cast from
 * FactoryService types into PCATApp.ServiceProgramming types and passed to serviceProgrammingCore,
 * or to an NvManager for NV items, and the results are mapped back into response objects. The
 * category-data, XML, serialization and NV methods begin by resetting the shared errorType field
 * and fill it on failure, from the core's last-error state or an exception message. Simlock
 * responses carry two error layers: the general ErrorType, and a SimlockErrorType built from the
 * device's simlock status. The policy, lock, unlock, status and key-generation methods run through
 * serviceRequest instead of handling errors inline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FactoryService;
using Talvavan.Logging;
using Common;
using Talvavan.PCATApp.DeviceConfig;
using Talvavan.PCATApp.DeviceManagerInterface;

namespace Talvavan.FactoryServer
{
    partial class FactoryServerHandler : FactoryService.FactoryService.IAsync, IDisposable
    {
        /// <summary>
        /// Reads the configured codes of one SIM-lock category on one slot from the device. The
        /// response is prefilled for the early-return path: errorType at Success, simlock status at
        /// UNSUPPORTED_TARGET and an empty configuration list. A caller that gets a reply before
        /// the core is asked therefore still receives a list.
        /// </summary>
        public SimlockCategoryDataResponse simlockGetCategoryData(SimlockOptions simlockOptions)
        {
            Logger.LogDebug("simlockGetCategoryData()");

            // Reset first because errorType is a field shared across calls; without this, a
            // previous call's failure would travel back with this response.
            errorType.ErrorCode = ErrorCode.Success;
            errorType.ErrorString = String.Empty;

            SimlockErrorType simlockErrorType = new FactoryService.SimlockErrorType();
            // UNSUPPORTED_TARGET is the simlock status reported when the Diag Service check fails,
            // since the device is then never asked.
            simlockErrorType.ErrorCode = SimlockStatus.UNSUPPORTED_TARGET;
            simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(PCATApp.ServiceProgramming.SimlockStatus.UNSUPPORTED_TARGET);

            SimlockCategoryDataResponse simlockCategoryDataResponse = new FactoryService.SimlockCategoryDataResponse();
            simlockCategoryDataResponse.ErrorType = errorType;
            simlockCategoryDataResponse.SimlockErrorType = simlockErrorType;
            simlockCategoryDataResponse.SimlockDataConfigurations = new List<SimlockDataConfiguration>();

            try
            {
                // Without the Diag Service the call returns at once. The ErrorType is whatever
                // errorType holds after the check, and the simlock layer keeps UNSUPPORTED_TARGET.
                if (!isServiceIntialized("Diag Service"))
                {
                    simlockCategoryDataResponse.ErrorType = errorType;
                    return simlockCategoryDataResponse;
                }

                // These casts keep the numeric value, so the FactoryService SimlockSlot and
                // SimlockCategory enums must number their members the same as the
                // PCATApp.ServiceProgramming enums. A slot sent as 1 reaches the core as whichever
                // PCATApp slot is 1.
                PCATApp.ServiceProgramming.SimlockSlot slotId = (PCATApp.ServiceProgramming.SimlockSlot)simlockOptions.SimlockSlot;
                PCATApp.ServiceProgramming.SimlockCategory category = (PCATApp.ServiceProgramming.SimlockCategory)simlockOptions.SimlockCategory;
                // This seed is overwritten by the out argument of the core call below.
                PCATApp.ServiceProgramming.SimlockStatus simlockStatus = PCATApp.ServiceProgramming.SimlockStatus.UNSUPPORTED_TARGET;
                Logger.LogDebug("SimlockSlot=" + simlockOptions.SimlockSlot + " & SimlockCategory=" + simlockOptions.SimlockCategory);

                List<PCATApp.ServiceProgramming.SimlockDataConfiguration> simlockDataConfigurations;
                if (!serviceProgrammingCore.Simlock_GetCategoryData(slotId, category, out simlockDataConfigurations, out simlockStatus))
                {
                    // On failure both layers are filled. The general code and message come from
                    // the core's last-error state. The simlock code comes from the status the
                    // device returned, with its text looked up by Simlock_GetErrorString.
                    errorType.ErrorCode = serviceProgrammingCore.GetLastError();
                    errorType.ErrorString = serviceProgrammingCore.GetLastErrorMessage();

                    simlockErrorType.ErrorCode = (FactoryService.SimlockStatus)simlockStatus;
                    simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(simlockStatus);

                    simlockCategoryDataResponse.ErrorType = errorType;
                    simlockCategoryDataResponse.SimlockErrorType = simlockErrorType;

                    Logger.LogError("The simlockGetCategoryData failed. ErrorCode=" + errorType.ErrorCode +
                                    ",  ErrorString=" + errorType.ErrorString + ", Simlock ErrorCode=" + simlockErrorType.ErrorCode +
                                    " & Simlock ErrorString=" + simlockErrorType.ErrorString);
                }
                else
                {
                    // The device status is copied on success too, replacing the UNSUPPORTED_TARGET
                    // seed.
                    simlockErrorType.ErrorCode = (FactoryService.SimlockStatus)simlockStatus;
                    simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(simlockStatus);
                    simlockCategoryDataResponse.SimlockErrorType = simlockErrorType;

                    // This getSimlockDataConfigurations overload takes the core's list and yields
                    // FactoryService items; simlockSerializeDataConfigurations uses the overload
                    // that goes the other way.
                    simlockCategoryDataResponse.SimlockDataConfigurations = getSimlockDataConfigurations(simlockDataConfigurations);
                }
            }

            catch (Exception ex)
            {
                // An exception turns into ErrorCode.Exception with its message. The simlock layer
                // keeps its last value: UNSUPPORTED_TARGET, or a status already received.
                errorType.ErrorCode = ErrorCode.Exception;
                errorType.ErrorString = "simlockGetCategoryData throws exception " + ex.Message;
                simlockCategoryDataResponse.ErrorType = errorType;

                Logger.LogException(ex, errorType.ErrorString);
            }

            return simlockCategoryDataResponse;
        }

        /// <summary>
        /// Same flow as simlockGetCategoryData, but it calls Simlock_GetCategoryDataExt and
        /// converts the result through getSimlockDataConfigurationExts into
        /// SimlockDataConfigurationExt items. Here the simlock layer is seeded with
        /// SIMLOCK_SUCCESS, not UNSUPPORTED_TARGET, and keeps that value unless the core call
        /// returns a status.
        /// </summary>
        public SimlockCategoryDataExtResponse simlockGetCategoryDataExt(SimlockOptions simlockOptions)
        {
            Logger.LogDebug("simlockGetCategoryDataExt()");

            errorType.ErrorCode = ErrorCode.Success;
            errorType.ErrorString = String.Empty;

            SimlockErrorType simlockErrorType = new SimlockErrorType();
            simlockErrorType.ErrorCode = SimlockStatus.SIMLOCK_SUCCESS;
            simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(PCATApp.ServiceProgramming.SimlockStatus.SIMLOCK_SUCCESS);

            SimlockCategoryDataExtResponse simlockCategoryDataExtResponse = new SimlockCategoryDataExtResponse();
            simlockCategoryDataExtResponse.ErrorType = errorType;
            simlockCategoryDataExtResponse.SimlockErrorType = simlockErrorType;
            simlockCategoryDataExtResponse.SimlockDataConfigurationExts = new List<SimlockDataConfigurationExt>();

            try
            {
                if (!isServiceIntialized("Diag Service"))
                {
                    simlockCategoryDataExtResponse.ErrorType = errorType;
                    return simlockCategoryDataExtResponse;
                }

                PCATApp.ServiceProgramming.SimlockSlot slotId = (PCATApp.ServiceProgramming.SimlockSlot)simlockOptions.SimlockSlot;
                PCATApp.ServiceProgramming.SimlockCategory category = (PCATApp.ServiceProgramming.SimlockCategory)simlockOptions.SimlockCategory;
                PCATApp.ServiceProgramming.SimlockStatus simlockStatus = PCATApp.ServiceProgramming.SimlockStatus.UNSUPPORTED_TARGET;
                Logger.LogDebug("SimlockSlot=" + simlockOptions.SimlockSlot + " & SimlockCategory=" + simlockOptions.SimlockCategory);

                List<PCATApp.ServiceProgramming.SimlockDataConfiguration> simlockDataConfigurations;
                // The Ext call still yields PCATApp SimlockDataConfiguration items; only the
                // conversion at the end produces the extended type.
                if (!serviceProgrammingCore.Simlock_GetCategoryDataExt(slotId, category, out simlockDataConfigurations, out simlockStatus))
                {
                    errorType.ErrorCode = serviceProgrammingCore.GetLastError();
                    errorType.ErrorString = serviceProgrammingCore.GetLastErrorMessage();

                    simlockErrorType.ErrorCode = (FactoryService.SimlockStatus)simlockStatus;
                    simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(simlockStatus);

                    simlockCategoryDataExtResponse.ErrorType = errorType;
                    simlockCategoryDataExtResponse.SimlockErrorType = simlockErrorType;

                    Logger.LogError("The simlockGetCategoryDataExt failed. ErrorCode=" + errorType.ErrorCode +
                                    ",  ErrorString=" + errorType.ErrorString + ", Simlock ErrorCode=" + simlockErrorType.ErrorCode +
                                    " & Simlock ErrorString=" + simlockErrorType.ErrorString);
                }
                else
                {
                    simlockErrorType.ErrorCode = (FactoryService.SimlockStatus)simlockStatus;
                    simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(simlockStatus);
                    simlockCategoryDataExtResponse.SimlockErrorType = simlockErrorType;

                    simlockCategoryDataExtResponse.SimlockDataConfigurationExts = getSimlockDataConfigurationExts(simlockDataConfigurations);
                }
            }

            catch (Exception ex)
            {
                errorType.ErrorCode = ErrorCode.Exception;
                errorType.ErrorString = "simlockGetCategoryDataExt throws exception " + ex.Message;
                simlockCategoryDataExtResponse.ErrorType = errorType;

                Logger.LogException(ex, errorType.ErrorString);
            }

            return simlockCategoryDataExtResponse;
        }
        /// <summary>
        /// Asks the core to write a file of simlock categories at filePath and returns the
        /// errorType field. No service check is made first. The success branch returns the same
        /// field the final return would, so both paths give the caller the same object.
        /// </summary>
        public ErrorType simlockCreateXmlFile(string filePath)
        {
            Logger.LogDebug("simlockCreateXmlFile()");

            errorType.ErrorCode = ErrorCode.Success;
            errorType.ErrorString = string.Empty;

            try
            {
                Logger.LogDebug("Xml file path=" + filePath);

                if (!serviceProgrammingCore.Simlock_CreateXMLFileSimlockCategories(filePath))
                {
                    errorType.ErrorCode = serviceProgrammingCore.GetLastError();
                    errorType.ErrorString = serviceProgrammingCore.GetLastErrorMessage();

                    Logger.LogError("The simlockCreateXmlFile failed. ErrorCode=" + errorType.ErrorCode +
                                    " &  ErrorString=" + errorType.ErrorString);
                }
                else
                {
                    return errorType;
                }
            }

            catch (Exception ex)
            {
                errorType.ErrorCode = ErrorCode.Exception;
                errorType.ErrorString = "simlockCreateXmlFile throws exception " + ex.Message;

                Logger.LogException(ex, errorType.ErrorString);
            }

            return errorType;
        }

        /// <summary>
        /// Builds simlock configurations for one category from an XML file, passing
        /// SimlockXmlPaired and SimlockXmlValuePriority to the core unchanged apart from the enum
        /// cast. There is no Diag Service check. SimlockDataConfigurations is assigned only on
        /// success; the failure and exception paths leave it as the new response had it.
        /// </summary>
        public SimlockCategoryDataResponse simlockGetDataConfigurationsFromXmlFile(SimlockOptions simlockOptions, String filePath)
        {
            Logger.LogDebug("simlockGetDataConfigurationsFromXmlFile()");

            errorType.ErrorCode = ErrorCode.Success;
            errorType.ErrorString = string.Empty;

            SimlockErrorType simlockErrorType = new FactoryService.SimlockErrorType();
            simlockErrorType.ErrorCode = SimlockStatus.SIMLOCK_SUCCESS;
            simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(PCATApp.ServiceProgramming.SimlockStatus.SIMLOCK_SUCCESS);

            SimlockCategoryDataResponse simlockCategoryDataResponse = new FactoryService.SimlockCategoryDataResponse();
            simlockCategoryDataResponse.ErrorType = errorType;
            simlockCategoryDataResponse.SimlockErrorType = simlockErrorType;

            try
            {
                PCATApp.ServiceProgramming.SimlockCategory category = (PCATApp.ServiceProgramming.SimlockCategory)simlockOptions.SimlockCategory;
                PCATApp.ServiceProgramming.SimlockXmlPaired simlockXmlPaired = (PCATApp.ServiceProgramming.SimlockXmlPaired)simlockOptions.SimlockXmlPaired;
                PCATApp.ServiceProgramming.SimlockXmlValuePriority simlockXmlValuePriority = (PCATApp.ServiceProgramming.SimlockXmlValuePriority)simlockOptions.SimlockXmlValuePriority;
                Logger.LogDebug("SimlockCategory=" + simlockOptions.SimlockCategory + ", SimlockXmlPaired=" + simlockOptions.SimlockXmlPaired +
                                 ", SimlockXmlValuePriority=" + simlockOptions.SimlockXmlValuePriority + " & Xml file path=" + filePath);

                List<PCATApp.ServiceProgramming.SimlockDataConfiguration> simlockDataConfigurations;
                // This core call returns no simlock status, so every failure, and every exception
                // below, is reported as SIMLOCK_INVALID_ARGUMENT whatever its cause.
                if (!serviceProgrammingCore.Simlock_GetDataConfigurationsFromXmlFile(category, simlockXmlValuePriority, simlockXmlPaired, filePath, out simlockDataConfigurations))
                {
                    errorType.ErrorCode = serviceProgrammingCore.GetLastError();
                    errorType.ErrorString = serviceProgrammingCore.GetLastErrorMessage();

                    simlockErrorType.ErrorCode = SimlockStatus.SIMLOCK_INVALID_ARGUMENT;
                    simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(PCATApp.ServiceProgramming.SimlockStatus.SIMLOCK_INVALID_ARGUMENT);
                    simlockCategoryDataResponse.ErrorType = errorType;
                    simlockCategoryDataResponse.SimlockErrorType = simlockErrorType;

                    Logger.LogError("The simlockGetDataConfigurationsFromXmlFile failed. ErrorCode=" + errorType.ErrorCode +
                                    ",  ErrorString=" + errorType.ErrorString + ", Simlock ErrorCode=" + simlockErrorType.ErrorCode +
                                    " & Simlock ErrorString=" + simlockErrorType.ErrorString);
                }
                else
                {
                    // The SIMLOCK_SUCCESS seed stands as the simlock result.
                    simlockCategoryDataResponse.SimlockErrorType = simlockErrorType;
                    simlockCategoryDataResponse.SimlockDataConfigurations = getSimlockDataConfigurations(simlockDataConfigurations);
                }
            }

            catch (Exception ex)
            {
                errorType.ErrorCode = ErrorCode.Exception;
                errorType.ErrorString = "simlockGetDataConfigurationsFromXmlFile throws exception " + ex.Message;
                simlockErrorType.ErrorCode = SimlockStatus.SIMLOCK_INVALID_ARGUMENT;
                simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(PCATApp.ServiceProgramming.SimlockStatus.SIMLOCK_INVALID_ARGUMENT);
                simlockCategoryDataResponse.ErrorType = errorType;
                simlockCategoryDataResponse.SimlockErrorType = simlockErrorType;

                Logger.LogException(ex, errorType.ErrorString);
            }

            return simlockCategoryDataResponse;
        }

        /// <summary>
        /// Turns a list of FactoryService configurations into the byte form the core produces for a
        /// category. It returns those bytes as signed values, along with the number of codes.
        /// simlockDeserializeDataConfigurations reverses the step.
        /// </summary>
        public SimlockCategoryDataByteResponse simlockSerializeDataConfigurations(SimlockOptions simlockOptions)
        {
            Logger.LogDebug("simlockSerializeDataConfigurations()");

            errorType.ErrorCode = ErrorCode.Success;
            errorType.ErrorString = string.Empty;

            SimlockErrorType simlockErrorType = new SimlockErrorType();
            simlockErrorType.ErrorCode = SimlockStatus.SIMLOCK_SUCCESS;
            simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(PCATApp.ServiceProgramming.SimlockStatus.SIMLOCK_SUCCESS);

            SimlockCategoryDataByteResponse simlockCategoryDataRawResponse = new FactoryService.SimlockCategoryDataByteResponse();
            simlockCategoryDataRawResponse.ErrorType = errorType;
            simlockCategoryDataRawResponse.SimlockErrorType = simlockErrorType;
            simlockCategoryDataRawResponse.SimlockDataByteConfigurations = new List<SByte>();

            try
            {
                PCATApp.ServiceProgramming.SimlockCategory category = (PCATApp.ServiceProgramming.SimlockCategory)simlockOptions.SimlockCategory;
                PCATApp.ServiceProgramming.SimlockStatus simlockStatus = PCATApp.ServiceProgramming.SimlockStatus.UNSUPPORTED_TARGET;
                // A null SimlockDataConfigurations fails here or in the Count read of the log line
                // below, and either way ends in the catch block.
                List<PCATApp.ServiceProgramming.SimlockDataConfiguration> simlockDataConfigurations =
                            getSimlockDataConfigurations(simlockOptions.SimlockDataConfigurations);
                Logger.LogDebug(String.Format("SimlockCategory={0} & SimlockDataConfigurations={1} ", simlockOptions.SimlockCategory, simlockOptions.SimlockDataConfigurations.Count));

                List<Byte> simlockDataByteConfigurations = new List<Byte>();
                if (!serviceProgrammingCore.Simlock_SerializeDataConfigurations(category, simlockDataConfigurations, out simlockDataByteConfigurations, out simlockStatus))
                {
                    errorType.ErrorCode = serviceProgrammingCore.GetLastError();
                    errorType.ErrorString = serviceProgrammingCore.GetLastErrorMessage();
                    simlockErrorType.ErrorCode = (FactoryService.SimlockStatus)simlockStatus;
                    simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(PCATApp.ServiceProgramming.SimlockStatus.SIMLOCK_INVALID_ARGUMENT);
                    simlockCategoryDataRawResponse.ErrorType = errorType;
                    simlockCategoryDataRawResponse.SimlockErrorType = simlockErrorType;

                    Logger.LogError("The simlockSerializeDataConfigurations failed. ErrorCode=" + errorType.ErrorCode +
                                    ",  ErrorString=" + errorType.ErrorString + ", Simlock ErrorCode=" + simlockErrorType.ErrorCode +
                                    " & Simlock ErrorString=" + simlockErrorType.ErrorString);
                }
                else
                {
                    // Each byte is reinterpreted as sbyte without a range check, so 0 to 127 stay
                    // as they are while 200 becomes -56 and 255 becomes -1. The bits are
                    // unchanged, which lets the deserializer restore them exactly.
                    simlockCategoryDataRawResponse.SimlockDataByteConfigurations = Array.ConvertAll(simlockDataByteConfigurations.ToArray(), b => unchecked((sbyte)b)).ToList();
                    // NumOfCodes is the count of input configurations wrapped into sbyte, so 3
                    // stays 3 and 130 becomes -126. The deserializer casts it back to byte, giving
                    // 130 again, so counts up to 255 survive the round trip, while 300 would
                    // arrive as 44.
                    simlockCategoryDataRawResponse.NumOfCodes = unchecked((sbyte)simlockDataConfigurations.Count);
                }
            }

            catch (Exception ex)
            {
                errorType.ErrorCode = ErrorCode.Exception;
                errorType.ErrorString = "simlockSerializeDataConfigurations throws exception " + ex.Message;
                simlockErrorType.ErrorCode = SimlockStatus.SIMLOCK_INVALID_ARGUMENT;
                simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(PCATApp.ServiceProgramming.SimlockStatus.SIMLOCK_INVALID_ARGUMENT);
                simlockCategoryDataRawResponse.ErrorType = errorType;
                simlockCategoryDataRawResponse.SimlockErrorType = simlockErrorType;

                Logger.LogException(ex, errorType.ErrorString);
            }

            return simlockCategoryDataRawResponse;
        }

        /// <summary>
        /// Reverses simlockSerializeDataConfigurations. The signed bytes and code count are
        /// reinterpreted as unsigned and handed to the core, which parses them into configurations
        /// of the given category. No Diag Service check is made.
        /// </summary>
        public SimlockCategoryDataResponse simlockDeserializeDataConfigurations(SimlockOptions simlockOptions, List<SByte> simlockDataByteConfigurations, SByte numOfCodes)
        {
            Logger.LogDebug("simlockDeserializeDataConfigurations()");

            errorType.ErrorCode = ErrorCode.Success;
            errorType.ErrorString = string.Empty;

            SimlockErrorType simlockErrorType = new SimlockErrorType();
            simlockErrorType.ErrorCode = SimlockStatus.SIMLOCK_SUCCESS;
            simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(PCATApp.ServiceProgramming.SimlockStatus.SIMLOCK_SUCCESS);

            SimlockCategoryDataResponse simlockCategoryDataResponse = new FactoryService.SimlockCategoryDataResponse();
            simlockCategoryDataResponse.ErrorType = errorType;
            simlockCategoryDataResponse.SimlockErrorType = simlockErrorType;

            try
            {
                PCATApp.ServiceProgramming.SimlockCategory category = (PCATApp.ServiceProgramming.SimlockCategory)simlockOptions.SimlockCategory;
                PCATApp.ServiceProgramming.SimlockStatus simlockStatus = PCATApp.ServiceProgramming.SimlockStatus.UNSUPPORTED_TARGET;
                Logger.LogDebug(String.Format("SimlockCategory={0} & number of codes={1} ", simlockOptions.SimlockCategory, numOfCodes));
                // The unchecked cast restores the original bytes: -56 becomes 200 and -1 becomes
                // 255. A null byte list throws on ToArray and ends in the catch block.
                List<Byte> byteConfigList = Array.ConvertAll(simlockDataByteConfigurations.ToArray(), b => unchecked((Byte)b)).ToList();

                List<PCATApp.ServiceProgramming.SimlockDataConfiguration> simlockDataConfigurations;
                // numOfCodes is reinterpreted the same way, so -126 arrives as 130.
                if (!serviceProgrammingCore.Simlock_DeserializeDataConfigurations(category, byteConfigList, unchecked((byte)numOfCodes), out simlockDataConfigurations, out simlockStatus))
                {
                    errorType.ErrorCode = serviceProgrammingCore.GetLastError();
                    errorType.ErrorString = serviceProgrammingCore.GetLastErrorMessage();
                    simlockErrorType.ErrorCode = (FactoryService.SimlockStatus)simlockStatus;
                    simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(PCATApp.ServiceProgramming.SimlockStatus.SIMLOCK_INVALID_ARGUMENT);
                    simlockCategoryDataResponse.ErrorType = errorType;
                    simlockCategoryDataResponse.SimlockErrorType = simlockErrorType;

                    Logger.LogError("The simlockDeserializeDataConfigurations failed. ErrorCode=" + errorType.ErrorCode +
                                    ",  ErrorString=" + errorType.ErrorString + ", Simlock ErrorCode=" + simlockErrorType.ErrorCode +
                                    " & Simlock ErrorString=" + simlockErrorType.ErrorString);
                }
                else
                {
                    // On success the status comes from the device rather than staying at the
                    // SIMLOCK_SUCCESS seed.
                    simlockErrorType.ErrorCode = (FactoryService.SimlockStatus)simlockStatus;
                    simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(simlockStatus);
                    simlockCategoryDataResponse.SimlockErrorType = simlockErrorType;

                    simlockCategoryDataResponse.SimlockDataConfigurations = getSimlockDataConfigurations(simlockDataConfigurations);
                }
            }
            catch (Exception ex)
            {
                errorType.ErrorCode = ErrorCode.Exception;
                errorType.ErrorString = "simlockDeserializeDataConfigurations throws exception " + ex.Message;
                simlockErrorType.ErrorCode = SimlockStatus.SIMLOCK_INVALID_ARGUMENT;
                simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(PCATApp.ServiceProgramming.SimlockStatus.SIMLOCK_INVALID_ARGUMENT);
                simlockCategoryDataResponse.ErrorType = errorType;
                simlockCategoryDataResponse.SimlockErrorType = simlockErrorType;

                Logger.LogException(ex, errorType.ErrorString);
            }

            return simlockCategoryDataResponse;
        }

        /// <summary>
        /// Writes one NV item through the Device Config Service and returns only the ErrorCode; the
        /// message stays in the errorType field. That field is replaced by a new ErrorType at the
        /// start and at each failure. The steps run in a fixed order: service check, lookup in the
        /// NV database, parsing of valueJson, then the write. The first failing step ends the call.
        /// </summary>
        public ErrorCode setNvItem(string nvItemNameOrId, string valueJson, SubscriptionId subscriptionId)
        {
            errorType = new ErrorType(ErrorCode.Failure, string.Empty);

            try
            {
                // Surrounding whitespace is removed before lookup and logging. A null name throws
                // here and is reported as UnableToSetNV.
                nvItemNameOrId = nvItemNameOrId.Trim();
                Logger.LogInfo(string.Format("Setting NV item - {0}, Subscription Id - {1}, ValueJson - {2}",
                                            nvItemNameOrId, subscriptionId, valueJson));

                if (!isServiceIntialized("Device Config Service"))
                {
                    Logger.LogError(string.Format("Device - {0}, {1}, {2} not initialized on the device", qutsDevice?.Description, qutsDevice?.DeviceHandle, "Device Config Service"));
                    errorType = new ErrorType(ErrorCode.ServiceNotInitialized, "Device Config Service not initialized on the device");
                    return errorType.ErrorCode;
                }

                // The manager is built per call from the name or id, the JSON, the subscription
                // and devConfigService. The three checks and actions below are made on this one
                // instance, in order.
                NvManager nvManager = new NvManager(nvItemNameOrId, valueJson, subscriptionId, devConfigService);

                if (!nvManager.IsExistsInDB())
                {
                    Logger.LogError("Invalid NV item - " + nvItemNameOrId + ", not exists in NV DB");
                    errorType = new ErrorType(ErrorCode.InvalidNVItem, "Invalid NV item - " + nvItemNameOrId + ", not exists in NV DB");
                    return errorType.ErrorCode;
                }

                string error = string.Empty;
                // Parse and write failures both report InvalidNVItem, so the code alone does not
                // tell which step failed; the ErrorString does.
                if (!nvManager.ParseValueJson(out error))
                {
                    Logger.LogError("Failed to parse NV item - " + nvItemNameOrId + ", Error - " + error);
                    errorType = new ErrorType(ErrorCode.InvalidNVItem, "Failed to parse NV item - " + nvItemNameOrId + ", Error - " + error);
                    return errorType.ErrorCode;
                }

                error = string.Empty;
                if (!nvManager.SetNvItem(out error))
                {
                    Logger.LogError("Failed to set NV item - " + nvItemNameOrId + ", Error - " + error);
                    errorType = new ErrorType(ErrorCode.InvalidNVItem, "Failed to set NV item - " + nvItemNameOrId + ", Error - " + error);
                    return errorType.ErrorCode;
                }

                // On success ErrorString takes whatever text SetNvItem put in error, which may be
                // empty.
                errorType.ErrorCode = ErrorCode.Success;
                errorType.ErrorString = error;
            }
            catch (Exception ex)
            {
                // Any exception in the steps above, including one from the manager, maps to
                // UnableToSetNV with the exception message.
                errorType = new ErrorType(ErrorCode.UnableToSetNV, ex.Message);
                Logger.LogException(ex, errorType.ErrorString);
            }

            return errorType.ErrorCode;
        }

        /// <summary>
        /// Shape of a core simlock call that reports the device status through an out parameter. A
        /// lambda with an out parameter must spell out its type, which is why the callers write the
        /// PCATApp.ServiceProgramming.SimlockStatus parameter in full.
        /// </summary>
        private delegate bool SimlockRequest(out PCATApp.ServiceProgramming.SimlockStatus simlockStatus);

        /// <summary>
        /// Runs a SIM-lock request on the phone through the Diag Service, with SimlockErrorType from its status.
        /// </summary>
        private SimlockCommonResponse simlockRequest(string methodName, SimlockRequest request)
        {
            // This seed is the status reported if serviceRequest never runs the lambda.
            PCATApp.ServiceProgramming.SimlockStatus simlockStatus = PCATApp.ServiceProgramming.SimlockStatus.UNSUPPORTED_TARGET;
            // The lambda writes the status into this captured local, so it can be read after
            // serviceRequest returns. The bool from the core call is the lambda's result.
            serviceRequest(methodName, () => request(out simlockStatus), "Diag Service");

            SimlockErrorType simlockErrorType = new SimlockErrorType();
            simlockErrorType.ErrorCode = (FactoryService.SimlockStatus)simlockStatus;
            simlockErrorType.ErrorString = serviceProgrammingCore.Simlock_GetErrorString(simlockStatus);
            // ErrorType is the errorType field as it stands after serviceRequest returns; this
            // method does not write that field itself.
            return new SimlockCommonResponse { ErrorType = errorType, SimlockErrorType = simlockErrorType };
        }

        /// <summary>
        /// Sets the slot and subscription policies; both options are cast to the PCATApp enums by
        /// numeric value.
        /// </summary>
        public SimlockCommonResponse simlockSetPolicy(SimlockOptions simlockOptions)
        {
            return simlockRequest("simlockSetPolicy", (out PCATApp.ServiceProgramming.SimlockStatus simlockStatus) =>
                serviceProgrammingCore.Simlock_SetPolicy((PCATApp.ServiceProgramming.SimlockSlotPolicy)simlockOptions.SlotPolicy,
                    (PCATApp.ServiceProgramming.SimlockSubscriptionPolicy)simlockOptions.SubscriptionPolicy, out simlockStatus));
        }

        /// <summary>
        /// Locks a category with a plain key: Ck is passed, the hck and salt arguments are null and
        /// iterations is 0. A null configuration list is replaced by an empty one before
        /// conversion.
        /// </summary>
        public SimlockCommonResponse simlockCkLock(SimlockOptions simlockOptions)
        {
            return simlockRequest("simlockCkLock", (out PCATApp.ServiceProgramming.SimlockStatus simlockStatus) =>
                serviceProgrammingCore.Simlock_Lock((PCATApp.ServiceProgramming.SimlockSlot)simlockOptions.SimlockSlot,
                    (PCATApp.ServiceProgramming.SimlockCategory)simlockOptions.SimlockCategory,
                    getSimlockDataConfigurations(simlockOptions.SimlockDataConfigurations ?? new List<SimlockDataConfiguration>()),
                    simlockOptions.Ck, null, null, 0, simlockOptions.NumRetries, out simlockStatus));
        }

        /// <summary>
        /// Passes slot, category, the converted codes (empty when none are given) and Ck to
        /// Simlock_AddLockCodesCk rather than Simlock_Lock.
        /// </summary>
        public SimlockCommonResponse simlockAddLockCodesCK(SimlockOptions simlockOptions)
        {
            return simlockRequest("simlockAddLockCodesCK", (out PCATApp.ServiceProgramming.SimlockStatus simlockStatus) =>
                serviceProgrammingCore.Simlock_AddLockCodesCk((PCATApp.ServiceProgramming.SimlockSlot)simlockOptions.SimlockSlot,
                    (PCATApp.ServiceProgramming.SimlockCategory)simlockOptions.SimlockCategory,
                    getSimlockDataConfigurations(simlockOptions.SimlockDataConfigurations ?? new List<SimlockDataConfiguration>()),
                    simlockOptions.Ck, out simlockStatus));
        }

        /// <summary>
        /// Uses the same Simlock_Lock call as simlockCkLock with the key arguments swapped: Ck is
        /// null, and Hck, Salt and Iterations are passed along with NumRetries.
        /// </summary>
        public SimlockCommonResponse simlockHckLock(SimlockOptions simlockOptions)
        {
            return simlockRequest("simlockHckLock", (out PCATApp.ServiceProgramming.SimlockStatus simlockStatus) =>
                serviceProgrammingCore.Simlock_Lock((PCATApp.ServiceProgramming.SimlockSlot)simlockOptions.SimlockSlot,
                    (PCATApp.ServiceProgramming.SimlockCategory)simlockOptions.SimlockCategory,
                    getSimlockDataConfigurations(simlockOptions.SimlockDataConfigurations ?? new List<SimlockDataConfiguration>()),
                    null, simlockOptions.Hck, simlockOptions.Salt, simlockOptions.Iterations, simlockOptions.NumRetries, out simlockStatus));
        }

        /// <summary>
        /// Unlocks a category with Ck and adds the retry count the core reports to the common
        /// response fields.
        /// </summary>
        public SimlockUnlockResponse simlockUnlock(SimlockOptions simlockOptions)
        {
            // This stays 0 if the lambda never runs; otherwise the core's out value, captured by
            // the lambda, replaces it.
            int numRetriesLeft = 0;
            SimlockCommonResponse response = simlockRequest("simlockUnlock", (out PCATApp.ServiceProgramming.SimlockStatus simlockStatus) =>
                serviceProgrammingCore.Simlock_Unlock((PCATApp.ServiceProgramming.SimlockSlot)simlockOptions.SimlockSlot,
                    (PCATApp.ServiceProgramming.SimlockCategory)simlockOptions.SimlockCategory, simlockOptions.Ck, out numRetriesLeft, out simlockStatus));

            SimlockUnlockResponse simlockUnlockResponse = new SimlockUnlockResponse();
            simlockUnlockResponse.ErrorType = response.ErrorType;
            simlockUnlockResponse.SimlockErrorType = response.SimlockErrorType;
            simlockUnlockResponse.NumRetriesLeft = numRetriesLeft;
            return simlockUnlockResponse;
        }

        /// <summary>
        /// Reads the lock state from the core and maps each entry of the returned list to the
        /// FactoryService SimlockCategoryStatus type.
        /// </summary>
        public SimlockLockResponse simlockGetLockStatus()
        {
            // Seeded with an empty list so the Select below has something to enumerate when the
            // lambda does not run; the core's out list replaces it otherwise.
            List<PCATApp.ServiceProgramming.SimlockCategoryStatus> categoryStatuses = new List<PCATApp.ServiceProgramming.SimlockCategoryStatus>();
            SimlockCommonResponse response = simlockRequest("simlockGetLockStatus", (out PCATApp.ServiceProgramming.SimlockStatus simlockStatus) =>
                serviceProgrammingCore.Simlock_GetLockStatus(out categoryStatuses, out simlockStatus));

            SimlockLockResponse simlockLockResponse = new SimlockLockResponse();
            simlockLockResponse.ErrorType = response.ErrorType;
            simlockLockResponse.SimlockErrorType = response.SimlockErrorType;
            // Slot and category are cast by numeric value; IsLocked and NumRetriesLeft are copied
            // as they are.
            simlockLockResponse.CategoryStatuses = categoryStatuses.Select(s => new SimlockCategoryStatus
            {
                SimlockSlot = (SimlockSlot)s.Slot,
                SimlockCategory = (SimlockCategory)s.Category,
                IsLocked = s.IsLocked,
                NumRetriesLeft = s.NumRetriesLeft
            }).ToList();
            return simlockLockResponse;
        }

        /// <summary>
        /// Returns the salt string the core generates. The assignment happens inside the lambda,
        /// whose result is true only for a non-empty string. The caller learns of failure only from
        /// an empty or null return.
        /// </summary>
        public string simlockGenerateRandomSaltData()
        {
            string salt = string.Empty;
            serviceRequest("simlockGenerateRandomSaltData", () => !string.IsNullOrEmpty(salt = serviceProgrammingCore.Simlock_GenerateRandomSaltData()));
            return salt;
        }

        /// <summary>
        /// Same pattern for a random Ck; length is handed to the core as the sbyte it arrives as.
        /// </summary>
        public string simlockGenerateRandomCkData(SByte length)
        {
            string ck = string.Empty;
            serviceRequest("simlockGenerateRandomCkData", () => !string.IsNullOrEmpty(ck = serviceProgrammingCore.Simlock_GenerateRandomCkData(length)));
            return ck;
        }

        /// <summary>
        /// Same pattern: the core builds an hck string from the Ck, the salt and the iteration
        /// count. Salt and iteration count are the same kinds of values simlockHckLock passes as
        /// Salt and Iterations.
        /// </summary>
        public string simlockGenerateHckData(string ckData, string saltData, short iterations)
        {
            string hck = string.Empty;
            serviceRequest("simlockGenerateHckData", () => !string.IsNullOrEmpty(hck = serviceProgrammingCore.Simlock_GenerateHckData(ckData, saltData, iterations)));
            return hck;
        }
    }
}
