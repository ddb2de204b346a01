using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Composition;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PrinoNor.Client.Core;
using PrinoNor.Client.Core.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    [CollectionDefinition(BridgeFixture.Name)]
    public class BridgeCollection : ICollectionFixture<BridgeFixture>
    {
    }

    /// <summary>
    /// One stub server and one CoreBridge for the whole run. CoreBridge's notifier thread runs the
    /// host-closed cleanup about 6 s after its first use (no window here): the fixture waits for it,
    /// keeps what it saw, then lets the other tests run with the shutdown flag cleared.
    /// </summary>
    public sealed class BridgeFixture : IDisposable
    {
        public const string Name = "bridge";
        public static readonly DateTime Today = DateTime.Today;
        public static readonly string[] Symbols = { "TCK", "BARS", "EURX", "HOST", "SIZE", "BFL", "LIVE", "GLOBEX", "EODH" };

        private readonly WebApplication server;
        private int notified;

        public BridgeFixture()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllLines(Path.Combine(dir, "ticks.txt"), Symbols.SelectMany(s => new[]
            {
                $"{s},{Today.AddDays(-2):yyyy-MM-dd} 10:00:00,100,10,1",
                $"{s},{Today.AddDays(-2):yyyy-MM-dd} 10:00:30,102,20,2",
                $"{s},{Today.AddDays(-2):yyyy-MM-dd} 10:01:10,101,5,3",
                $"{s},{Today.AddDays(-1):yyyy-MM-dd} 11:00:00,103,7,4",
                $"{s},{Today:yyyy-MM-dd} 09:15:00,104,3,5",
                $"{s},{Today:yyyy-MM-dd} 09:15:20,105,4,6"
            }));
            File.WriteAllLines(Path.Combine(dir, "master.txt"), new[]
            {
                "1,BARS,BARS-H,BARS-F,,,EQ,",
                $"3,EURX,,,{Today.AddDays(30):yyyy-MM-dd},EURXU,FUT,"
            });
            Console.SetOut(TextWriter.Synchronized(ServerConsole));
            server = StubServer.Build(new[] { Path.Combine(dir, "ticks.txt"), Path.Combine(dir, "master.txt"), "--urls", "http://127.0.0.1:0" });
            server.StartAsync().Wait();
            RemoteSettings.ServerUrl = server.Urls.First() + "/";

            CoreBridge.NofityStreamingUpdate = () => Interlocked.Increment(ref notified);
            CoreBridge.PluginCallback = (code, text) => Messages.Enqueue((code, text));
            CoreBridge.AddSymbolsToWatchList(new List<string> { "ACME" });
            RemoteSettings.ProductId = "product";
            License(50);
            RemoteSettings.Flags["ACME"] = true;

            // PerformCleanup sets the shutdown flag first and clears the watch list last.
            WaitUntil(() => CoreBridge.GetShutdownRequested() && CoreBridge.ActiveTicker() == "", 20);
            CleanupNotified = Notified;
            CleanupState = (RemoteSettings.ProductId, RemoteSettings.Flags.Count, CoreBridge.ActiveTicker());
            CleanupQuotes = new[] { Quote(Today.AddHours(9), 7), Quote(Today.AddHours(10), 8), default };
            CleanupResult = GetQuotes("TCK", Periodicity.OneTick, 1, CleanupQuotes);
            CoreBridge.SetShutdownRequested(false);
        }

        public StringWriter ServerConsole { get; } = new StringWriter();
        public ConcurrentQueue<(byte Code, string Text)> Messages { get; } = new ConcurrentQueue<(byte Code, string Text)>();
        public int Notified => Volatile.Read(ref notified);
        public int CleanupNotified { get; }
        public (string ProductId, int Seats, string ActiveTicker) CleanupState { get; }
        public Quotation[] CleanupQuotes { get; }
        public int CleanupResult { get; }

        public static void License(int seats) =>
            LicenseStore.GetInstance().ParseLicenseData($"1;user;PKG|SEG|{seats}|1|1|5");

        public static Quotation Quote(DateTime time, float price, bool isEod = false) => new Quotation
        {
            DateTime = (ulong)new AmiDate(time, isEod, false), Open = price, High = price, Low = price, Price = price
        };

        public static unsafe int GetQuotes(string ticker, Periodicity periodicity, int lastValid, Quotation[] quotes)
        {
            fixed (Quotation* q = quotes)
                return CoreBridge.GetQuotesEx(ticker, periodicity, lastValid, quotes.Length, q);
        }

        /// <summary>
        /// Calls GetQuotesEx as the host does, each time with the last valid index it returned, until
        /// count quotes are valid or 15 s have passed; returns the valid quotes. The second call waits
        /// until the downloads that the first one started are in, so that live ticks filling the array
        /// first do not open the merge before the history has arrived.
        /// </summary>
        public static Quotation[] Load(string ticker, Periodicity periodicity, int count, Quotation[] quotes = null, int lastValid = -1)
        {
            quotes = quotes ?? new Quotation[100];
            SymbolState state = ServiceHost.GetProvider().GetRequiredService<SymbolStateStore>().GetOrCreate(ticker);
            lastValid = GetQuotes(ticker, periodicity, lastValid, quotes) - 1;
            WaitUntil(() => state.IsFailed && state.IsPaused && state.IsClosed, 15);
            WaitUntil(() => (lastValid = GetQuotes(ticker, periodicity, lastValid, quotes) - 1) + 1 >= count, 15);
            return quotes.Take(lastValid + 1).ToArray();
        }

        public static (DateTime Time, float Price) Bar(Quotation quote) =>
            (new AmiDate(quote.DateTime).PackedDateTime, quote.Price);

        public string PostTick(string line)
        {
            using (var client = new HttpClient())
                return client.PostAsync(RemoteSettings.ServerUrl + "ticks", new StringContent(line)).Result.Content.ReadAsStringAsync().Result;
        }

        public static bool WaitUntil(Func<bool> condition, int seconds)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > deadline) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose() => server.StopAsync().Wait();
    }
}
