/*
 * Enums for bar periods and for tracking recent-quote updates; both flag enums use single-bit
 * values, so several can be OR-combined and tested with HasFlag or bitwise AND.
 */
using System;

namespace PrinoNor.Client.Core.Models
{
    public enum Periodicity//実装側用語:当該 Enum 型変数 が 表現 する 情報 の 種別
    {
        /// <summary>
        /// Values are period lengths in seconds, e.g. FiveMinutes = 300 and EndOfDay = 86400.
        /// </summary>
        OneTick = 0,
        OneSecond = 1,
        OneMinute = 60,
        FiveMinutes = 60 * 5,
        FifteenMinutes = 60 * 15,
        OneHour = 60 * 60,
        EndOfDay = 60 * 60 * 24
    }
    [Flags()]
    public enum RecentInfoStatus//現在値データの値更新通知用フラグ
    {
        /// <summary>
        /// Example: Update | Trade gives 0x0005.
        /// </summary>
        Update = 0x0001,
        BidAsk = 0x0002,
        Trade = 0x0004,
        BarsReady = 0x0008,
        Incomplete = 0x0010,
        NewBid = 0x0020,
        NewAsk = 0x0040,
    }
    [Flags()]
    public enum RecentInfoField
    {
        /// <summary>
        /// Bits run up to 0x4000, so all fields fit in 15 bits.
        /// </summary>
        Last = 0x0001,
        Open = 0x0002,
        HighLow = 0x0004,
        TradeVol = 0x0008,
        TotalVol = 0x0010,
        OpenInt = 0x0020,
        PrevChange = 0x0040,
        Bid = 0x0080,
        Ask = 0x0100,
        EPS = 0x0200,
        Dividend = 0x0400,
        Shares = 0x0800,
        Week52 = 0x1000,
        DateUpdated = 0x2000,
        DateChanged = 0x4000
    }
}
