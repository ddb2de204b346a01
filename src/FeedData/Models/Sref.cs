/*
 * Defines a MessagePack message that carries one value for a ticker and segment, with a
 * caller-chosen Kind char. StockData.ToFieldUpdate builds these, taking Kind from its tag map and
 * Price from a property read by reflection.
 */
using System.Diagnostics;
using MessagePack;

namespace FeedData.Models
{
    [MessagePackObject]
    public class Sref : IMessage
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private char _kind;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _ticker;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private int _segmentId;

        /// <summary>
        /// Typed as object because ToFieldUpdate stores whatever the reflected property returns,
        /// boxed, such as a float price or a uint Oi.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private object _price;

      

        /// <summary>
        /// Marked for MessagePack to use on deserialization; Kind is the only value it takes, and
        /// it is also the only member with no default here.
        /// </summary>
        [SerializationConstructor]
        public Sref(char kind)
        {
            Kind = kind;
        }
        [Key(0)]
        public char Kind
        {
            get => _kind;
            set => _kind = value;
        }
       [Key(1)]
        public string Ticker
        {
            get => _ticker;
            set => _ticker = value;
        }

        [Key(2)]
        public int SegmentId
        {
            get => _segmentId;
            set => _segmentId = value;
        }
        [Key(3)]
        public object Price
        {
            get => _price;
            set => _price = value;
        }
    }
}
