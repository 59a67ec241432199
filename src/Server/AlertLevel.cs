namespace Skald.Server
{
    /// <summary>
    /// How serious an alert is.
    /// </summary>
    internal enum AlertLevel
    {
        /// <summary>
        /// Numbers are explicit; the values must not change.
        /// </summary>
        Info = 0,
        Warning = 1,
        Critical = 2,
        Recovery = 3,
    }
}
