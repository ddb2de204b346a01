/*
 * Drives CoreBridge against the server run by the shared BridgeFixture, checking licence
 * validation, master-list loading, watch-list order and the live tick path. Classes in the same
 * collection share one fixture and xUnit runs them one after another, so a static setting changed
 * here must be put back by the test that changes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Composition;
using Microsoft.Extensions.DependencyInjection;
using PrinoNor.Client.Core;
using PrinoNor.Client.Core.Admin;
using PrinoNor.Client.Core.Models;
using Xunit;
using static BackEnd.Tests.BridgeFixture;

namespace BackEnd.Tests
{
    [Collection(BridgeFixture.Name)]
    public class BridgeTests
    {
        private readonly BridgeFixture fixture;

        /// <summary>
        /// xUnit builds a new instance for each test, so License(50) runs before every test and
        /// undoes a lower seat count left behind by an earlier one.
        /// </summary>
        public BridgeTests(BridgeFixture fixture)
        {
            this.fixture = fixture;
            License(50);
        }

        /// <summary>
        /// Wraps the callback-style Validate in an awaitable result; TrySetResult ignores any
        /// second callback, and WaitAsync fails the test with a TimeoutException after 15 seconds.
        /// </summary>
        private static Task<(byte Code, string Msg)> Validate(string uid, string pwd)
        {
            var answer = new TaskCompletionSource<(byte Code, string Msg)>();
            CoreBridge.Validate((code, res) => answer.TrySetResult((code, res.Msg)), uid, pwd);
            return answer.Task.WaitAsync(TimeSpan.FromSeconds(15));
        }

        [Fact]
        public async Task Licence_server_stand_in_refuses_both_record_forms_and_the_package_list()
        {
            Assert.Equal((3, LicenceServer.Refusal), await Validate("", ""));
            Assert.Equal((3, LicenceServer.Refusal), await Validate("user", "secret"));
            Assert.Null(await CoreBridge.License());

            string server = RemoteSettings.ServerUrl;
            // Nothing listens on port 1 of the loopback address, so validation is expected to
            // report code 9; the finally block restores the server address for later tests.
            RemoteSettings.ServerUrl = "http://127.0.0.1:1/";
            try
            {
                Assert.Equal(9, (await Validate("", "")).Code);
            }
            finally
            {
                RemoteSettings.ServerUrl = server;
            }
        }

        [Fact]
        public void Master_list_is_loaded_from_the_server()
        {
            Assert.True(CoreBridge.LoadMaster());

            List<HistoryApi.Models.MasterRecord> master = CoreBridge.GetMasterList();
            // BARS maps to the current ticker BARS-F and EURX has none, which the bar and
            // end-of-day tests rely on.
            Assert.Equal(new[] { ("BARS", "BARS-F"), ("EURX", null) }, master.Select(m => (m.Ticker, m.CurrentTicker)));
            Assert.Equal(Today.AddDays(30), master[1].ExpiryDate);
        }

        [Fact]
        public void Watch_list_makes_the_first_symbol_active()
        {
            ServiceHost.GetProvider().GetRequiredService<RecordWriter>().Clear();

            CoreBridge.AddSymbolsToWatchList(new List<string> { "W1", "W2" });
            // W2 is repeated, yet the active ticker stays W1, the first symbol added.
            CoreBridge.AddSymbolsToWatchList(new List<string> { "W2", "W3" });

            Assert.Equal("W1", CoreBridge.ActiveTicker());
        }

        [Fact]
        public async Task Live_ticks_need_a_product_id_then_reach_quotes_and_recent_info_until_disconnect()
        {
            RemoteSettings.ProductId = null;
            GetQuotes("NOID", Periodicity.OneTick, -1, new Quotation[10]);
            // With no product id, no subscription to NOID may appear within two seconds.
            Assert.False(WaitUntil(() => fixture.ServerConsole.ToString().Contains("subscribed to NOID"), 2));

            RemoteSettings.ProductId = "product";
            CoreBridge.SetPeriodicity(Periodicity.OneMinute);
            var quotes = new Quotation[100];
            Load("LIVE", Periodicity.OneTick, 8, quotes);
            Assert.True(WaitUntil(() => fixture.ServerConsole.ToString().Contains("subscribed to LIVE"), 15));
            Assert.Contains(((byte)CoreBridgeActionFlags.OnConnected, App.Text.StringTable.GetString154()), fixture.Messages);
            Assert.Contains("periodicity: OneMinute", fixture.ServerConsole.ToString());

            var updated = new TaskCompletionSource<(string, RecentInfo)>();
            CoreBridge.GetRecentInfo("LIVE", (ticker, info) => updated.TrySetResult((ticker, info)));
            int notified = fixture.Notified;
            fixture.PostTick($"LIVE,{Today:yyyy-MM-dd} 12:00:00,110,9,7");

            (string name, RecentInfo recent) = await updated.Task.WaitAsync(TimeSpan.FromSeconds(15));
            // The expected total volume of 16 is the sum of the tick's last two fields, 9 and 7.
            Assert.Equal(("LIVE", 110f, 9f, 16f), (name, recent.fLast, recent.fTradeVol, recent.fTotalVol));
            Assert.True(fixture.Notified > notified);
            // Eight quotes were loaded (last index 7), so 9 means the posted tick was appended at
            // index 8.
            Assert.Equal(9, GetQuotes("LIVE", Periodicity.OneTick, 7, quotes));
            Assert.Equal((Today.AddHours(12), 110f), Bar(quotes[8]));

            CoreBridge.Disconnect();
            // After disconnecting, the ticker's recent info reads back as zero.
            Assert.Equal(0f, CoreBridge.GetRecentInfo("LIVE", null).fLast);
            Assert.Empty(RemoteSettings.Flags);
        }
    }
}
