/*
 * Static entry point through which the host reaches quotes, licensing, master lists and watch-list
 * changes. The static constructor resolves the streaming client, publisher, history loader and
 * record writer from the service provider. It also sets MessagePack defaults and starts a
 * background thread that calls NofityStreamingUpdate about once a second until the process has no
 * main window, then tears everything down. GetQuotesEx is the data path: it admits a ticker
 * against the seat count, honours a pending backfill reset, and otherwise lets the history loader
 * fill the buffer before the publisher adds streamed bars. BackfillQuotes and GetQuotesEx share
 * the reValidated map.
 */
using App.Text;
using Composition;
using HistoryApi.Models;
using MessagePack;
using MessagePack.Resolvers;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PrinoNor.Client.Core.Admin;
using PrinoNor.Client.Core.Models;

namespace PrinoNor.Client.Core
{
    public static class CoreBridge
    {

        static NLog.Logger log;

        static TickHubClient streaming;

        /// <summary>
        /// Tickers marked true by a backfill; GetQuotesEx returns 0 for such a ticker once and sets
        /// the flag back to false.
        /// </summary>
        static ConcurrentDictionary<string, bool> reValidated = new ConcurrentDictionary<string, bool>();

        static TickPublisher publisher;

        static HistoryLoader historyLoader;

        static RecordWriter history;

        /// <summary>
        /// Set to true by PerformCleanup before teardown begins, and readable within the assembly
        /// through GetShutdownRequested.
        /// </summary>
        static bool shutdownRequested;

        /// <summary>
        /// Reads and writes RemoteSettings.Channel directly, so the value has no separate copy
        /// here.
        /// </summary>
        public static string UserId { get => RemoteSettings.Channel; set => RemoteSettings.Channel = value; }

        /// <summary>
        /// Invoked directly by the background loop, so it must be assigned before the first
        /// notification fires after the five-second start delay.
        /// </summary>
        public static Action NofityStreamingUpdate { get; set; }
        public static Action<byte, string> PluginCallback { get; set; }

        /// <summary>
        /// The same seat total caps how many distinct tickers GetQuotesEx admits.
        /// </summary>
        public static int SymbolLimit =>
            LicenseStore.GetInstance().GetTotalSeats();

        internal static bool GetShutdownRequested() => shutdownRequested;

        internal static void SetShutdownRequested(bool value) => shutdownRequested = value;

        public static string Version =>
            Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version;

        /// <summary>
        /// Runs once, before first use of the class; GetRequiredService throws if a service is not
        /// registered, and an exception here leaves every later use of CoreBridge failing with a
        /// TypeInitializationException.
        /// </summary>
        static CoreBridge()
        {
            log = NLog.LogManager.GetCurrentClassLogger();
            streaming = ServiceHost.GetProvider().GetRequiredService<TickHubClient>();

            reValidated = new ConcurrentDictionary<string, bool>();
            publisher = ServiceHost.GetProvider().GetRequiredService<TickPublisher>();
            historyLoader = ServiceHost.GetProvider().GetRequiredService<HistoryLoader>();
            history = ServiceHost.GetProvider().GetRequiredService<RecordWriter>();

            // Changes the process-wide MessagePack defaults, so any serializer call without
            // explicit options uses LZ4 block compression and native DateTime encoding.
            MessagePackSerializer.DefaultOptions = MessagePackSerializerOptions.Standard.WithResolver(CompositeResolver.Create(NativeDateTimeResolver.Instance, StandardResolver.Instance)).WithCompression(MessagePackCompression.Lz4Block);


            // A background thread does not keep the process alive on its own; it runs
            // NotifyUpdate.
            var backgorundthread = new Thread(NotifyUpdate) { IsBackground = true, Name = StringTable.GetString3() };
            backgorundthread.Start();

        }

        /// <summary>
        /// Failures from resolving the client or sending are reported through the callback with
        /// code 9 and the exception message instead of propagating to the caller.
        /// </summary>
        public static async void Validate(Action<byte, MsgRes> callback,  string uid = "",string pwd = "")
        {
            try
            {
                var srvcClient = ServiceHost.GetProvider().GetRequiredService<LicenseClient>();
                await srvcClient.SendReportAsync(callback, StringTable.GetString121(), uid, pwd);
            }
            catch (System.Exception ex)
            {
                callback(9, new MsgRes() { Msg = ex.Message });
            }
   
        }

        public static RecentInfo GetRecentInfo(string ticker, Action<string, RecentInfo> riNotifyCallback)
        {
            var ret = streaming.GetRecentInfo(ticker, riNotifyCallback);

            return ret;
        }
        /// <summary>
        /// Clearing RemoteSettings.Flags empties the admitted-ticker set, so the seat count checked
        /// in GetQuotesEx starts from zero again.
        /// </summary>
        public static void Disconnect()
        {
            var licenseClient = ServiceHost.GetProvider().GetRequiredService<LicenseClient>();
            licenseClient.ClearLicense();

            streaming.ResetRecentInfo(StringTable.GetString4());
            publisher.Clear();
            RemoteSettings.Flags.Clear();
        }

        public static void GetAllTickers()
        {

        }

