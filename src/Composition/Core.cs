/*
 * Keeps one mutable SymbolState per ticker string in a concurrent dictionary, so every caller that
 * asks for a ticker reads and sets flags on the same shared object. TickPublisher uses IsRequested
 * and IsReady from these states to decide when to download history and when to drain its tick
 * buffer.
 */
using System;
using System.Collections.Concurrent;

namespace Composition
{
    /// <summary>
    /// Every flag starts false and both DateTime values start at their default. This class never
    /// changes them itself, so callers own every transition.
    /// </summary>
    internal class SymbolState
    {
        public string Symbol { get; set; }

        public bool IsLoading { get; set; } = false;

        public bool IsRequested { get; set; } = false;

        public bool IsReady { get; set; } = false;

        public DateTime LastFetched { get; set; }

        public DateTime RequestedAt { get; set; }

        public bool IsComplete { get; set; }

        public bool IsFailed { get; set; }

        public bool IsStale { get; set; }

        public bool IsPaused { get; set; } = false;

        public bool IsSubscribed { get; set; } = false;

        public bool IsClosed { get; set; } = false;

        public bool IsHistoryLoaded { get; set; } = false;
    }

    internal class SymbolStateStore
    {
        private readonly ConcurrentDictionary<string, SymbolState> states;

        public SymbolStateStore()
        {
            states = new ConcurrentDictionary<string, SymbolState>();
        }

        /// <summary>
        /// Two callers racing on a new ticker get the same state object.
        /// </summary>
        internal SymbolState GetOrCreate(string ticker)
        {
            // The plain lookup avoids building a state when one already exists. On a miss,
            // GetOrAdd keeps whichever object was stored first, so the one built here may be
            // discarded.
            if (states.TryGetValue(ticker, out var d))
                return d;
            d = new SymbolState {Symbol = ticker};
            return states.GetOrAdd(ticker, d);
        }

        public void Remove(string ticker)
        {
            states.TryRemove(ticker, out _);
        }

        /// <summary>
        /// A null or empty ticker clears every state. Any other ticker acts like Remove. A removed
        /// ticker gets fresh all-false flags on its next GetOrCreate.
        /// </summary>
        public void Reset(string ticker = "")
        {
            if (string.IsNullOrEmpty(ticker))
                states.Clear();
            else
                states.TryRemove(ticker, out _);
        }
    }
}
