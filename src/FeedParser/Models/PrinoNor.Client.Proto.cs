/*
 * Declares MessagePack contracts for symbol records, historical bars and ticks, and master
 * records, across two namespaces. Each class is a plain data holder whose integer Key attributes
 * give member positions in the serialized array, so keys must stay unique within a class and
 * unchanged once data exists. None of these classes calls another; a reader and a writer must use
 * the same class layout.
 */
using System;
using MessagePack;

namespace FeedParser.Models
{
    [MessagePackObject]
    public class Symbol
    {
        [Key(0)]
        public byte SegmentId { get; set; }
        [Key(1)]
        public string Ticker { get; set; }
        [Key(2)]
        public string CurrentTicker { get; set; }
        [Key(3)]
        public bool Del { get; set; }
        [Key(4)]
        public DateTime ExpiryDate { get; set; }
        [Key(5)]
        public string Key { get; set; }
    }
}
namespace HistoryApi.Models
{
    [MessagePackObject]
    public class HistoryBar
    {
        [Key(0)]
        public string Ticker { get; set; }
        [Key(1)]
        public DateTime TradeDate { get; set; }
        [Key(2)]
        public decimal Open { get; set; }
        [Key(3)]
        public decimal High { get; set; }
        [Key(4)]
        public decimal Low { get; set; }
        [Key(5)]
        public decimal Close { get; set; }
        /// <summary>
        /// Volume and open interest are signed 32-bit ints here, so values above int.MaxValue
        /// cannot be held.
        /// </summary>
        [Key(6)]
        public int Volume { get; set; }
        [Key(7)]
        public int OpenInterest { get; set; }
        [Key(8)]
        public bool IsEndOfDay { get; set; }


    }
    [MessagePackObject]
    public class HistoryTick
    {
        [Key(0)]
        public string Ticker { get; set; }
        [Key(1)]
        public int Time { get; set; }
        [Key(2)]
        public decimal Price { get; set; }
        [Key(3)]
        public int Quantity { get; set; }
        [Key(4)]
        public int OpenInterest { get; set; }
    }
    [MessagePackObject]
    public class MasterRecord
    {
        [Key(0)]
        public byte ExchangeId { get; set; }
        [Key(1)]
        public string Ticker { get; set; }
        [Key(2)]
        public string AltTicker { get; set; }
        [Key(3)]
        public string CurrentTicker { get; set; }
        [Key(4)]
        public DateTime ExpiryDate { get; set; }
        [Key(5)]
        public string UnderlyingTicker { get; set; }
        [Key(6)]
        public string Instrument { get; set; }
        [Key(7)]
        public string TertiaryTicker { get; set; }
    }
    /// <summary>
    /// Repeats MasterRecord's keys 0 to 7 with the same names and types in the same order, then
    /// adds strike price and tick size at 8 and 9; keeping the two layouts identical for keys 0 to
    /// 7 means editing both classes together.
    /// </summary>
    [MessagePackObject]
    public class MasterRecordWithQuote
    {
        [Key(0)]
        public byte ExchangeId { get; set; }
        [Key(1)]
        public string Ticker { get; set; }
        [Key(2)]
        public string AltTicker { get; set; }
        [Key(3)]
        public string CurrentTicker { get; set; }
        [Key(4)]
        public DateTime ExpiryDate { get; set; }
        [Key(5)]
        public string UnderlyingTicker { get; set; }
        [Key(6)]
        public string Instrument { get; set; }
        [Key(7)]
        public string TertiaryTicker { get; set; }
        [Key(8)]
        public decimal StrikePrice { get; set; }
        [Key(9)]
        public int TickSize { get; set; }

    }
}
