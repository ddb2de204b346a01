/*
 * Contract for any receiver that accepts posted IMessage instances.
 */
namespace FeedData.Models
{
    public interface IDatablock
    {
        void PostMessage(IMessage message);
    }
}
