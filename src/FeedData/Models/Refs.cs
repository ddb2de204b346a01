/*
 * Defines the MessagePack message of type 'V', which carries a ticker and segment with Open,
 * Close, High, Low, Avg and Oi values. Integer keys 0 to 8 fix each member's position in the
 * serialized array. The private backing fields are hidden from the debugger, so only the
 * properties show when inspecting an instance.
 */
using System.Diagnostics;
using MessagePack;

namespace FeedData.Models
{
    /// <summary>
    /// With integer Key attributes MessagePack writes members by key index, so renumbering or
    /// reusing a key changes the wire layout that readers of these messages rely on.
    /// </summary>
    [MessagePackObject]
    public class Refs : IMessage
    {
        /// <summary>
        /// DebuggerBrowsable Never on this and every other backing field keeps duplicate entries
        /// out of the debugger view; the matching property still shows the value.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _ticker;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private int _segmentId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _open;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _close;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _high;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _low;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _avg;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private uint _oi;


        /// <summary>
        /// Kind has no setter and always returns 'V'; writing it at key 0 puts the type tag first
        /// in the payload, next to the 'S' and 'T' tags of the sibling message types.
        /// </summary>
        [Key(0)]
        public char Kind => 'V';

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
        public float Open
        {
            get => _open;
            set => _open = value;
        }

        [Key(4)]
        public float Close
        {
            get => _close;
            set => _close = value;
        }

        [Key(5)]
        public float High
        {
            get => _high;
            set => _high = value;
        }

        [Key(6)]
        public float Low
        {
            get => _low;
            set => _low = value;
        }

        [Key(7)]
        public float Avg
        {
            get => _avg;
            set => _avg = value;
        }

        [Key(8)]
        public uint Oi
        {
            get => _oi;
            set => _oi = value;
        }
    }
}
