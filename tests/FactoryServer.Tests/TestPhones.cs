using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Common;
using Newtonsoft.Json.Linq;
using Talvavan.FactoryServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FactoryServer.Tests
{
    /// <summary>
    /// Simulated phones for the tests: copies of stubs/devices/1000 in a folder of their own, which QUTS_DEVICES names.
    /// </summary>
    internal static class TestPhones
    {
        private static long nextHandle = 2000;

        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "FactoryServerTests_" + Guid.NewGuid().ToString("N"));

        static TestPhones()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("QUTS_DEVICES", Folder);
            Environment.SetEnvironmentVariable("PCAT_TEMP", Path.Combine(Folder, "pcat"));
        }

        public static string RepositoryFolder
        {
            get
            {
                DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "devices")))
                {
                    folder = folder.Parent;
                }
                return folder.FullName;
            }
        }

        /// <summary>
        /// A new phone from the sample, its device.json changed as the caller says.
        /// </summary>
        public static long NewPhone(Action<JObject> change = null)
        {
            long handle = ++nextHandle;
            string target = Path.Combine(Folder, handle.ToString());
            foreach (string file in Directory.GetFiles(Path.Combine(RepositoryFolder, "stubs", "devices", "1000"), "*", SearchOption.AllDirectories))
            {
                string copy = target + file.Substring(file.IndexOf(Path.DirectorySeparatorChar + "1000") + 5);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            if (change != null)
            {
                JObject state = State(handle);
                change(state);
                File.WriteAllText(Path.Combine(target, "device.json"), state.ToString());
            }
            return handle;
        }

        public static JObject State(long handle)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Folder, handle.ToString(), "device.json")));
        }

        public static string PhoneFolder(long handle)
        {
            return Path.Combine(Folder, handle.ToString());
        }

        public static FactoryServerHandler Initialized(long handle)
        {
            FactoryServerHandler handler = new FactoryServerHandler(handle, "FactoryService");
            Assert.Equal(ErrorCode.NO_ERROR, handler.initializeService().ErrorCode);
            return handler;
        }

        public static FactoryServerHandler NewInitializedPhone(Action<JObject> change = null)
        {
            return Initialized(NewPhone(change));
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Folder, "work", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
