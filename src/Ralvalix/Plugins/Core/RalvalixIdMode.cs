namespace Ralvalix.Plugins.Core
{
    /// <summary>What a result id asks for.</summary>
    public enum RalvalixIdMode
    {
        /// <summary>
        /// Explicit values keep each mode's number fixed if members move.
        /// </summary>
        None = 0,
        Sync = 1,
        Fix = 2
    }
}
