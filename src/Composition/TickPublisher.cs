/*
 * Turns history downloads and live hub ticks into per-symbol queues of Tick records and drains
 * them into the host's quotation array. FillQuotes drives the flow: on the first call for a ticker
 * it marks the ticker requested, downloads history over HTTP from a start date, and subscribes the
 * symbol on the hub. DownloadHistory then loads the MessagePack ticks into the symbol's
 * BufferBlock and marks the ticker ready. Later calls take everything queued, spread same-second
 * ticks by milliseconds, sort them by time and pass them to MergeQuotes. A per-symbol lock keeps
 * history loading and live posting from interleaving.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks.Dataflow;
using App.Text;
using FeedData.Models;
using HistoryApi.Models;
using MessagePack;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using PrinoNor.Client.Core;
using PrinoNor.Client.Core.Models;

namespace Composition
{
    internal partial class TickPublisher
    {
        /// <summary>
        /// Tick.Time counts seconds from this base, and both PublishTick and LoadTicks add that
        /// count to it to get Ltd.
        /// </summary>
        private readonly DateTime baseDate = new DateTime(1980, 1, 1);
        /// <summary>
        /// Keyed by the resolved feed symbol, while stateStore is keyed by the host's ticker.
        /// </summary>
        private readonly ConcurrentDictionary<string, BufferBlock<Tick>> tickBuffers;
        private readonly SymbolStateStore stateStore;
        private readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private readonly HttpClient httpClient;
        /// <summary>
        /// Receives raw response bytes only when a download is made with noStreming set.
        /// </summary>
        private readonly ConcurrentDictionary<string, BufferBlock<byte[]>> historyBuffers;
        private readonly HistoryClient historyClient;
        /// <summary>
        /// Holds one lock object per symbol, which guards posts to that symbol's tick buffer.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> locks;

        public TickPublisher(SymbolStateStore store, HistoryClient client)
        {
            historyClient = client;

            tickBuffers = new ConcurrentDictionary<string, BufferBlock<Tick>>();
            stateStore = store;
            httpClient = new HttpClient();
            historyBuffers = new ConcurrentDictionary<string, BufferBlock<byte[]>>();
            locks = new ConcurrentDictionary<string, object>();
        }

        internal void PublishTick(string symbol, Tick packedTickData)
        {
            // The buffer and its lock are created only the first time a symbol is seen; after that
            // the plain lookup succeeds.
            if (!tickBuffers.TryGetValue(symbol, out var tckBuf))
            {
                tckBuf = tickBuffers.GetOrAdd(symbol, new BufferBlock<Tick>());
                locks.TryAdd(symbol, new object());
            }

            lock (locks[symbol])
            {
                // Sets Ltd on the caller's Tick, which OnTicks reads right after. For example, a
                // Time of 86400 gives one day past baseDate.
                packedTickData.Ltd = baseDate.AddSeconds(packedTickData.Time);
                tckBuf.Post(packedTickData);
            }

            CoreBridge.NofityStreamingUpdate?.Invoke();
        }

        internal unsafe int FillQuotes(string ticker, Periodicity timeframe, int start, int end, Quotation* quote)
        {
            // On every path except the merge, this method returns start + 1.
            if (CoreBridge.GetShutdownRequested())
                return start + 1;

            // Both names are needed: state lookups use the host's ticker and buffer lookups use
            // the resolved symbol.
            var state = stateStore.GetOrCreate(ticker);
            var symbol = historyClient.ResolveSymbol(ticker);

            if (state.IsReady) // STREAMING
            {
                // BUFFER IS FILLED        
                if (tickBuffers.TryGetValue(symbol, out var buffer))
                {
                    // SKIP THIS BAR UNLESS CAN TAKE ALL DATA FROM BUFFER WITHOUT WAITING
                    if (!buffer.TryReceiveAll(out var list))
                        return start + 1;

                    // i is the millisecond offset for ticks that share the previous tick's second.
                    // Three ticks in one second get +0, +1 and +2 ms. The offset is not reset when
                    // the second changes, so a later pair gets +3, and it wraps back to 1 once it
                    // passes 900.
                    int i = 1;
                    for (var index = 0; index < list.Count; index++)
                    {
                        var data = list[index];
                        var currtime = data.Ltd;
                        if (index > 0)
                        {
                            var prevTick = list[index - 1];
                            if (data.Time == prevTick.Time)
                            {
                                currtime = currtime.AddMilliseconds(i++);
                                data.Ltd = currtime;
                            }

                            if (i > 900)
                                i = 1;
                        }
                    }

                    // Sorting by the adjusted Ltd puts history ticks and live ticks queued
                    // together into time order before the merge.
                    var l = list.ToList();
                    l.Sort((a, b) => a.Ltd.CompareTo(b.Ltd));

                    return MergeQuotes(start, end, quote, l, false);
                }
            }
            else if (!state.IsRequested) // GET REQUEST
            {
                // Set before downloading, so later calls for this ticker fall through to start + 1
                // until DownloadHistory sets IsReady or clears IsRequested on failure.
                state.IsRequested = true;
                var dt = DateTime.Today;
                // If bars already exist, the download starts from the date of quote[start].
                // Otherwise, or when that date is zero, it starts from today.
                if (start > 0)
                {
                    var d = quote[start].DateTime;
                    if (d != 0) dt = new AmiDate(d).PackedDateTime;
                }

                var packed = RemoteSettings.ToSecondsSinceBase(dt);

                var str = string.Format(StringTable.GetString80(), symbol, packed);
                // DownloadHistory waits on its HTTP result, so the download finishes inside this
                // call before the hub subscription is sent.
                DownloadHistory(symbol, ticker, str, dt, false);
                ServiceHost.GetProvider().GetRequiredService<TickHubClient>().Subscribe(new List<string> { historyClient.ResolveSymbol(symbol) });
            }


            return start + 1;
        }

        private void DownloadHistory(string symbol, string Ticker, string params1, DateTime dateTime, bool noStreming)
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The header is removed and added again so each request carries the current
                // ProductId.
                httpClient.DefaultRequestHeaders.Remove(StringTable.GetString81());
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation(StringTable.GetString81(), RemoteSettings.ProductId);
                var result = httpClient.GetByteArrayAsync(RemoteSettings.SuffixUrl + params1);
                // Result blocks until the body arrives, and a failed request throws into the catch
                // below.
                var data = result.Result;
                if (data.Length != 0)
                {
                    // Without streaming, the raw bytes are queued as received, and the ticker is
                    // only marked not requested, so a later FillQuotes asks again.
                    if (noStreming)
                    {
                        if (!historyBuffers.TryGetValue(symbol, out var tckBuf))
                            historyBuffers[symbol] = tckBuf = new BufferBlock<byte[]>();
                        tckBuf.Post(data);
                    }
                    else
                    {
                        if (!locks.TryGetValue(symbol, out var tckBuf))
                            locks.TryAdd(symbol, new object());

                        // Loading under the symbol's lock stops PublishTick from posting live
                        // ticks while the buffer is drained and refilled.
                        lock (locks[symbol])
                        {
                            LoadTicks(symbol, data);
                        }
                    }
                }

                // The streaming path sets IsReady even for an empty body, so FillQuotes moves on
                // to draining the buffer.
                if (noStreming) stateStore.GetOrCreate(Ticker).IsRequested = false;
                else stateStore.GetOrCreate(Ticker).IsReady = true;
                CoreBridge.NofityStreamingUpdate();
                if (RemoteSettings.IsReady)
                    logger.Info(string.Format(StringTable.GetString82(), Ticker, data.Length, sw.Elapsed.TotalMilliseconds, params1,
                        dateTime));
            }
            catch (Exception exception)
            {
                // Clearing IsRequested lets a later FillQuotes retry the download.
                stateStore.GetOrCreate(Ticker).IsRequested = false;
                logger.Error(StringTable.GetString83() + (RemoteSettings.IsReady ? exception.ToString() : exception.Message));
            }
        }

        private void LoadTicks(string symbol, byte[] data)
        {
            if (!tickBuffers.TryGetValue(symbol, out var tckBuf))
            {
                tckBuf = tickBuffers.GetOrAdd(symbol, new BufferBlock<Tick>());
            }

            try
            {
                var rawTicks = MessagePackSerializer.Deserialize<List<HistoryTick>>(data);
                // Ticks already queued, such as live ones from PublishTick, are taken out first
                // and posted again after the history, so older data comes first.
                tckBuf.TryReceiveAll(out var dtd);
                var i = 1;
                for (var index = 0; index < rawTicks.Count; index++)
                {
                    var tick = rawTicks[index];
                    DateTime time = baseDate;
                    var ltd = time.AddSeconds(tick.Time);
                    if (index > 0)
                    {
                        var prev = rawTicks[index - 1];
                        if (tick.Time == prev.Time)
                            ltd = ltd.AddMilliseconds(i++);
                        if (i > 900) i = 1;
                    }

                    tckBuf.Post(new Tick
                        {Ticker = symbol, Ltd = ltd, Time = (uint) tick.Time, Price = (float) tick.Price, Qty = (uint) tick.Quantity, Oi = (uint) tick.OpenInterest});
                }

                // When nothing was queued, TryReceiveAll leaves dtd null and there is nothing to
                // re-post.
                if (dtd == null)
                    return;

                for (var index = 0; index < dtd.Count; index++)
                {
                    var tick = dtd[index];
                    if (index > 0)
                    {
                        var prev = dtd[index - 1];
                        // Re-posted ticks compare their Ltd values rather than their seconds
                        // count.
                        if (prev.Ltd == tick.Ltd)
                            tick.Ltd = tick.Ltd.AddMilliseconds(i++);
                        if (i > 900) i = 1;
                    }

                    tckBuf.Post(tick);
                }
            }
            catch (Exception generalEx)
            {
                logger.Error(StringTable.GetString84() + (RemoteSettings.IsReady ? generalEx.ToString() : generalEx.Message));
                // Rethrown so that DownloadHistory's catch clears IsRequested and logs the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Each tick becomes a flat bar, with open, high, low and close all equal to the tick's
        /// price.
        /// </summary>
        private void ToQuotation(out Quotation q, Tick data)
        {
            q.DateTime = (ulong) new AmiDate(data.Ltd, false, false);
            q.Open = data.Price;
            q.High = data.Price;
            q.Low = data.Price;
            q.Price = data.Price;
            q.Volume = data.Qty;
            q.OpenInterest = data.Oi;
            q.AuxData1 = 0;
            q.AuxData2 = 0;
        }

        /// <summary>
        /// Only the buffers are dropped; the symbol's lock object stays in locks and its state in
        /// the store is untouched.
        /// </summary>
        public void Remove(string symbol)
        {
            tickBuffers.TryRemove(symbol, out _);
            historyBuffers.TryRemove(symbol, out _);
        }

        public void Clear()
        {
            tickBuffers.Clear();
            historyBuffers.Clear();
        }
    }
}
