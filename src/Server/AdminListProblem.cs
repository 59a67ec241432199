namespace Skald.Server
{
    /// <summary>
    /// The outcome of checking the game's admin list.
    /// </summary>
    internal enum AdminListProblem
    {
        /// <summary>
        /// Listed is the only value that is not a problem.
        /// </summary>
        Listed,
        NeedsPrefix,
        Empty,
        NearMatch,
        OldFormat,
        Missing,
    }
}
