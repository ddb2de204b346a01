/*
 * Holds a full market snapshot for one ticker: trade, quote, Open, High, Low, Close, Avg, Oi and
 * Turnover, serialized by MessagePack with Kind 'S' at key 18. Its comparison helpers measure
 * another snapshot against this one with fixed tolerances. Its conversion members produce smaller
 * messages from it: a Tick, a Best, or a single-value Sref chosen by property name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using App.Text;
using MessagePack;

namespace FeedData.Models
{
    [MessagePackObject]
    public class StockData : IMessage
    {
        /// <summary>
        /// Reference point for Time, which counts seconds from this date; for example Time 86400
        /// shows as 2 January 1980 in ToString.
        /// </summary>
        [IgnoreMember]
        readonly System.DateTime _baseDate = new System.DateTime(1980, 1, 1);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _node;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private int _segmentId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private int _token;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private uint _time;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _price;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private uint _qty;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private uint _totalVolume;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _bidPrice;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private uint _bidQty;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _askPrice;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private uint _askQty;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _open;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _close;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _high;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _low;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _avg;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private uint _oi;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private float _turnover;

        /// <summary>
        /// Maps a tag that ToFieldUpdate also uses as a property name to the Kind char of the Sref
        /// it builds. It is ignored by MessagePack, so it never enters the payload.
        /// </summary>
        [IgnoreMember] 
        readonly Dictionary<string , char> _tagToKeys =  new Dictionary<string , char>()
        {
            {StringTable.GetString19() , 'O'},
            {StringTable.GetString20() , 'H'},
            {StringTable.GetString21() , 'L'},
            {StringTable.GetString22() , 'C'},
            {StringTable.GetString117() , 'N'},
            {StringTable.GetString118() , 'A'}
        };
        
        /// <summary>
        /// Kind is placed at key 18, after all data keys 0 to 17, unlike Refs and Tick; it has no
        /// setter and always returns 'S'.
        /// </summary>
        [Key(18)] 
        public char Kind =>'S' ;

        /// <summary>
        /// Ticker is stored in _node.
        /// </summary>
        [Key(0)]
        public string Ticker
        {
            get => _node;
            set => _node = value;
        }

        [Key(1)]
        public int SegmentId
        {
            get => _segmentId;
            set => _segmentId = value;
        }

        [Key(2)]
        public int Token
        {
            get => _token;
            set => _token = value;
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
        public uint TotalVolume
        {
            get => _totalVolume;
            set => _totalVolume = value;
        }

        [Key(7)]
        public float BidPrice
        {
            get => _bidPrice;
            set => _bidPrice = value;
        }

        [Key(8)]
        public uint BidQty
        {
            get => _bidQty;
            set => _bidQty = value;
        }

        [Key(9)]
        public float AskPrice
        {
            get => _askPrice;
            set => _askPrice = value;
        }

        [Key(10)]
        public uint AskQty
        {
            get => _askQty;
            set => _askQty = value;
        }

        [Key(11)]
        public float Open
        {
            get => _open;
            set => _open = value;
        }

        [Key(12)]
        public float Close
        {
            get => _close;
            set => _close = value;
        }

        [Key(13)]
        public float High
        {
            get => _high;
            set => _high = value;
        }

        [Key(14)]
        public float Low
        {
            get => _low;
            set => _low = value;
        }

        [Key(15)]
        public float Avg
        {
            get => _avg;
            set => _avg = value;
        }

        [Key(16)]
        public uint Oi
        {
            get => _oi;
            set => _oi = value;
        }

        [Key(17)]
        public float Turnover
        {
            get => _turnover;
            set => _turnover = value;
        }

      

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _isPostCloseStarted;

        /// <summary>
        /// IgnoreMember leaves this flag out of serialization, so it stays with the local instance
        /// and is not carried by any sent copy.
        /// </summary>
        [IgnoreMember]
        public bool IsPostCloseStarted
        {
            get => _isPostCloseStarted;
            set => _isPostCloseStarted = value;
        }

        public override string ToString()
        {
           // Time is turned into a date by adding its seconds to _baseDate; the other values go
           // into the format string in the order listed.
           return
                string.Format(StringTable.GetString119(), Ticker, _baseDate.AddSeconds(Time), Price, Qty , TotalVolume, Oi , Open, High , Low , Close , Avg , BidPrice , BidQty , AskPrice , AskQty);
        }


       /// <summary>
       /// Each read builds a new Tick; TotalVolume becomes Volume, and Id and Ltd keep their
       /// defaults.
       /// </summary>
       [IgnoreMember]
        internal Tick ToTick => new Tick()
        {
            Ticker = Ticker,
            Oi = Oi,
            Price = Price,
            Qty = Qty,
            SegmentId = SegmentId,
            Time = Time,
            Volume = TotalVolume
        };


       /// <summary>
       /// Each read builds a new Best holding only the quote side plus ticker, segment and time.
       /// </summary>
       [IgnoreMember]
        internal Best ToBest => new Best
        {
            Ticker = Ticker,
            SegmentId = SegmentId,
            Time = Time,
            AskPrice = AskPrice,
            AskQty = AskQty,
            BidPrice = BidPrice,
            BidQty = BidQty
        };


       /// <summary>
       /// Reads the public property named by tag through reflection and boxes its value into Price.
       /// A tag that names no property makes GetProperty return null, so GetValue throws; a tag
       /// missing from _tagToKeys throws KeyNotFoundException.
       /// </summary>
       internal Sref ToFieldUpdate(string tag)
        {
            var property = GetType().GetProperty(tag);
            var val = property.GetValue(this, null);
            var snapshot = new Sref(_tagToKeys[tag])
            {
                SegmentId = SegmentId,
                Ticker = Ticker,
                Price = val
            };

            return snapshot;
        }

        /// <summary>
        /// Prices count as changed only past 0.005, while quantities compare exactly: bids of
        /// 100.000 and 100.004 differ by 0.004, so this returns true only if a quantity also
        /// changed.
        /// </summary>
        internal bool HasQuoteChanged(StockData dt)
        {
            return Math.Abs(BidPrice - dt.BidPrice) > 0.005f || Math.Abs(AskPrice - dt.AskPrice) > 0.005f || BidQty != dt.BidQty || AskQty != dt.AskQty;
        }

        /// <summary>
        /// Compares the argument with this instance: true only when the argument's High is strictly
        /// greater than this High.
        /// </summary>
        internal bool HasHigherHigh(StockData dt)
        {
               return dt.High > High;
        }

        internal bool HasLowerLow(StockData dt)
        {
            return dt.Low < Low ;
        }

        internal bool HasOiChanged(StockData dt)
        {
            return dt.Oi != Oi;
           
        }

        internal bool HasAvgChanged(StockData dt)
        {
            // The 0.05 tolerance treats 250.00 against 250.04 as unchanged and 250.00 against
            // 250.10 as changed.
            return Math.Abs(dt.Avg-Avg) > 0.05f;
         
        }

        internal bool HasOpenPriceMismatch(StockData dt)
        {
           // This instance's Open must be near zero (under 0.05) while the argument's Open and
           // Price differ by over 0.05: Open 0 here, and Open 101 against Price 100.5 there, gives
           // 0.5 and returns true.
           var isOpenChanged= Math.Abs(Open) < 0.05f && Math.Abs(dt.Open - dt.Price) > 0.05f;
            return isOpenChanged;
        }

        public void UpdateQty(StockData stockData)
        {
          // Writes into the argument, not this instance: argument TotalVolume 1500 minus this 1200
          // sets its Qty to 300. As uint arithmetic in an unchecked context, a smaller argument
          // total wraps to a large value.
          stockData.Qty =  stockData.TotalVolume- TotalVolume;
        }
    }
}
