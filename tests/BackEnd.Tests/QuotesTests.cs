/*
 * Checks how CoreBridge fills a host quote array for tick, minute-bar and end-of-day
 * periodicities, merging downloaded data with quotes already present and keeping only the newest
 * entries when the array is short. In GetQuotes calls, and in the last argument of Load when a
 * host array is passed, the number matches the index of the last filled host slot, or -1 for none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using Composition;
using Microsoft.Extensions.DependencyInjection;
using PrinoNor.Client.Core;
using PrinoNor.Client.Core.Models;
using Xunit;
using static BackEnd.Tests.BridgeFixture;

namespace BackEnd.Tests
{
    [Collection(BridgeFixture.Name)]
    public class QuotesTests
    {
        private static readonly DateTime Day1 = Today.AddDays(-2), Day2 = Today.AddDays(-1);
        private readonly BridgeFixture fixture;

        public QuotesTests(BridgeFixture fixture)
        {
            this.fixture = fixture;
            License(50);
        }

        [Fact]
        public void Host_closed_cleanup_notifies_then_disconnects_and_freezes_quotes()
        {
            Assert.True(fixture.CleanupNotified >= 1);
            // Values recorded by the fixture during cleanup: the result 2 matches the two quotes
            // kept, and the third slot still has a zero timestamp.
            Assert.Equal(("", 0, ""), fixture.CleanupState);
            Assert.Equal(2, fixture.CleanupResult);
            Assert.Equal(new[] { (Today.AddHours(9), 7f), (Today.AddHours(10), 8f) }, fixture.CleanupQuotes.Take(2).Select(Bar));
            Assert.Equal(0UL, fixture.CleanupQuotes[2].DateTime);
        }

        [Fact]
        public void Tick_periodicity_merges_ticks_and_end_of_day_bars()
        {
            Quotation[] quotes = Load("TCK", Periodicity.OneTick, 8);

            // As times of day: 36030 s is 10:00:30, 36070 s is 10:01:10, 555 min is 9:15 and 33320
            // s is 9:15:20; each midnight-dated end-of-day bar follows its day's ticks.
            Assert.Equal(new[]
            {
                (Day1.AddHours(10), 100f), (Day1.AddSeconds(36030), 102f), (Day1.AddSeconds(36070), 101f), (Day1, 101f),
                (Day2.AddHours(11), 103f), (Day2, 103f), (Today.AddMinutes(555), 104f), (Today.AddSeconds(33320), 105f)
            }, quotes.Select(Bar));
        }

        [Fact]
        public void Bar_periodicity_maps_the_ticker_and_lays_newer_ticks_after_the_bars()
        {
            CoreBridge.LoadMaster();
            Quotation[] quotes = Load("BARS", Periodicity.OneMinute, 7);

            // The 9:15:20 tick is expected after today's 9:15 minute bar, although both close at
            // 105.
            Assert.Equal(new[]
            {
                (Day1.AddHours(10), 102f), (Day1.AddSeconds(36060), 101f), (Day1, 101f), (Day2.AddHours(11), 103f),
                (Day2, 103f), (Today.AddMinutes(555), 105f), (Today.AddSeconds(33320), 105f)
            }, quotes.Select(Bar));
            Assert.Equal((100f, 102f, 100f, 30f), (quotes[0].Open, quotes[0].High, quotes[0].Low, quotes[0].Volume));
        }

        [Fact]
        public void End_of_day_periodicity_asks_by_expiry_and_underlying()
        {
            CoreBridge.LoadMaster();
            Quotation[] quotes = Load("EURX", Periodicity.EndOfDay, 4);

            Assert.Equal(new[] { (Day1, 101f), (Day2, 103f), (Today.AddMinutes(555), 104f), (Today.AddSeconds(33320), 105f) },
                quotes.Select(Bar));
            Assert.Equal(35f, quotes[0].Volume);

            // With last index 1, the older host bar at Day1-5 stays in front, while the host's
            // Day1 value 999 gives way to the downloaded 101.
            var host = new[] { Quote(Day1.AddDays(-5), 50, true), Quote(Day1, 999, true), default, default, default, default };
            Assert.Equal(new[] { (Day1.AddDays(-5), 50f), (Day1, 101f), (Day2, 103f), (Today.AddMinutes(555), 104f), (Today.AddSeconds(33320), 105f) },
                Load("EODH", Periodicity.EndOfDay, 5, host, 1).Select(Bar));
        }

        [Fact]
        public void Merge_keeps_host_quotes_once_and_only_the_newest_that_fit()
        {
            var host = new Quotation[100];
            host[0] = Quote(Day2.AddHours(11), 999);
            host[1] = Quote(Day2.AddHours(12), 50);
            Quotation[] merged = Load("HOST", Periodicity.OneMinute, 6, host, 1);

            // The downloaded Day2 11:00 bar replaces the host's 999; the host's 12:00 quote,
            // matched by no downloaded bar, appears exactly once.
            Assert.Equal(new[]
            {
                (Day1.AddHours(10), 102f), (Day1.AddSeconds(36060), 101f), (Day2.AddHours(11), 103f),
                (Day2.AddHours(12), 50f), (Today.AddMinutes(555), 105f), (Today.AddSeconds(33320), 105f)
            }, merged.Select(Bar));

            Quotation[] newest = Load("SIZE", Periodicity.OneMinute, 3, new Quotation[3]);
            // With three slots, only the three newest entries are kept.
            Assert.Equal(new[] { (Day2, 103f), (Today.AddMinutes(555), 105f), (Today.AddSeconds(33320), 105f) }, newest.Select(Bar));
        }

        [Fact]
        public void Nothing_downloaded_leaves_the_host_quotes()
        {
            var quotes = new[] { Quote(Day2.AddHours(9), 1), Quote(Day2.AddHours(10), 2), default };
            var state = ServiceHost.GetProvider().GetRequiredService<SymbolStateStore>().GetOrCreate("NONE");

            // Polled until GetQuotes returns the two host quotes unchanged while the symbol's
            // state reports loading.
            Assert.True(WaitUntil(() => GetQuotes("NONE", Periodicity.OneMinute, 1, quotes) == 2 && state.IsLoading, 15));
            Assert.Equal(new[] { (Day2.AddHours(9), 1f), (Day2.AddHours(10), 2f) }, quotes.Take(2).Select(Bar));
            Assert.Equal(0UL, quotes[2].DateTime);
        }

        [Fact]
        public void Seats_admit_no_ticker_past_the_licence_until_disconnect()
        {
            // Disconnecting first frees seats held from earlier tests, so SEAT1 takes the only
            // seat.
            CoreBridge.Disconnect();
            License(1);
            var quotes = new Quotation[10];
            GetQuotes("SEAT1", Periodicity.OneMinute, -1, quotes);
            fixture.Messages.Clear();

            // SEAT2 finds no seat: the call returns 5 for last index 4, and a log message with the
            // counts 1 and 1 is sent.
            Assert.Equal(5, GetQuotes("SEAT2", Periodicity.OneMinute, 4, quotes));
            Assert.Contains(((byte)MESSAGETYPE.MSG_LOG, string.Format(StringTable.GetString5(), 1, 1)), fixture.Messages);

            CoreBridge.Disconnect();
            GetQuotes("SEAT2", Periodicity.OneMinute, 4, quotes);
            // Once SEAT1 is disconnected, SEAT2 gets the seat and is the only ticker left in
            // Flags.
            Assert.Equal(new[] { "SEAT2" }, RemoteSettings.Flags.Keys);
        }

        [Fact]
        public void Backfill_returns_zero_once_then_loads_afresh()
        {
            ServiceHost.GetProvider().GetRequiredService<RecordWriter>().Clear();
            CoreBridge.AddSymbolsToWatchList(new List<string> { "BFL" });
            var quotes = new Quotation[100];
            Load("BFL", Periodicity.OneMinute, 7, quotes);
            fixture.PostTick($"BFL,{Today:yyyy-MM-dd} 10:00:00,107,1,6");

            CoreBridge.BackfillQuotes();

            // The first request after BackfillQuotes returns 0; the next full load brings the data
            // back, ending with the posted 10:00 tick.
            Assert.Equal(0, GetQuotes("BFL", Periodicity.OneMinute, 6, quotes));
            Quotation[] fresh = Load("BFL", Periodicity.OneMinute, 7, new Quotation[100]);
            Assert.Equal((Today.AddHours(10), 107f), Bar(fresh.Last()));
        }
    }
}
