/*
 * Downloads price history for a symbol from remote services and merges it into a caller-supplied
 * quote array. FetchHistory picks which downloads to start for the requested periodicity and
 * tracks their progress in a per-symbol SymbolState. The bar downloads post MessagePack payloads
 * into _buffers and the tick download posts into _extBuffers; each download sets one completion
 * flag (IsFailed, IsPaused or IsClosed) when it ends. A later FetchHistory call finds all three
 * flags set, drains both buffers, converts the payloads to Quotation lists and hands them to
 * FillQuoteResponse. Every request window is anchored to _lastBarDate, which is read once from the
 * server at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using App.Text;
using HistoryApi.Models;
using MessagePack;
using PrinoNor.Client.Core;
using PrinoNor.Client.Core.Models;

namespace Composition
{
    using NLog;

    internal partial class HistoryLoader
    {
        /// <summary>
        /// Per-symbol queues of raw bar-history payloads, keyed by the symbol passed to
        /// FetchHistory; HandleExtensionHistory fills them and LoadExternal drains them.
        /// </summary>
        private readonly ConcurrentDictionary<string, BufferBlock<byte[]>> _buffers;

        /// <summary>
        /// Per-symbol queues of raw tick payloads posted by HandleQuoteHistory and drained together
        /// with _buffers in LoadExternal.
        /// </summary>
        private readonly ConcurrentDictionary<string, BufferBlock<byte[]>> _extBuffers;

        private readonly LicenseStore _license;

        private readonly HistoryClient _dbBridge;

        /// <summary>
        /// Per-symbol state whose flags decide, across repeated FetchHistory calls, which downloads
        /// still need starting and whether merging may begin.
        /// </summary>
        private readonly SymbolStateStore _mmf;

        /// <summary>
        /// All downloads share this one client, so a header added to its default headers applies to
        /// every later request.
        /// </summary>
        private readonly HttpClient _httpClient;

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Reference day for every request window; GrabLastBarDate sets it once and it is not
        /// refreshed afterwards.
        /// </summary>
        private DateTime _lastBarDate;

        /// <summary>
        /// Base for tick timestamps: HistoryTick.Time counts whole seconds from this instant.
        /// </summary>
        private readonly DateTime _bias = new DateTime(1980, 1, 1);

        private readonly RecordWriter _quotes;

        public HistoryLoader(SymbolStateStore mmf, HistoryClient dbBridge, RecordWriter quotes)
        {
            _quotes = quotes;
            _dbBridge = dbBridge;
            _mmf = mmf;
            _buffers = new ConcurrentDictionary<string, BufferBlock<byte[]>>();
            _extBuffers = new ConcurrentDictionary<string, BufferBlock<byte[]>>();
            _license = LicenseStore.GetInstance();
            _httpClient = new HttpClient();
            // Runs synchronously, so construction waits until the date request has finished or
            // failed.
            GrabLastBarDate();
        }

        #region Public def

        /// <summary>
        /// Clears the buffered history and resets the symbol states
        /// </summary>
        internal void ResetCache(string extSymbol = "")
        {
            // A null or empty key clears the bar buffers of every symbol; neither branch touches
            // _extBuffers.
            if (string.IsNullOrEmpty(extSymbol))
            {
                _buffers.Clear();
                _mmf.Reset(StringTable.GetString4());
            }
            else
            {
                // Removes only the entry stored under exactly this key; a key that is not present
                // is ignored.
                _buffers.TryRemove(extSymbol, out _);
                _mmf.Reset(extSymbol);
            }
        }

        #endregion

        #region Private parts

        private void GrabLastBarDate()
        {
            // A failed request falls back to today's date, so both paths set _lastBarDate and
            // publish it to RemoteSettings.ReportDate.
            try
            {
                // We grab the date from our server to ensure we have a proper shared time space
                string lastBarDate = _httpClient.GetStringAsync(RemoteSettings.CultureUrl + StringTable.GetString40()).Result;
                // A reply that does not match the expected format also falls back to today.
                if (!DateTime.TryParseExact(lastBarDate, StringTable.GetString41(), null, DateTimeStyles.None, out _lastBarDate))
                    _lastBarDate = DateTime.Today;
                RemoteSettings.ReportDate = _lastBarDate;
            }
            catch (Exception)
            {
                _lastBarDate = DateTime.Today;
                RemoteSettings.ReportDate = _lastBarDate;
            }
        }

        /// <summary>
        /// This method will return the last added record level
        /// </summary>
        /// <param name="symbol">Symbol of the asset</param>
        /// <param name="period">Period of the chart</param>
        internal unsafe int FetchHistory(string symbol, Periodicity period, int bars, int count, Quotation* quotes)
        {
            // bars + 1 is the same result LoadExternal returns when it has nothing to merge, and
            // quotes is left untouched.
            if (CoreBridge.GetShutdownRequested()) return bars + 1;

            SymbolState extensionData = _mmf.GetOrCreate(symbol);
            // LoadExternal sets IsLoading only after a merge, so once this symbol has been merged,
            // further calls return here at once.
            if (extensionData.IsLoading) return bars + 1;

            MasterRecord masData;
            bool isEuronext;

            masData = _dbBridge.GetMarketData(symbol, out isEuronext);
            string extSymbol = _dbBridge.ExtensionSymbol(symbol);

            // With no existing bars, the download windows are anchored to _lastBarDate instead of
            // to a bar already in the array.
            if (bars <= 0)
            {
                if (RemoteSettings.IsReady) _logger.Trace(StringTable.GetString42() + symbol + StringTable.GetString43() + extSymbol);
                // Tick periods start the tick download. End-of-day sets the tick and intraday
                // flags at once because only daily bars are fetched. Other intraday periods set
                // only the tick flag.
                if (period < Periodicity.OneMinute) SetHistoryToLoad(extensionData, extSymbol, symbol);
                else if (period == Periodicity.EndOfDay)
                {
                    extensionData.IsClosed = true;
                    extensionData.IsPaused = true;
                }
                else extensionData.IsClosed = true;

                // Neither this call nor SetHistoryToLoad is awaited, so LoadExternal below may run
                // before any download has set its flag.
                SetQuotesStreamBlock(period, extensionData, isEuronext, masData, extSymbol, symbol);
            }
            else
            {
                // Stays today when the bar at index bars has a zero timestamp or cannot be read.
                DateTime firstBarDate = DateTime.Today;
                try
                {
                    ulong ts = quotes[bars].DateTime;
                    if (ts != 0) firstBarDate = new AmiDate(ts).PackedDateTime;
                }
                catch (Exception e)
                {
                    _logger.Error(string.Format(StringTable.GetString44(), e.Message, extSymbol, bars, quotes[bars].DateTime));
                }

                // With data already present, each period fetches only one kind of history,
                // anchored to the bar at index bars. The flags of the downloads it skips are set
                // right away, so the one remaining download opens the last flag.
                if (period < Periodicity.OneMinute)
                {
                    if (!extensionData.IsSubscribed)
                    {
                        extensionData.IsSubscribed = true;
                        DateTime startTs = firstBarDate;
                        // Tick history never reaches back more than GetUsageCount days before
                        // _lastBarDate. With a count of 5 and a bar 8 days back, the start moves
                        // up to 5 days back.
                        DateTime minimumDate = _lastBarDate.Date.AddDays(-_license.GetUsageCount());
                        if (startTs < minimumDate) startTs = minimumDate;
                        int ts = RemoteSettings.ToSecondsSinceBase(startTs);
                        string streamQuery = string.Format(StringTable.GetString45(), extSymbol, ts);

                        // Not awaited; HandleQuoteHistory sets IsClosed when it ends, which is the
                        // last flag this branch waits on.
                        HandleQuoteHistory(symbol, streamQuery, startTs).ConfigureAwait(false);
                    }

                    extensionData.IsPaused = true;
                    extensionData.IsFailed = true;
                }
                else if (period == Periodicity.EndOfDay)
                {
                    extensionData.IsClosed = true;
                    extensionData.IsPaused = true;
                    // IsComplete makes the daily download start once per symbol state; the request
                    // date is one day before the bar at index bars.
                    if (!extensionData.IsComplete)
                    {
                        extensionData.IsComplete = true;
                        DateTime tsFi = firstBarDate.AddDays(-1);
                        // When isEuronext is set, the query is built from the expiry date and
                        // underlying ticker instead of extSymbol.
                        string urlQuery = isEuronext
                            ? string.Format(StringTable.GetString47(), masData.ExpiryDate, masData.UnderlyingTicker, tsFi)
                            : string.Format(StringTable.GetString46(), extSymbol, tsFi);
                        HandleExtensionHistory(symbol, urlQuery, true).ConfigureAwait(false);
                    }
                }
                else
                {
                    extensionData.IsClosed = true;
                    extensionData.IsFailed = true;
                    // IsStale plays the same once-only role for intraday bars; mode false makes
                    // that download set IsPaused when it ends.
                    if (!extensionData.IsStale)
                    {
                        extensionData.IsStale = true;
                        DateTime tsFi = firstBarDate.AddDays(-1);
                        string urlQuery = isEuronext
                            ? string.Format(StringTable.GetString49(), masData.ExpiryDate, masData.UnderlyingTicker, tsFi)
                            : string.Format(StringTable.GetString48(), extSymbol, tsFi);
                        HandleExtensionHistory(symbol, urlQuery, false).ConfigureAwait(false);
                    }
                }
            }

            // Each path past the early returns ends here; LoadExternal merges only once all three
            // flags are set.
            return LoadExternal(symbol, period, bars, count, quotes, extensionData);
        }

        /// <summary>
        /// IsSubscribed is set before the await, so overlapping calls start just one tick request
        /// for the usage-count window.
        /// </summary>
        private async void SetHistoryToLoad(SymbolState extensionData, string extSymbol, string symbol)
        {
            if (!extensionData.IsSubscribed)
            {
                extensionData.IsSubscribed = true;
                DateTime startTs = _lastBarDate.Date.AddDays(-_license.GetUsageCount());
                int ts = RemoteSettings.ToSecondsSinceBase(startTs);
                string streamQuery = string.Format(StringTable.GetString45(), extSymbol, ts);
                await HandleQuoteHistory(symbol, streamQuery, startTs).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Intraday and tick periods first fetch intraday bars for the seat-count window. Every
        /// period then fetches daily bars for the time-limit window, and the second request starts
        /// only after the first has finished.
        /// </summary>
        private async void SetQuotesStreamBlock(Periodicity period, SymbolState extensionData,
            bool isEuronext, MasterRecord masData, string extSymbol, string symbol)
        {
            if (period != Periodicity.EndOfDay)
            {
                if (!extensionData.IsStale)
                {
                    extensionData.IsStale = true;
                    // With a seat count of 3, the window runs from 3 months and 1 day before
                    // _lastBarDate up to _lastBarDate.
                    DateTime startTs = _lastBarDate.AddMonths(-_license.GetSeatCount()).AddDays(-1);
                    DateTime endTs = _lastBarDate;

                    // For tick periods the intraday window ends the day before tick history
                    // begins. With a usage count of 5, ticks cover the last 5 days and intraday
                    // bars stop 6 days back, so the ranges do not overlap.
                    if (period < Periodicity.OneMinute)
                    {
                        DateTime minimumDate = _lastBarDate.Date.AddDays(-_license.GetUsageCount());
                        endTs = minimumDate.AddDays(-1);
                    }

                    string urlQueryExt = isEuronext
                        ? string.Format(StringTable.GetString124(), masData.ExpiryDate, masData.UnderlyingTicker, startTs, endTs)
                        : string.Format(StringTable.GetString123(), extSymbol, startTs, endTs);
                    await HandleExtensionHistory(symbol, urlQueryExt, false).ConfigureAwait(false);
                }
            }

            if (!extensionData.IsComplete)
            {
                extensionData.IsComplete = true;
                // Daily history reaches back GetTimeLimit years; a limit of 10 starts ten years
                // before _lastBarDate.
                DateTime tsFi = _lastBarDate.AddYears(-_license.GetTimeLimit());
                string urlQuery2 = isEuronext
                    ? string.Format(StringTable.GetString47(), masData.ExpiryDate, masData.UnderlyingTicker, tsFi)
                    : string.Format(StringTable.GetString46(), extSymbol, tsFi);
                await HandleExtensionHistory(symbol, urlQuery2, true).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// mode true reports completion through IsFailed and mode false through IsPaused. The flag
        /// is set on success, on an empty reply and on error alike, so a failed request still lets
        /// LoadExternal proceed.
        /// </summary>
        private async Task HandleExtensionHistory(string symbol, string url, bool mode)
        {
            try
            {
                string requesterName = mode ? StringTable.GetString126() : StringTable.GetString125();
                string headerName = StringTable.GetString81();
                // The product header is added to the shared client only when it is absent, so
                // repeated downloads do not add it twice.
                if (!_httpClient.DefaultRequestHeaders.TryGetValues(headerName, out _))
                    _httpClient.DefaultRequestHeaders.TryAddWithoutValidation(headerName, RemoteSettings.ProductId);
                var bytes = await _httpClient.GetByteArrayAsync(RemoteSettings.CultureUrl + url).ConfigureAwait(false);
                // An empty reply posts nothing and creates no buffer for the symbol.
                if (bytes.Length != 0)
                {
                    // TryGetValue avoids building a new block when one already exists. GetOrAdd
                    // keeps whichever block was stored first if another download adds one at the
                    // same time.
                    if (!_buffers.TryGetValue(symbol, out BufferBlock<byte[]> deBuffer))
                        deBuffer = _buffers.GetOrAdd(symbol, new BufferBlock<byte[]>());
                    deBuffer.Post(bytes);
                }

                if (mode) _mmf.GetOrCreate(symbol).IsFailed = true;
                else _mmf.GetOrCreate(symbol).IsPaused = true;

                if (RemoteSettings.IsReady)
                    _logger.Info(string.Format(StringTable.GetString127(), requesterName, symbol, bytes.Length, url));
            }
            catch (Exception e)
            {
                if (mode) _mmf.GetOrCreate(symbol).IsFailed = true;
                else _mmf.GetOrCreate(symbol).IsPaused = true;
                _logger.Error(StringTable.GetString128() + e.Message);
            }
        }

        /// <summary>
        /// Follows the same pattern as HandleExtensionHistory, but requests from SuffixUrl, posts
        /// into _extBuffers and uses IsClosed as its completion flag.
        /// </summary>
        private async Task HandleQuoteHistory(string symbol, string url, DateTime fromDate)
        {
            try
            {
                string headerName = StringTable.GetString81();
                if (!_httpClient.DefaultRequestHeaders.TryGetValues(headerName, out _))
                    _httpClient.DefaultRequestHeaders.TryAddWithoutValidation(headerName, RemoteSettings.ProductId);
                var bytes = await _httpClient.GetByteArrayAsync(RemoteSettings.SuffixUrl + url).ConfigureAwait(false);
                if (bytes.Length != 0)
                {
                    if (!_extBuffers.TryGetValue(symbol, out BufferBlock<byte[]> deBuffer))
                        deBuffer = _extBuffers.GetOrAdd(symbol, new BufferBlock<byte[]>());
                    deBuffer.Post(bytes);
                }

                // Set on both success and failure, so the tick flag opens as soon as the request
                // ends.
                _mmf.GetOrCreate(symbol).IsClosed = true;
                if (RemoteSettings.IsReady) _logger.Info(StringTable.GetString129() + symbol);
            }
            catch (Exception e)
            {
                _mmf.GetOrCreate(symbol).IsClosed = true;
                _logger.Error(StringTable.GetString130() + e.Message);
            }
        }

        /// <summary>
        /// Merges the buffered downloads of a symbol into the quote array
        /// </summary>
        private unsafe int LoadExternal(string symbol, Periodicity period, int bars, int count, Quotation* quotes,
            SymbolState extensionData)
        {
            // IsFailed, IsPaused and IsClosed must all be set, either directly by FetchHistory or
            // by a download that has ended.
            if (!extensionData.IsFailed || !extensionData.IsPaused ||
                !extensionData.IsClosed) return bars + 1;

            // This count covers every symbol. A symbol with no buffered data still reaches
            // FillQuoteResponse, with empty lists, when other symbols have pending buffers.
            if (_buffers.Count == 0 && _extBuffers.Count == 0) return bars + 1;

            var sw = Stopwatch.StartNew();
            IList<byte[]> deReceived = null;
            // Drains every payload queued so far, then removes and completes the block, so the
            // same data is not merged twice; a download ending later creates a fresh block.
            if (_buffers.TryGetValue(symbol, out BufferBlock<byte[]> block) && block.TryReceiveAll(out deReceived))
            {
                _buffers.TryRemove(symbol, out _);
                block.Complete();
            }

            IList<byte[]> qotReceived = null;
            if (_extBuffers.TryGetValue(symbol, out BufferBlock<byte[]> qotBlock) &&
                qotBlock.TryReceiveAll(out qotReceived))
            {
                _extBuffers.TryRemove(symbol, out _);
                qotBlock.Complete();
            }

            // Remains bars + 1 if conversion or filling throws, which matches the nothing-merged
            // result.
            int storagePointer = bars + 1;
            try
            {
                List<Quotation> quotesData = GetQuotesFromCollection(deReceived);
                List<Quotation> auxData = GetAuxDataFromCollection(qotReceived);
                storagePointer = FillQuoteResponse(symbol, period, bars, count, quotes, quotesData, auxData);

                if (RemoteSettings.IsReady) _logger.Info(string.Format(StringTable.GetString50(), symbol, sw.Elapsed.TotalMilliseconds));

                // Marks the symbol as merged so that FetchHistory returns early on later calls.
                extensionData.IsLoading = true;
                _quotes.UpdateTotalCount();
            }
            catch (Exception e)
            {
                _logger.Error(StringTable.GetString51() + e.Message);
            }

            return storagePointer;
        }

        /// <summary>
        /// Each payload is a MessagePack list of HistoryBar. A payload that fails to decode is
        /// logged and skipped, and the remaining payloads are still converted.
        /// </summary>
        private List<Quotation> GetQuotesFromCollection(IList<byte[]> receivedBytes)
        {
            var quotes = new List<Quotation>();
            if (receivedBytes == null) return quotes;

            foreach (byte[] data in receivedBytes)
            {
                try
                {
                    List<HistoryBar> historyData = MessagePackSerializer.Deserialize<List<HistoryBar>>(data);
                    historyData.ForEach(hd =>
                    {
                        // Intraday bars are cut to the whole minute, so 10:15:42 becomes 10:15:00;
                        // end-of-day bars keep their time.
                        if (!hd.IsEndOfDay && hd.TradeDate.Second > 0)
                            hd.TradeDate = new DateTime(hd.TradeDate.Year, hd.TradeDate.Month, hd.TradeDate.Day, hd.TradeDate.Hour, hd.TradeDate.Minute, 0);
                        quotes.Add(new Quotation
                        {
                            DateTime = (ulong) new AmiDate(hd.TradeDate, hd.IsEndOfDay, false),
                            Open = (float) hd.Open,
                            High = (float) hd.High,
                            Low = (float) hd.Low,
                            Price = (float) hd.Close,
                            Volume = hd.Volume,
                            OpenInterest = hd.OpenInterest
                        });
                    });
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
            }

            return quotes;
        }

        /// <summary>
        /// Converts tick payloads into single-price Quotations whose open, high, low and close all
        /// equal the tick price.
        /// </summary>
        private List<Quotation> GetAuxDataFromCollection(IList<byte[]> receivedBytes)
        {
            var quotes = new List<Quotation>();
            if (receivedBytes == null) return quotes;

            foreach (byte[] data in receivedBytes)
            {
                try
                {
                    List<HistoryTick> historyData = MessagePackSerializer.Deserialize<List<HistoryTick>>(data);
                    int sameSecond = 1;
                    for (var i = 0; i < historyData.Count; i++)
                    {
                        HistoryTick component = historyData[i];
                        // Time is in whole seconds, so a value of 90 gives one minute thirty
                        // seconds after _bias.
                        DateTime barDate = _bias.AddSeconds(component.Time);
                        if (i > 0)
                        {
                            HistoryTick prevTick = historyData[i - 1];
                            // A tick in the same second as the previous tick gets a millisecond
                            // offset to keep timestamps distinct. The counter does not restart
                            // when the second changes: ticks at t, t, t+1, t+1 get 0, 1, 0 and 2
                            // ms. It wraps to 1 after passing 900, so offsets stay under one
                            // second, and it restarts at 1 for each payload.
                            if (component.Time == prevTick.Time)
                                barDate = barDate.AddMilliseconds(sameSecond++);
                            if (sameSecond > 900) sameSecond = 1;
                        }

                        quotes.Add(new Quotation
                        {
                            DateTime = (ulong) new AmiDate(barDate, false, false),
                            Open = (float) component.Price,
                            High = (float) component.Price,
                            Low = (float) component.Price,
                            Price = (float) component.Price,
                            Volume = component.Quantity,
                            OpenInterest = component.OpenInterest,
                            AuxData1 = 0,
                            AuxData2 = 0
                        });
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(StringTable.GetString52() + e.Message);
                }
            }

            return quotes;
        }

        /// <summary>
        /// Applies the same per-bar conversion as GetQuotesFromCollection, appends to the given
        /// collection and also rewrites TradeDate on the HistoryBar objects passed in.
        /// </summary>
        private static void ExpandHdToQuotes(ICollection<Quotation> quotes, List<HistoryBar> historyData)
        {
            historyData.ForEach(hd =>
            {
                if (!hd.IsEndOfDay && hd.TradeDate.Second > 0)
                    hd.TradeDate = new DateTime(hd.TradeDate.Year, hd.TradeDate.Month, hd.TradeDate.Day, hd.TradeDate.Hour, hd.TradeDate.Minute, 0);
                quotes.Add(new Quotation
                {
                    DateTime = (ulong) new AmiDate(hd.TradeDate, hd.IsEndOfDay, false),
                    Open = (float) hd.Open,
                    High = (float) hd.High,
                    Low = (float) hd.Low,
                    Price = (float) hd.Close,
                    Volume = hd.Volume,
                    OpenInterest = hd.OpenInterest
                });
            });
        }

        /// <summary>
        /// Copies entries 0 through bars inclusive, so the list holds bars + 1 items and bars must
        /// be a valid index into quotes.
        /// </summary>
        private unsafe List<Quotation> DeepQuotesCopyToList(Quotation* quotes, int bars)
        {
            var cache = new List<Quotation>();
            for (var i = 0; i <= bars; i++)
                cache.Add(new Quotation
                {
                    DateTime = quotes[i].DateTime,
                    Open = quotes[i].Open,
                    High = quotes[i].High,
                    Low = quotes[i].Low,
                    Price = quotes[i].Price,
                    Volume = quotes[i].Volume,
                    OpenInterest = quotes[i].OpenInterest,
                    AuxData1 = quotes[i].AuxData1,
                    AuxData2 = quotes[i].AuxData2,
                });
            return cache;
        }

        /// <summary>
        /// Copies the date, price, volume and open-interest fields from r, and sets both aux fields
        /// to 0 instead of copying them.
        /// </summary>
        private static void CopyQuote(out Quotation l, Quotation r)
        {
            l.DateTime = r.DateTime;
            l.Open = r.Open;
            l.High = r.High;
            l.Low = r.Low;
            l.Price = r.Price;
            l.Volume = r.Volume;
            l.OpenInterest = r.OpenInterest;
            l.AuxData1 = 0;
            l.AuxData2 = 0;
        }
        #endregion
    }
}
