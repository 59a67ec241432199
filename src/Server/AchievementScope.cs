namespace Skald.Server
{
    /// <summary>
    /// Whether an achievement belongs to one player or to the whole world.
    /// </summary>
    internal enum AchievementScope
    {
        /// <summary>
        /// Numbers are explicit; the values must not change.
        /// </summary>
        Player = 0,
        World = 1,
    }
}
