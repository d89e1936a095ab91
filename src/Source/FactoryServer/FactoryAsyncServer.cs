using System;
using System.Threading;
using System.Threading.Tasks;
using Thrift;
using Thrift.Collections;
using Thrift.Protocol;
using Thrift.Protocol.Entities;
using Thrift.Protocol.Utilities;
using Thrift.Transport;
using Thrift.Transport.Client;
using Thrift.Transport.Server;
using Thrift.Server;
using Thrift.Processor;
using Microsoft.Extensions.Logging;
using Talvavan.Logging;

namespace Talvavan.FactoryServer
{
    class FactoryAsyncServer
    {
        private FactoryServerCli CliArguments;
        private CancellationTokenSource CancellationTokenSource;
        private TSimpleServerEventHandler SimpleServerEventHandler;

        internal bool Serve()
        {
            try
            {
                FactoryServerHandler handler = new FactoryServerHandler(CliArguments.DeviceHandle, CliArguments.ServiceName);
                var processor = new TMultiplexedProcessor();
                processor.RegisterProcessor(CliArguments.ServiceName, new FactoryService.FactoryService.AsyncProcessor(handler));
                Logger.LogInfo(string.Format("Starting Factory server on port - {0}", CliArguments.ServerPort));
                TServerSocketTransport serverTransport = new TServerSocketTransport(CliArguments.ServerPort, new TConfiguration());
                var server = new TSimpleAsyncServer(processor, serverTransport, new TBinaryProtocol.Factory(), new TBinaryProtocol.Factory(), new LoggerFactory());
                SimpleServerEventHandler = new TSimpleServerEventHandler();
                server.SetEventHandler(SimpleServerEventHandler);
                serverTransport.Listen();
                server.ServeAsync(CancellationTokenSource.Token);
                Logger.LogInfo(string.Format("Started Factory server on port - {0}", CliArguments.ServerPort));
                FactoryServer.ServerResetEvent.WaitOne();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Failed to serve FactoryServer");
            }
            finally
            {
                if (CancellationTokenSource != null)
                {
                    CancellationTokenSource.Dispose();
                }
            }
            return true;
        }

        public FactoryAsyncServer(FactoryServerCli cliArguments)
        {
            CliArguments = cliArguments;
            CancellationTokenSource = new CancellationTokenSource();
        }
    }

    public class TSimpleServerEventHandler : TServerEventHandler
    {
        public TSimpleServerEventHandler()
        {
        }

        public Task<object> CreateContextAsync(TProtocol input, TProtocol output, CancellationToken cancellationToken)
        {
            return Task.FromResult<object>(null);
        }

        public Task DeleteContextAsync(object serverContext, TProtocol input, TProtocol output, CancellationToken cancellationToken)
        {
            Logger.LogInfo("** DeleteContextAsync => Client is disconnected **");
            input.Transport.Close();
            if (!input.Transport.IsOpen)
            {
                Logger.LogInfo("** DeleteContextAsync => Client is disconnected **");
                FactoryServer.ServerResetEvent.Set();
            }

            return Task.CompletedTask;
        }

        public Task PreServeAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task ProcessContextAsync(object serverContext, TTransport transport, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
