/*
 * Wraps a SignalR hub connection that streams ticks. The connection is made lazily when ticks are
 * first requested. Each pushed batch is forwarded to TickPublisher and folded into a per-symbol
 * RecentInfo, whose registered callback is then run. Subscribe passes its requests through a
 * one-slot semaphore, and each request first calls ConnectAsync, which rebuilds the connection and
 * re-sends any stored periodicity. connectionState is the shared flag that ConnectAsync, Stop,
 * SendPeriodicity, OnClosed and RequestTicksAsync read or set, and ShutdownAsync cancels the token
 * passed to StartAsync and InvokeAsync.
 */
using System;
using System.Collections.Concurrent;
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
    internal class TickHubClient
    {
        private readonly ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This field initializer runs once when the client is built, so a later change of
        /// RemoteSettings.ServerUrl does not reach the hub address.
        /// </summary>
        private readonly string hubUrl = RemoteSettings.ServerUrl + StringTable.GetString32();
        private HubConnection connection;
        /// <summary>
        /// Only ConnectAsync sets Connected. OnClosed sets Disconnected or Faulted, and a failed
        /// connect sets Faulted.
        /// </summary>
        private SlotKind connectionState = SlotKind.Disconnected;
        /// <summary>
        /// CreateConnection replaces this source, so ShutdownAsync cancels only the latest
        /// connection's token.
        /// </summary>
        private CancellationTokenSource cancellation;
        private bool isShuttingDown = false;
        /// <summary>
        /// Holds the last value given to SendPeriodicity, or null until the first call, so
        /// ConnectAsync can send it again after each reconnect.
        /// </summary>
        private Periodicity? periodicity;
        /// <summary>
        /// The initial count of one lets only one Subscribe loop send requests at a time.
        /// </summary>
        private readonly SemaphoreSlim requests = new SemaphoreSlim(1);
        private readonly TickPublisher publisher;
        private readonly HistoryClient historyClient;
        /// <summary>
        /// Keyed by the resolved feed symbol, because OnTicks only sees feed symbols.
        /// </summary>
        private readonly ConcurrentDictionary<string, RecentInfo> recentInfos = new ConcurrentDictionary<string, RecentInfo>();
        /// <summary>
        /// Holds at most one callback per symbol; a later GetRecentInfo for the same symbol
        /// replaces the earlier one.
        /// </summary>
        private readonly ConcurrentDictionary<string, Action<RecentInfo>> recentInfoCallbacks = new ConcurrentDictionary<string, Action<RecentInfo>>();

        public TickHubClient(TickPublisher publisher, HistoryClient historyClient)
        {
            this.publisher = publisher;
            this.historyClient = historyClient;
            // Builds a connection object without starting it, so Stop and ShutdownAsync have an
            // object to use before any connect.
            CreateConnection();
        }

        internal async Task ShutdownAsync()
        {
            isShuttingDown = true;
            // Cancelling before StopAsync makes pending StartAsync or InvokeAsync calls on this
            // token end rather than hold up the stop.
            cancellation.Cancel();

            logger.Info(StringTable.GetString160());
            if (connection == null)
                return;

            await connection.StopAsync();
            await connection.DisposeAsync();
        }

        private void CreateConnection()
        {
            cancellation = new CancellationTokenSource();
            var url = hubUrl;
            connection = new HubConnectionBuilder()
                .WithUrl(url,
                    (HttpConnectionOptions options) =>
                    {
                        // Each connect sends RemoteSettings.ProductId in a header. TickPublisher's
                        // history downloads use the same header name.
                        options.Headers.Add(StringTable.GetString81(), RemoteSettings.ProductId);
                    }).AddMessagePackProtocol()
                .Build();

            // Handlers belong to the connection instance, so they must be attached again to every
            // rebuilt connection.
            connection.Closed += OnClosed;
            // Create a callback for the server to send
            RegisterHandlers();
        }

        /// <summary>
        /// Calls StopAsync only when the state is Connected, then always tells the host plugin of
        /// the disconnection with the reason appended. Because this method is async void, callers
        /// cannot await it or see its exceptions.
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
            // With no product id set, this returns without connecting and leaves connectionState
            // unchanged, so the caller skips its hub call.
            if (connectionState == SlotKind.Connected || string.IsNullOrEmpty(RemoteSettings.ProductId))
                return;

            try
            {
                // Each connection is made anew, with the product id of now.
                CreateConnection();
                // Start the connection
                await connection.StartAsync(cancellation.Token);
                connectionState = SlotKind.Connected;
                // The state is now Connected, so SendPeriodicity's check passes and the stored
                // value reaches the new connection.
                if (periodicity.HasValue) SendPeriodicity(periodicity.Value);
                CoreBridge.PluginCallback?.Invoke((byte) CoreBridgeActionFlags.OnConnected,
                    StringTable.GetString154());
                logger.Info(StringTable.GetString155());
            }
            catch (Exception ex)
            {
                logger.Error(string.Format(StringTable.GetString156(), ex));
                // Faulted is set before Stop, so Stop skips StopAsync and only notifies the host.
                connectionState = SlotKind.Faulted;
                Stop(StringTable.GetString79());
            }
        }

        /// <summary>
        /// Each tick goes to the publisher under its ticker and updates that ticker's recent info.
        /// </summary>
        private void OnTicks(List<Tick> list)
        {
            foreach (Tick tick in list)
            {
                // PublishTick fills tick.Ltd from tick.Time, and the date and time fields below
                // read Ltd, so this call must come first.
                publisher.PublishTick(tick.Ticker, tick);
                // The first tick for a symbol creates its info with the feed symbol as Name,
                // unless GetRecentInfo created it earlier with the host's ticker as Name.
                RecentInfo info = recentInfos.GetOrAdd(tick.Ticker, ticker => new RecentInfo { Name = ticker });
                info.fLast = tick.Price;
                info.fTradeVol = tick.Qty;
                info.fTotalVol = tick.Volume;
                info.fOpenInt = tick.Oi;
                // Packs date and time as decimal digits: yyyyMMdd for the date, and hhmmss for the
                // time, so 14:07:09 becomes 140709.
                info.nDateUpdate = tick.Ltd.Year * 10000 + tick.Ltd.Month * 100 + tick.Ltd.Day;
                info.nTimeUpdate = tick.Ltd.Hour * 10000 + tick.Ltd.Minute * 100 + tick.Ltd.Second;
                info.nStatus = RecentInfoStatus.Update | RecentInfoStatus.Trade;
                info.nBitmap = RecentInfoField.Last | RecentInfoField.TradeVol | RecentInfoField.TotalVol | RecentInfoField.OpenInt | RecentInfoField.DateUpdated;
                // The callback runs inline for each tick, so a slow callback delays the rest of
                // the batch.
                if (recentInfoCallbacks.TryGetValue(tick.Ticker, out var callback))
                    callback(info);
            }
        }

        /// <summary>
        /// The recent info of the host's ticker, kept under its live feed name; callback is called with
        /// the host's ticker on each later update.
        /// </summary>
        internal RecentInfo GetRecentInfo(string ticker, Action<string, RecentInfo> callback)
        {
            string symbol = historyClient.ResolveSymbol(ticker);
            // The wrapper turns an update for the feed symbol back into a call carrying the host's
            // ticker.
            recentInfoCallbacks[symbol] = info => callback?.Invoke(ticker, info);
            // If ticks arrived before this call, the returned info keeps the feed symbol as its
            // Name.
            return recentInfos.GetOrAdd(symbol, _ => new RecentInfo { Name = ticker });
        }

        /// <summary>
        /// An empty or null ticker drops every recent info. Any other value drops just that ticker's.
        /// </summary>
        internal void ResetRecentInfo(string ticker = "")
        {
            if (string.IsNullOrEmpty(ticker))
            {
                recentInfos.Clear();
                recentInfoCallbacks.Clear();
            }
            else
            {
                // Resolving the ticker the same way GetRecentInfo does removes the same keys it
                // stored.
                string symbol = historyClient.ResolveSymbol(ticker);
                recentInfos.TryRemove(symbol, out _);
                recentInfoCallbacks.TryRemove(symbol, out _);
            }
        }

        /// <summary>
        /// The hub is told the host's periodicity now when connected, else once it connects.
        /// </summary>
        internal async void SendPeriodicity(Periodicity value)
        {
            // The value is stored before the connection check, so a value given while disconnected
            // is still applied by ConnectAsync later.
            periodicity = value;
            try
            {
                if (connectionState == SlotKind.Connected)
                    await connection.InvokeAsync(StringTable.GetString168(), (int) value, cancellation.Token);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Asks for each symbol's ticks, one request at a time, so that one connection serves them all.
        /// </summary>
        internal async void Subscribe(List<string> symbols)
        {
            await requests.WaitAsync();
            try
            {
                foreach (string symbol in symbols)
                    await RequestTicksAsync(symbol, 0);
            }
            finally
            {
                requests.Release();
            }
        }

        private void RegisterHandlers()
        {
            // A callback for receive ticks
            connection.On<List<Tick>>(StringTable.GetString76(), OnTicks);
        }

        private Task OnClosed(Exception ex)
        {
            // A null exception means a normal close, so only the state changes. An error marks the
            // state Faulted and runs Stop, which then skips StopAsync and notifies the host.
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
                // When ConnectAsync cannot connect, the state stays not Connected and the request
                // is skipped without an error.
                await ConnectAsync();
                if (connectionState == SlotKind.Connected)
                {
                    await connection.InvokeAsync(StringTable.GetString161(), symbol, count, cancellation.Token);
                    logger.Info(string.Format(StringTable.GetString162(), symbol, count));
                }
            }
            catch (Exception)
            {
                // Any exception, including cancellation by ShutdownAsync, is reported to the host
                // as a disconnection.
                CoreBridge.PluginCallback((byte) CoreBridgeActionFlags.OnDisconnected, StringTable.GetString148());
            }
        }
    }
}
