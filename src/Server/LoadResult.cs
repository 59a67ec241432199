namespace Skald.Server
{
    /// <summary>
    /// The outcome of an attempt to load.
    /// </summary>
    internal enum LoadResult
    {
        /// <summary>
        /// Numbers are explicit; the values must not change.
        /// </summary>
        NotReady = 0,
        Loaded = 1,
        Failed = 2,
    }
}
