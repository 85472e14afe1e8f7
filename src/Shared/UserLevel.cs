/*
 * Levels from lowest to highest; HasSufficientLevel relies on this order.
 */
namespace Shared
{
    public enum UserLevel
    {
        Everyone,
        Follower,
        Subscriber,
        VIP,
        Moderator,
        Streamer
    }
}
