using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Newtonsoft.Json.Linq;
using Talvavan.FactoryServer;
using Talvavan.PCATApp.DeviceManagerInterface;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport.Client;
using Xunit;

namespace FactoryServer.Tests
{
    public class SessionTests
    {
        private static async Task<FactoryService.FactoryService.Client> Connect(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    var transport = new TSocketTransport("127.0.0.1", port, new TConfiguration());
                    return new FactoryService.FactoryService.Client(new TMultiplexedProtocol(new TBinaryProtocol(transport), "FactoryService"));
                }
                catch (Exception) when (attempt < 100)
                {
                    await Task.Delay(100);
                }
            }
        }

        private static Process StartProgram(params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FactoryServer.exe") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            return Process.Start(start);
        }

        [Fact]
        public async Task ProgramServesItsPhoneAndEndsAfterTheClientDisconnects()
        {
            long handle = TestPhones.NewPhone();
            int port = TestPhones.FreePort();
            using (Process program = StartProgram("--service", "FactoryService", "--device", handle.ToString(), "--port", port.ToString()))
            {
                try
                {
                    Task<string> output = program.StandardOutput.ReadToEndAsync();
                    var client = await Connect(port);
                    Assert.Equal(ErrorCode.NO_ERROR, (await client.initializeServiceAsync()).ErrorCode);
                    Assert.True(await client.WaitForProtocolStateAsync(handle, 1001, ProtocolState.CONNECTED, 5));
                    Assert.Equal(ErrorCode.NO_ERROR, (await client.getLastErrorAsync()).ErrorCode);
                    Assert.Equal(ErrorCode.NO_ERROR, (await client.destroyServiceAsync()).ErrorCode);
                    client.Dispose();

                    Assert.True(program.WaitForExit(30000));
                    Assert.Contains("Closing Application Name - FactoryServer", await output);
                }
                finally
                {
                    if (!program.HasExited)
                    {
                        program.Kill();
                    }
                }
            }
        }

        [Fact]
        public async Task ProgramEndsOnBadArgumentsOrAPortInUse()
        {
            using (Process program = StartProgram("--service", "FactoryService", "--device", "phone", "--port", "1"))
            {
                string output = program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(30000));
                Assert.Contains("Usage: FactoryServer.exe", output);
                Assert.Contains("Failed to parse Factory Service arguments", output);
            }

            int port = TestPhones.FreePort();
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, port);
            listener.Start();
            using (Process program = StartProgram("--service", "FactoryService", "--device", TestPhones.NewPhone().ToString(), "--port", port.ToString()))
            {
                try
                {
                    Task<string> output = program.StandardOutput.ReadToEndAsync();
                    Assert.True(program.WaitForExit(30000));
                    string busyPortOutput = await output;
                    Assert.Contains("Failed to serve FactoryServer", busyPortOutput);
                    Assert.DoesNotContain("Started Factory server", busyPortOutput);
                }
                finally
                {
                    listener.Stop();
                    if (!program.HasExited)
                    {
                        program.Kill();
                    }
                }
            }
        }

        [Fact]
        public async Task ServeReturnsAfterTheClientDisconnects()
        {
            int port = TestPhones.FreePort();
            var cli = new FactoryServerCli(new[] { "--service", "FactoryService", "--device", TestPhones.NewPhone().ToString(), "--port", port.ToString() });
            Assert.True(cli.ParseArguments());
            Task<bool> serve = Task.Run(() => new FactoryAsyncServer(cli).Serve());

            var client = await Connect(port);
            Assert.Equal(ErrorCode.NO_ERROR, (await client.initializeServiceAsync()).ErrorCode);
            client.Dispose();

            Assert.Same(serve, await Task.WhenAny(serve, Task.Delay(30000)));
        }

        [Fact]
        public void InitializeServiceInitializesTheFourServicesOnceOnADmssPhone()
        {
            FactoryServerHandler handler = TestPhones.NewInitializedPhone();
            QutsDevice device = DeviceManagerInterface.Devices.Last();
            foreach (string service in new[] { "Image Management Service", "ADB Service", "Device Config Service", "Diag Service" })
            {
                Assert.True(device.IsServiceInitialized(service), service);
            }

            Assert.Equal(ErrorCode.SERVICE_INIT_FAILED, handler.initializeService().ErrorCode);
        }

        [Fact]
        public void InitializeServiceInitializesOnlyImageManagementOnASaharaPhone()
        {
            long handle = TestPhones.NewPhone(state =>
            {
                state["Mode"] = "MODE_SAHARA";
                state["Protocols"][0]["Type"] = "Sahara";
                state["Services"] = new JArray("Image Management Service");
            });
            FactoryServerHandler handler = TestPhones.Initialized(handle);
            QutsDevice device = DeviceManagerInterface.Devices.Single(d => d.DeviceHandle == handle);

            Assert.True(device.IsServiceInitialized("Image Management Service"));
            Assert.False(device.IsServiceInitialized("ADB Service"));
            Assert.False(device.IsServiceInitialized("Diag Service"));
            handler.getOperatingMode();
            Assert.Equal(ErrorCode.SERVICE_NOT_INITIALIZED, handler.getLastError().ErrorCode);
        }

        [Fact]
        public void InitializeServiceByProtocolUsesThatProtocol()
        {
            long handle = TestPhones.NewPhone(state => state["Protocols"] = JArray.FromObject(new[]
            {
                new { Handle = 7001, Type = "DMSS", Description = "Modem", State = "CONNECTED" },
                new { Handle = 7002, Type = "DMSS", Description = "Application processor", State = "CONNECTED" }
            }));
            FactoryServerHandler handler = new FactoryServerHandler(handle, "FactoryService");

            Assert.Equal(ErrorCode.NO_ERROR, handler.initializeServiceByProtocol(7002).ErrorCode);
            Assert.Equal(7002, Talvavan.PCATApp.DeviceDiagService.DeviceDiagService.Instance.Protocol.ProtocolHandle);
        }

        [Fact]
        public void InitializeServiceRefusesAnUnknownDeviceHandle()
        {
            FactoryServerHandler handler = new FactoryServerHandler(999999, "FactoryService");

            ErrorType error = handler.initializeService();

            Assert.Equal(ErrorCode.NOT_INITIALIZED, error.ErrorCode);
            Assert.Equal(ErrorCode.SERVICE_NOT_INITIALIZED, handler.destroyService().ErrorCode);
        }

        [Fact]
        public void DestroyServiceEndsTheSessionAndTheNextOneStartsAgain()
        {
            long handle = TestPhones.NewPhone();
            FactoryServerHandler handler = new FactoryServerHandler(handle, "FactoryService");
            Assert.Equal(ErrorCode.SERVICE_NOT_INITIALIZED, handler.destroyService().ErrorCode);
            Assert.Equal(ErrorCode.NO_ERROR, handler.initializeService().ErrorCode);

            Assert.Equal(ErrorCode.NO_ERROR, handler.destroyService().ErrorCode);
            Assert.DoesNotContain(DeviceManagerInterface.Devices, d => d.DeviceHandle == handle);
            Assert.Equal(ErrorCode.SERVICE_NOT_INITIALIZED, handler.getImei(FactoryService.SubscriptionType.SUBSCRIPTION_1).ErrorType.ErrorCode);

            Assert.Equal(ErrorCode.NO_ERROR, handler.initializeService().ErrorCode);
            Assert.True(DeviceManagerInterface.Devices.Single(d => d.DeviceHandle == handle).IsServiceInitialized("Diag Service"));
        }

        [Fact]
        public void WaitForProtocolStateFollowsThePhoneAndReportsBadHandles()
        {
            long handle = TestPhones.NewPhone(state => state["Protocols"][0]["State"] = "DISCONNECTED");
            FactoryServerHandler handler = new FactoryServerHandler(handle, "FactoryService");
            handler.initializeService();

            Assert.True(handler.WaitForProtocolState(handle, 1001, ProtocolState.DISCONNECTED, 1));
            Assert.False(handler.WaitForProtocolState(handle, 1001, ProtocolState.CONNECTED, 1));
            Assert.False(handler.WaitForProtocolState(handle, 0, ProtocolState.CONNECTED, 1));
            Assert.Contains("invalid protocol handle", handler.getLastError().ErrorString);
            Assert.False(handler.WaitForProtocolState(999999, 1001, ProtocolState.CONNECTED, 1));
            Assert.Contains("unable to find the device", handler.getLastError().ErrorString);
        }
    }
}