        /// <summary>
        /// The flag is set first, then the connection is cleared, and the streaming shutdown is
        /// waited on synchronously before history is cleared.
        /// </summary>
        static void PerformCleanup()
        {
            SetShutdownRequested(true);
            Disconnect();
            streaming.ShutdownAsync().Wait();
            history.Clear();
        }

        public static void SetPeriodicity(Periodicity periodicity)
        {
            streaming.SendPeriodicity(periodicity);
        }

        public static void BackfillDay(int days)
        {
        }

        public static void BackfillQuotes(bool all = false)
        {
            EnqueueBackFillQuotes(all);
        }

        /// <summary>
        /// With withalltickers every key held in history is reset, otherwise only ActiveTicker.
        /// Each symbol loses its loader cache and published bars and is marked in reValidated, so
        /// its next GetQuotesEx call returns 0 instead of data.
        /// </summary>
        private static void EnqueueBackFillQuotes(bool withalltickers)
        {
            List<string> symbolslist = new List<string>();

            if (withalltickers == true)
            {
                symbolslist.AddRange(history.GetKeys());
            }
            else
            {
                var symbol = ActiveTicker();
                symbolslist.Add(symbol);
            }

            symbolslist.ForEach(symbol =>
            {
                historyLoader.ResetCache(symbol);
                publisher.Remove(symbol);

                reValidated[symbol] = true;
                log.Info(StringTable.GetString122() + symbol);
            });
        }

        /// <summary>
        /// Waits five seconds before the first notification, then notifies, sleeps one second and
        /// checks for a main window; once that is gone, cleanup runs and the loop breaks, ending
        /// the thread.
        /// </summary>
        private static void NotifyUpdate()
        {
            Thread.Sleep(5000);

            while (true)
            {
                /*
                 * Fires the NotifyEvent once for every 1 second
                 */
                NofityStreamingUpdate();

                Thread.Sleep(1000);

                if (IsApplicationActive() == false)
                {
                    PerformCleanup();
                    Thread.Sleep(1000);
                    break;
                }
            }


        }

        /// <summary>
        /// Returns the count of valid bars in quotes. A new ticker is admitted only while
        /// Flags.Count is below the seat total: with 5 seats and 5 tickers already admitted, a
        /// sixth logs a message and returns lastValid + 1 without touching the buffer.
        /// </summary>
        public static unsafe int GetQuotesEx(string ticker, Periodicity periodicity, int lastValid, int size, Client.Core.Models.Quotation* quotes)
        {
            if (!RemoteSettings.Flags.ContainsKey(ticker))
            {
                if (RemoteSettings.Flags.Count < LicenseStore.GetInstance().GetTotalSeats())
                {

                    RemoteSettings.Flags[ticker] = true;
                }
                else
                {
                    PluginCallback((byte)MESSAGETYPE.MSG_LOG, string.Format(StringTable.GetString5(), RemoteSettings.Flags.Count, LicenseStore.GetInstance().GetTotalSeats()));
                    return lastValid + 1;
                }
            }

            // A pending backfill makes this call return 0 and clears the flag, so the following
            // call fetches history again.
            if (reValidated.TryGetValue(ticker, out bool isvalid) && isvalid)
            {
                reValidated[ticker] = false;
                return 0;
            }
            else
            {
                try
                {
                    // FetchHistory returns an end position, and FillQuotes receives one less than
                    // it, so an end of 100 passes 99; the count from FillQuotes becomes the
                    // result.
                    var predictionEnd = historyLoader.FetchHistory(ticker, periodicity, lastValid, size, quotes);
                    var count = publisher.FillQuotes(ticker, periodicity, predictionEnd - 1, size, quotes);
                    return count;

                }
                catch (System.Exception ex)
                {
                    log.Error(ex);
                }
            }

            // Reached after a logged exception, giving the same lastValid + 1 as a seat-limit
            // refusal.
            return lastValid + 1;
        }

        public static string ActiveTicker()
        {
            return history.PrimeSymbol();
        }

        /// <summary>
        /// A zero main window handle is taken as the application having closed; the Process object
        /// is disposed after the check.
        /// </summary>
        private static bool IsApplicationActive()
        {
            using (Process process = Process.GetCurrentProcess())
                return process.MainWindowHandle != IntPtr.Zero;
        }

        public static async Task<List<LicenseInfo>> License()
        {
            var value =  await ServiceHost.GetProvider().GetService<LicenseFetcher>().FetchLicensesAsync();

            return value;
        }

        public static bool LoadMaster()
        {
            // Result blocks the calling thread until MasterExpiry(false) completes.
            return ServiceHost.GetProvider().GetRequiredService<IMasterController>().MasterExpiry(false).Result;
        }

        public static List<MasterRecord> GetMasterList()
        {
            LoadMaster(); // it returns boolean if success

            // Calls the parameterless MasterExpiry overload after LoadMaster, whose boolean is
            // discarded.
            return ServiceHost.GetProvider().GetRequiredService<IMasterController>().MasterExpiry();
        }

        public static void AddSymbolsToWatchList(List<string> symbolsList)
        {
            history.Add(symbolsList);
        }

        public static string Token()
        {
            return GetToken();
        }

        static string GetToken()
        {
            // The token is the ProductId held in RemoteSettings.
            return RemoteSettings.ProductId;
        }

        public static async Task<bool> TransferLicense()
        {
            // Always completes with false.
            return await Task.FromResult(false);
        }



    }
}
