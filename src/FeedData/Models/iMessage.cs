/*
 * Shared message contract that MessagePack serializes as a union over four concrete types.
 */
using MessagePack;

namespace FeedData.Models
{
    /// <summary>
    /// Union keys are written into the payload, so renumbering breaks existing data.
    /// </summary>
    [Union(0, typeof(StockData))]
    [Union(1, typeof(Tick))]
    [Union(2, typeof(Best))]
    [Union(3, typeof(Sref))]
    public interface IMessage
    {
        string Ticker { get; set; }
        int SegmentId { get; set; }
        char Kind { get; }
    }
}
