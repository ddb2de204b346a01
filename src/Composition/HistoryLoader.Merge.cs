using System.Collections.Generic;
using System.Linq;
using PrinoNor.Client.Core.Models;

namespace Composition
{
    internal partial class HistoryLoader
    {
        /// <summary>
        /// Merges the host's quotes (up to index bars; none when bars <= 0), the downloaded bars and the
        /// downloaded ticks in time order, one quote per time, a downloaded quote replacing the host's
        /// quote of the same time. The newest count quotes at most are written back; the result is how
        /// many are valid, or bars + 1 when nothing was downloaded.
        /// </summary>
        private unsafe int FillQuoteResponse(string symbol, Periodicity period, int bars, int count, Quotation* quotes,
            List<Quotation> quotesData, List<Quotation> auxData)
        {
            if (quotesData.Count == 0 && auxData.Count == 0) return bars + 1;

            var merged = new SortedDictionary<ulong, Quotation>();
            if (bars > 0)
                foreach (Quotation quote in DeepQuotesCopyToList(quotes, bars))
                    merged[quote.DateTime] = quote;
            foreach (Quotation quote in quotesData.Concat(auxData))
                merged[quote.DateTime] = quote;

            List<Quotation> newest = merged.Values.Skip(merged.Count - count).ToList();
            for (var i = 0; i < newest.Count; i++)
                CopyQuote(out quotes[i], newest[i]);
            return newest.Count;
        }
    }
}
