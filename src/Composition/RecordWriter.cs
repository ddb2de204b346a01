using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App.Text;

namespace Composition
{
    /// <summary>
    /// The host's watch list, in the order the symbols were added; the first is the active symbol.
    /// </summary>
    internal class RecordWriter
    {
        private readonly List<string> symbols = new List<string>();
        private int totalCount;

        internal void Add(List<string> symbolsList)
        {
            lock (symbols)
                symbols.AddRange(symbolsList.Distinct().Where(symbol => !symbols.Contains(symbol)).ToList());
        }

        internal List<string> GetKeys()
        {
            lock (symbols)
                return symbols.ToList();
        }

        internal string PrimeSymbol()
        {
            lock (symbols)
                return symbols.Count > 0 ? symbols[0] : StringTable.GetString4();
        }

        internal void Clear()
        {
            lock (symbols)
                symbols.Clear();
        }

        /// <summary>
        /// Counts the merges of downloaded history into the host's quotes.
        /// </summary>
        internal void UpdateTotalCount() => Interlocked.Increment(ref totalCount);
    }
}
