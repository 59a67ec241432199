/*
 * Plain data holders for server health: one sampled reading, a count for one category at a time,
 * and a summary of peaks, the slowest save, object counts and their forecast. None of them has
 * behaviour.
 */
using System.Collections.Concurrent;

namespace Skald.Server
{
    internal sealed class HealthSample
    {
        public long Time;
        public int Zdos;
        public long ProcessMb;
        public float FrameMs;
        public int Peers;
    }

    internal sealed class CensusLine
    {
        public long Time;
        public string Category;
        public int Count;
    }

    internal sealed class HealthSummary
    {
        public long PeakMb;
        public float WorstFrameMs;
        public double SlowestSaveSeconds;
        public int ZdosNow;
        public int ZdosAtStart;
        public bool HaveZdoHistory;
        public ForecastResult ZdoForecast;
    }
}
