/*
 * Defines two MessagePack contracts for feed data: a best bid/ask quote and an end-of-day bar.
 * Each member's integer Key sets its position in the serialized array, so renumbering or reusing a
 * key breaks the reading of data written earlier. The quote class also implements IMessage and
 * carries a fixed kind code, while the bar class adds a comma-joined text form.
 */
using System;
using MessagePack;
using System.Runtime.CompilerServices;
using App.Text;

namespace FeedData.Models
{
    [MessagePackObject]
    public class Best : IMessage
    {
        [Key(0)]
        public string Ticker { get; set; }
        [Key(1)]
        public int SegmentId { get; set; }
        [Key(2)]
        public char Kind => 'B';
        [Key(3)]
        public float BidPrice { get; set; }
        [Key(4)]
        public uint BidQty { get; set; }
        [Key(5)]
        public float AskPrice { get; set; }
        [Key(6)]
        public uint AskQty { get; set; }
        [Key(7)]
        public uint Time { get; set; }
    }

    [MessagePackObject]
    public class Eod
    {
        [Key(0)]
        public string Ticker { get; set; }
        [Key(1)]
        public DateTimeOffset ExpiryDate { get; set; }
        [Key(2)]
        public DateTimeOffset TradeDate { get; set; }
        [Key(3)]
        public decimal Open { get; set; }
        [Key(4)]
        public decimal High { get; set; }
        [Key(5)]
        public decimal Low { get; set; }
        [Key(6)]
        public decimal Close { get; set; }
        [Key(7)]
        public uint Oi { get; set; }
        [Key(8)]
        public uint Volume { get; set; }
        [Key(9)]
        public decimal Turnover { get; set; }
        [Key(10)]
        public bool IsEod { get; set; }
        [Key(11)]
        public int SymbolId { get; set; }
        [Key(12)]
        public byte SegmentId { get; set; }
        [Key(13)]
        public uint EpochTime { get; set; }
        [Key(14)] 
        [IgnoreMember] public long Id { get; set; }
        [Key(15)]
        public string Key { get; set; }

        /// <summary>
        /// Joins only seven fields with commas and uses TradeDate.DateTime, so the offset is
        /// dropped; e.g. Ticker ABC, Open 10, High 12, Low 9, Close 11, Volume 500 gives ABC, then
        /// the date text, then 10,12,9,11,500.
        /// </summary>
        public override string ToString()
        {
            return string.Join(",", Ticker, TradeDate.DateTime, Open, High, Low, Close, Volume);
        }
    }
}
