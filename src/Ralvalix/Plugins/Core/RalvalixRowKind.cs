namespace Ralvalix.Plugins.Core
{
    /// <summary>The kind of row a search result is.</summary>
    public enum RalvalixRowKind
    {
        /// <summary>
        /// Explicit numbers keep each row kind stable if members are reordered.
        /// </summary>
        Subtitle = 0,
        Dual = 1,
        Ai = 2,
        Synced = 3,
        Fix = 4
    }
}
