using System;

namespace Talvavan.FactoryServer
{
    /// <summary>
    /// The command line of the Factory Server: --service NAME --device HANDLE --port PORT.
    /// </summary>
    class FactoryServerCli
    {
        private readonly string[] arguments;

        public string ServiceName { get; private set; }
        public long DeviceHandle { get; private set; }
        public int ServerPort { get; private set; }

        public FactoryServerCli(string[] args)
        {
            arguments = args ?? new string[0];
        }

        public bool ParseArguments()
        {
            string serviceName = null;
            string deviceHandle = null;
            string serverPort = null;
            for (int i = 0; i + 1 < arguments.Length; i += 2)
            {
                switch (arguments[i])
                {
                    case "--service": serviceName = arguments[i + 1]; break;
                    case "--device": deviceHandle = arguments[i + 1]; break;
                    case "--port": serverPort = arguments[i + 1]; break;
                }
            }

            long handle;
            int port;
            if (string.IsNullOrWhiteSpace(serviceName) || !long.TryParse(deviceHandle, out handle) || !int.TryParse(serverPort, out port))
            {
                Console.WriteLine("Usage: FactoryServer.exe --service NAME --device HANDLE --port PORT");
                return false;
            }

            ServiceName = serviceName;
            DeviceHandle = handle;
            ServerPort = port;
            return true;
        }
    }
}
