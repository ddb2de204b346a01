using System;
using System.Collections.Generic;
using FeedData.Models;
using PrinoNor.Client.Core.Models;

namespace Composition
{
    internal partial class TickPublisher
    {
        /// <summary>
        /// Lays the ticks, in time order, after the quote at start, skipping every tick that is not
        /// newer than the last quote laid. At most end quotes stay valid: when the ticks would pass
        /// end, the oldest quotes give way. Returns how many quotes are valid.
        /// </summary>
        private unsafe int MergeQuotes(int start, int end, Quotation* quote, List<Tick> ticks, bool noStreaming)
        {
            var added = new List<Quotation>();
            ulong last = start >= 0 ? quote[start].DateTime : 0;
            foreach (Tick tick in ticks)
            {
                ToQuotation(out Quotation q, tick);
                if (q.DateTime <= last) continue;
                added.Add(q);
                last = q.DateTime;
            }

            int valid = start + 1;
            int kept = Math.Max(0, Math.Min(valid, end - added.Count));
            int dropped = Math.Max(0, added.Count - end);
            for (var i = 0; i < kept; i++)
                quote[i] = quote[valid - kept + i];
            for (var i = dropped; i < added.Count; i++)
                quote[kept + i - dropped] = added[i];
            return kept + added.Count - dropped;
        }
    }
}
