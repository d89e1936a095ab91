using System;
using System.Diagnostics;
using Talvavan.Logging;

namespace Talvavan.CommonUtils
{
    public static class CurrentApplication
    {
        public static void GetRuntimeInfo()
        {
            Process process = Process.GetCurrentProcess();
            Logger.LogDebug("********  RUNTIME INFORMATION  ********");
            Logger.LogDebug("[ OS              - " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? ", 64 bit" : ", 32 bit") + " ]");
            Logger.LogDebug("[ Runtime         - " + (Type.GetType("Mono.Runtime") != null ? "Mono " : ".NET Framework ") + Environment.Version + " ]");
            Logger.LogDebug("[ Process         - " + process.ProcessName + ", Id " + process.Id + (Environment.Is64BitProcess ? ", 64 bit" : ", 32 bit") + " ]");
        }
    }
}
