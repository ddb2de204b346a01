using System;

namespace PrinoNor.Client.Core.Models
{
    /// <summary>
    /// The host's packed 64-bit date, from the top bit down: Year 12, Month 4, Day 5, Hour 5, Minute 6,
    /// Second 6, MilliSec 10, MicroSec 10, Reserved 5, IsFuturePad 1. An end-of-day bar has Hour 31 and
    /// Minute 63, so it sorts after every intraday bar of its day.
    /// </summary>
    public struct AmiDate
    {
        private const ulong EodHour = 31;
        private const ulong EodMinute = 63;
        private readonly ulong packed;

        public AmiDate(ulong packed)
        {
            this.packed = packed;
        }

        public AmiDate(DateTime date, bool isEod, bool isFuturePad)
        {
            ulong microSec = (ulong)(date.Ticks / 10 % 1000);
            packed = (ulong)date.Year << 52 | (ulong)date.Month << 48 | (ulong)date.Day << 43
                | (isEod ? EodHour << 38 | EodMinute << 32
                    : (ulong)date.Hour << 38 | (ulong)date.Minute << 32 | (ulong)date.Second << 26 | (ulong)date.Millisecond << 16 | microSec << 6)
                | (isFuturePad ? 1UL : 0UL);
        }

        private int Field(int shift, int bits) => (int)(packed >> shift & ((1UL << bits) - 1));

        /// <summary>
        /// The packed date as a DateTime; an end-of-day bar gives its day at midnight.
        /// </summary>
        public DateTime PackedDateTime
        {
            get
            {
                var day = new DateTime(Field(52, 12), Field(48, 4), Field(43, 5));
                if (Field(38, 5) == (int)EodHour)
                    return day;
                return day.AddHours(Field(38, 5)).AddMinutes(Field(32, 6)).AddSeconds(Field(26, 6))
                    .AddMilliseconds(Field(16, 10)).AddTicks(Field(6, 10) * 10L);
            }
        }

        public static explicit operator ulong(AmiDate date) => date.packed;
    }
}
