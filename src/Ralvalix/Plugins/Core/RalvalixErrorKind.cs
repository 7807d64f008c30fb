/*
 * Fixed numeric codes for each reason a Ralvalix call fails, with Other as the catch-all.
 */
namespace Ralvalix.Plugins.Core
{
    /// <summary>Why a Ralvalix call failed.</summary>
    public enum RalvalixErrorKind
    {
        NoKey = 0,
        InvalidKey = 1,
        KeyOnHold = 2,
        OutOfCredit = 3,
        RateLimited = 4,
        Unavailable = 5,
        LinkExpired = 6,
        BadLink = 7,
        ProOnly = 8,
        Other = 9
    }
}
