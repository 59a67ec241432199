namespace Skald.Server
{
    /// <summary>
    /// A forecast of how a growing size develops and how long is left until it
    /// reaches a limit.
    /// </summary>
    internal struct ForecastResult
    {
        /// <summary>Is there enough to say anything at all?</summary>
        public bool Enough;

        /// <summary>The most recent count.</summary>
        public double Latest;

        /// <summary>How fast it is growing, per day.</summary>
        public double SlopePerDay;

        /// <summary>What the whole series covers, in days.</summary>
        public double SpanDays;

        /// <summary>How many days are left until it reaches the limit.</summary>
        public double DaysUntil;
    }
}
