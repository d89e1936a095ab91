using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using Common;
using Talvavan.CommonUtils;
using Talvavan.Logging;

namespace Talvavan.FactoryServer
{
    enum ServiceType
    {
        DEVICE_MANAGER,
        DIAG,
        DEVICE_CONFIG,
        ADB
    }

    class FactoryServer
    {
        public static void Main(string[] args)
        {
            AssemblyResolver.Initialize();
            ExecuteStartup(args);
        }

        private static void ExecuteStartup(String[] args)
        {
            try
            {
                LicenseManager.InitializeLime(string.Empty, string.Empty);
                AssemblyResolver.Initialize();
                string userName = WindowsIdentity.GetCurrent().Name;
                WindowsIdentity userIdentity = WindowsIdentity.GetCurrent();
                AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
                Logger.Initialize(Process.GetCurrentProcess().ProcessName);
                FactoryServerCli factoryServerCli = new FactoryServerCli(args);
                if (!factoryServerCli.ParseArguments())
                {
                    Logger.LogError("Failed to parse Factory Service arguments");
                    return;
                }

                Talvavan.CommonUtils.CurrentApplication.GetRuntimeInfo();
                Logger.LogDebug("********  FACTORY SERVER ARGUMENTS  ********");
                Logger.LogDebug("[ Service Name    - " + factoryServerCli.ServiceName + " ] ");
                Logger.LogDebug(String.Format("[ Device Handle   - {0} ] ", factoryServerCli.DeviceHandle));
                Logger.LogDebug(String.Format("[ Server Port     - {0} ] ", factoryServerCli.ServerPort));

                FactoryAsyncServer FServer = new FactoryAsyncServer(factoryServerCli);

                if (!FServer.Serve())
                {
                    Logger.LogError("Failed to serve FactoryServer");
                }
                System.Threading.Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null);
            }
            finally
            {
                if (ServerResetEvent != null)
                    ServerResetEvent.Dispose();
                
                 Logger.LogInfo(string.Format("**************** Closing Application Name - {0} , ProcessId = {1} ****************", Process.GetCurrentProcess().ProcessName, Process.GetCurrentProcess().Id));
                 LicenseManager.DestroyLime();
                 Talvavan.Logging.Logger.Stop();
            }
        }

        private static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Console.WriteLine("Caught Unhandled Exception");
            var ex = e.ExceptionObject as Exception;
            if (ex != null)
                Console.WriteLine(ex);

            Process.GetCurrentProcess().Kill();
        }
        public static AutoResetEvent ServerResetEvent = new AutoResetEvent(false);
    }
}
