namespace Skald.Net
{
    /// <summary>
    /// How a message is shown to players.
    /// </summary>
    internal enum ShowStyle
    {
        /// <summary>
        /// Numbers are explicit; the values must not change.
        /// </summary>
        Chat = 0,
        Banner = 1,
        Private = 2,
    }
}
