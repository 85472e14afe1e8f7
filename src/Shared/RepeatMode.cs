/*
 * Choices for how often something repeats, from never to monthly.
 */
namespace Shared
{
    public enum RepeatMode
    {
        None,
        Daily,
        Weekly,
        Monthly
    }
}
