/*
 * Defines the MessagePack trade message of type 'T', with an Id, a ticker, a segment, a time, a
 * price, a quantity, a volume, an Oi and an Ltd date. StockData.ToTick creates these by copying
 * its trade fields and mapping TotalVolume to Volume, leaving Id and Ltd unset. Integer keys fix
 * each member's slot in the payload, with Kind at key 8 between the trade values and Ltd.
 */
using System;
using System.Diagnostics;
using App.Text;
using MessagePack;

namespace FeedData.Models
{
    [MessagePackObject]
    public class Tick : IMessage
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private int _id;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _ticker;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private int _segmentId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private uint _time;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _price;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private uint _qty;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private uint _volume;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]  private uint _oi;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private DateTime _ltd;


        [Key(0)]
        public int Id
        {
            get => _id;
            set => _id = value;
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
        public uint Time
        {
            get => _time;
            set => _time = value;
        }

        [Key(4)]
        public float Price
        {
            get => _price;
            set => _price = value;
        }

        [Key(5)]
        public uint Qty
        {
            get => _qty;
            set => _qty = value;
        }

        [Key(6)]
        public uint Volume
        {
            get => _volume;
            set => _volume = value;
        }

        [Key(7)]
        public uint Oi
        {
            get => _oi;
            set => _oi = value;
        }

        /// <summary>
        /// Kind has no setter and always returns 'T', so a Tick is always told apart from the 'S'
        /// and 'V' message types.
        /// </summary>
        [Key(8)] 
        public char Kind => 'T';

        /// <summary>
        /// Ltd is the only DateTime in the message; when ToTick builds the Tick it is left as
        /// default(DateTime) until set.
        /// </summary>
        [Key(9)]
        public DateTime Ltd
        {
            get => _ltd;
            set => _ltd = value;
        }

        
    

        public override string ToString()
        {
            // Time is passed as its raw uint second count, not turned into a date as in
            // StockData.ToString.
            return
                string.Format(StringTable.GetString120(), Ticker, Time, Price, Qty ,Volume , Oi);
            
        }
    }
}
