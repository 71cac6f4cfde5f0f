using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.gRPC
{
    /// <summary>
    /// The tray's link to a process that may come and go. The worker keeps reconnecting;
    /// IsConnected is true from the other side's first message on until its subscription stream
    /// ends, and calls go out only while it is.
    /// </summary>
    public abstract class GrpcReconnectingClient : System.ComponentModel.BackgroundWorker
    {
        protected readonly Channel channel;
        readonly int retryDelay;

        public bool IsConnected { get; private set; }

        /// <summary>
        /// retryDelay: the pause in milliseconds after a stream ends, so that a process that fails
        /// at once is not retried in a tight loop.
        /// </summary>
        protected GrpcReconnectingClient(int port, int retryDelay, params ChannelOption[] options)
        {
            var channelOptions = new List<ChannelOption>() { new ChannelOption("grpc.ssl_target_name_override", GrpcCredentials.HostName) };
            channelOptions.AddRange(options);
            channel = new Channel($"127.0.0.1:{port}", GrpcCredentials.CreateSslCredentials(), channelOptions);
            this.retryDelay = retryDelay;
            WorkerSupportsCancellation = true;
        }

        protected abstract AsyncServerStreamingCall<Empty> Subscribe();

        /// <summary>
        /// Runs on the worker's loop each time IsConnected changes.
        /// </summary>
        protected virtual void OnConnectedChanged()
        {
        }

        bool Ready => IsConnected && channel.State == ChannelState.Ready;

        /// <summary>
        /// Runs a call when the other side is connected; one that goes away during the call
        /// counts as not connected.
        /// </summary>
        protected async Task<T> Call<T>(Func<Task<T>> call, T fallback)
        {
            if (!Ready)
                return fallback;

            try
            {
                return await call();
            }
            catch (RpcException)
            {
                return fallback;
            }
        }

        void SetConnected(bool connected)
        {
            if (IsConnected == connected)
                return;

            IsConnected = connected;
            OnConnectedChanged();
        }

        /// <summary>
        /// async void, as in GrpcTrayClient: the loop outlives the BackgroundWorker's own run.
        /// </summary>
        protected async override void OnDoWork(System.ComponentModel.DoWorkEventArgs e)
        {
            while (!CancellationPending)
            {
                try
                {
                    await channel.ConnectAsync();
                    while (channel.State != ChannelState.Ready)
                        await channel.WaitForStateChangedAsync(channel.State);
                }
                catch (TaskCanceledException)
                {
                    continue;
                }

                // The stream ends when the other side closes it or its process goes away.
                try
                {
                    using (var call = Subscribe())
                    {
                        while (await call.ResponseStream.MoveNext())
                        {
                            SetConnected(true);
                        }
                    }
                }
                catch (RpcException)
                {
                }
                SetConnected(false);

                await Task.Delay(retryDelay);
            }
        }
    }
}
