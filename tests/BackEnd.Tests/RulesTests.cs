/*
 * Tests lower-level parts on their own: feed-model arithmetic and comparisons, licence-string
 * parsing into LicenseStore, the packed date layout that orders quotes, and TickPublisher's
 * merging of streamed ticks into a host array.
 */
using System;
using System.Linq;
using Composition;
using FeedData.Models;
using Microsoft.Extensions.DependencyInjection;
using PrinoNor.Client.Core.Models;
using Xunit;
using static BackEnd.Tests.BridgeFixture;

namespace BackEnd.Tests
{
    [Collection(BridgeFixture.Name)]
    public class RulesTests
    {
        [Fact]
        public void Feed_models_print_update_quantities_and_compare_snapshots()
        {
            // Time counts seconds from a base such that 86400 prints as 1980-01-02 00:00:00.
            var before = new StockData { Ticker = "ACME", Time = 86400, Price = 10, TotalVolume = 1200, Open = 0, High = 11, Low = 9, Avg = 10, BidPrice = 9.9f };
            var after = new StockData { Ticker = "ACME", Time = 86460, Price = 10.5f, TotalVolume = 1500, Open = 10.2f, High = 12, Low = 8, Avg = 10.04f, BidPrice = 9.904f };

            before.UpdateQty(after);
            // UpdateQty gives after.Qty the volume difference, 1500 - 1200 = 300.
            Assert.Equal(300u, after.Qty);
            Assert.Contains("1980-01-02 00:00:00", before.ToString());
            Assert.StartsWith("ACME 86460 Price 10.5 Qty 300 Volume 1500", after.ToTick.ToString());
            Assert.EndsWith(",5", new Eod { Ticker = "ACME", Volume = 5 }.ToString());

            // Field updates carry a one-letter kind, H for High and A for Avg; Price is rejected.
            Sref high = after.ToFieldUpdate("High");
            Assert.Equal(('H', (object)12f), (high.Kind, high.Price));
            Assert.Equal('A', after.ToFieldUpdate("Avg").Kind);
            Assert.ThrowsAny<Exception>(() => after.ToFieldUpdate("Price"));

            Assert.True(before.HasHigherHigh(after));
            Assert.True(before.HasLowerLow(after));
            // The bid moves by 0.004 and the average by 0.04, yet neither counts as a change.
            Assert.False(before.HasQuoteChanged(after));
            Assert.False(before.HasAvgChanged(after));
            // The open check is one-sided: before has open 0 and after has 10.2.
            Assert.True(before.HasOpenPriceMismatch(after));
            Assert.False(after.HasOpenPriceMismatch(before));
        }

        [Fact]
        public void Licence_data_sums_seats_over_packages_and_an_empty_answer_leaves_none()
        {
            LicenseStore store = LicenseStore.GetInstance();
            store.ParseLicenseData("1;channel;A|NSE|2|3|1|5:B|BSE|4|6|2|10");
            // Total seats 6 matches 2 + 4 from the two packages, and the other three values match
            // package B's 6, 2 and 10.
            Assert.Equal((6, 6, 2, 10), (store.GetTotalSeats(), store.GetSeatCount(), store.GetTimeLimit(), store.GetUsageCount()));
            Assert.Equal("channel", RemoteSettings.Channel);

            store.ParseLicenseData("");
            Assert.Equal(0, store.GetTotalSeats());
        }

        [Fact]
        public void Packed_dates_keep_time_order_with_end_of_day_last_in_its_day()
        {
            DateTime time = new DateTime(2026, 12, 11, 23, 59, 59, 999);
            var packed = (ulong)new AmiDate(time, false, false);
            var eod = (ulong)new AmiDate(time, true, false);

            Assert.Equal(time, new AmiDate(packed).PackedDateTime);
            Assert.Equal(time.Date, new AmiDate(eod).PackedDateTime);
            // At the last millisecond of a day, the end-of-day form sorts after the timed form and
            // before the next day's first millisecond; the year sits in bits 52 and up.
            Assert.True(packed < eod && eod < (ulong)new AmiDate(time.AddMilliseconds(1), false, false));
            Assert.Equal(2026UL, packed >> 52);
        }

        [Fact]
        public unsafe void Streamed_ticks_add_only_newer_quotes_and_the_oldest_give_way()
        {
            var publisher = ServiceHost.GetProvider().GetRequiredService<TickPublisher>();
            ServiceHost.GetProvider().GetRequiredService<SymbolStateStore>().GetOrCreate("MRG").IsReady = true;
            DateTime start = Today.AddHours(10);
            // Two quotes at +0 s and +10 s plus one free slot: ticks at +5 and +10 are not newer
            // and are skipped, while +20 and +30 are added and push out the oldest quote, giving
            // 3.
            var quotes = new[] { Quote(start, 1), Quote(start.AddSeconds(10), 2), default };
            foreach (var (seconds, price) in new[] { (5, 3f), (10, 4f), (20, 5f), (30, 6f) })
                publisher.PublishTick("MRG", new Tick { Ticker = "MRG", Time = (uint)RemoteSettings.ToSecondsSinceBase(start.AddSeconds(seconds)), Price = price });

            fixed (Quotation* q = quotes)
                Assert.Equal(3, publisher.FillQuotes("MRG", Periodicity.OneTick, 1, quotes.Length, q));
            Assert.Equal(new[] { (start.AddSeconds(10), 2f), (start.AddSeconds(20), 5f), (start.AddSeconds(30), 6f) }, quotes.Select(Bar));
        }
    }
}
