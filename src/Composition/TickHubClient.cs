using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using FeedData.Models;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using PrinoNor.Client.Core;
using PrinoNor.Client.Core.Models;

namespace Composition
{
    /// <summary>
    /// Holds a single SignalR connection using MessagePack. connectionState is changed only by
    /// connect, close and failure handling.
    /// </summary>
    internal class TickHubClient
    {
        private readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private readonly string hubUrl = StringTable.GetString32();
        private HubConnection connection;
        private SlotKind connectionState = SlotKind.Disconnected;
        private CancellationTokenSource cancellation;
        private bool isShuttingDown = false;

        /// <summary>
        /// Cancelling first stops any StartAsync or InvokeAsync that is still pending.
        /// CreateConnection must have run before this, or cancellation is null.
        /// </summary>
        internal async Task ShutdownAsync()
        {
            isShuttingDown = true;
            cancellation.Cancel();

            logger.Info(StringTable.GetString160());
            if (connection == null)
                return;

            await connection.StopAsync();
            await connection.DisposeAsync();
        }

        /// <summary>
        /// A new token source is made with each connection, so the token from an earlier shutdown
        /// does not cancel the new one.
        /// </summary>
        private void CreateConnection()
        {
            cancellation = new CancellationTokenSource();
            var url = hubUrl;
            connection = new HubConnectionBuilder()
                .WithUrl(url,
                    (HttpConnectionOptions options) =>
                    {
                        options.Headers.Add(StringTable.GetString81(), RemoteSettings.ProductId);
                    }).AddMessagePackProtocol()
                .Build();

            // The Closed handler is set before start, so a drop during startup is still seen.
            connection.Closed += OnClosed;
            // Create a callback for the server to send
            RegisterHandlers();
        }

        /// <summary>
        /// This is async void, so callers do not wait for the stop to finish. The host is told
        /// about the disconnect even when no connection was open.
        /// </summary>
        internal async void Stop(string reason = "Nil")
        {
            if (connectionState == SlotKind.Connected)
                await connection.StopAsync();

            logger.Info(StringTable.GetString157());
            CoreBridge.PluginCallback?.Invoke((byte) CoreBridgeActionFlags.OnDisconnected,
                StringTable.GetString158() + Environment.NewLine + StringTable.GetString159() + reason);
        }


        private async Task ConnectAsync()
        {
            // No connection is made without a product id, since the server needs it in the header.
            // Callers then see that the state is not Connected.
            if (connectionState == SlotKind.Connected || string.IsNullOrEmpty(RemoteSettings.ProductId))
                return;

            try
            {
                // Start the connection
                await connection.StartAsync(cancellation.Token);
                connectionState = SlotKind.Connected;
                CoreBridge.PluginCallback?.Invoke((byte) CoreBridgeActionFlags.OnConnected,
                    StringTable.GetString154());
                logger.Info(StringTable.GetString155());
            }
            catch (Exception ex)
            {
                logger.Error(string.Format(StringTable.GetString156(), ex));
                // Faulted is set before Stop, so Stop skips calling StopAsync on a connection that
                // never started.
                connectionState = SlotKind.Faulted;
                Stop(StringTable.GetString79());
            }
        }

        private void OnTicks(List<Tick> list)
        {
        }

        private void RegisterHandlers()
        {
            // A callback for receive ticks
            connection.On<List<Tick>>(StringTable.GetString76(), OnTicks);
        }

        /// <summary>
        /// A null exception means a normal close. Any other close is treated as a fault, and the
        /// host is notified.
        /// </summary>
        private Task OnClosed(Exception ex)
        {
            if (ex == null)
            {
                logger.Info(StringTable.GetString77());
                connectionState = SlotKind.Disconnected;
            }
            else
            {
                logger.Error(string.Format(StringTable.GetString78(), ex));
                connectionState = SlotKind.Faulted;
                Stop(StringTable.GetString79());
            }

            return Task.CompletedTask;
        }

        private async Task RequestTicksAsync(string symbol, int count)
        {
            try
            {
                await ConnectAsync();
                // The request is sent only if the connect attempt above succeeded.
                if (connectionState == SlotKind.Connected)
                {
                    await connection.InvokeAsync(StringTable.GetString161(), symbol, count, cancellation.Token);
                    logger.Info(string.Format(StringTable.GetString162(), symbol, count));
                }
            }
            catch (Exception)
            {
                CoreBridge.PluginCallback((byte) CoreBridgeActionFlags.OnDisconnected, StringTable.GetString148());
            }
        }
    }
}
