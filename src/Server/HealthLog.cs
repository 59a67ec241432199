using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Skald.Server
{
    /// <summary>
    /// The server's health over time, in a file per world beside its records: the watchdog's
    /// samples, world save times and each census. A line a fact, appended, so a crash costs at
    /// most the line being written. It is what turns a number into a trend for the recap, the
    /// World tab and the world report.
    /// </summary>
    internal static class HealthLog
    {
        // Samples are kept at one line per interval, holding the worst of it, so a month of
        // ten-second samples stays a small file.
        private const long LineSeconds = 300;
        // Older history is dropped on load; the recap and the forecasts look back a week or two.
        private const long KeepSeconds = 35 * 86400L;

        private static string _path;
        private static readonly List<HealthSample> Samples = new List<HealthSample>();
        private static readonly List<KeyValuePair<long, double>> Saves = new List<KeyValuePair<long, double>>();
        private static readonly List<CensusLine> Census = new List<CensusLine>();
        private static HealthSample _open;

        public static bool Ready => _path != null;

        public static string PathFor(string world)
        {
            return Path.Combine(Path.GetDirectoryName(SkaldStore.PathFor(world)), world + ".skald-health.txt");
        }

        /// <summary>Opens the world's log once its records are loaded; true when it is ready.</summary>
        public static bool TryInit()
        {
            if (Ready) return true;
            if (!SkaldStore.Loaded || ZNet.instance == null) return false;
            string path = PathFor(ZNet.instance.GetWorldName());
            try
            {
                Samples.Clear();
                Saves.Clear();
                Census.Clear();
                long cutoff = Now() - KeepSeconds;
                var kept = new List<string>();
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        // A line that doesn't read is a half-written one from a crash, and is dropped.
                        if (Read(line, cutoff)) kept.Add(line);
                    }
                    File.WriteAllLines(path, kept);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }
                _path = path;
                return true;
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Could not open the health log " + path + ": " + e.Message);
                return false;
            }
        }

        public static void Reset()
        {
            Flush();
            _path = null;
            _open = null;
            Samples.Clear();
            Saves.Clear();
            Census.Clear();
        }

        /// <summary>A watchdog sample, folded into the interval's line.</summary>
        public static void Record(HealthSample sample)
        {
            if (!Ready) return;
            if (_open != null && sample.Time - _open.Time >= LineSeconds) Flush();
            if (_open == null)
            {
                _open = new HealthSample { Time = sample.Time, Zdos = sample.Zdos, ProcessMb = sample.ProcessMb, FrameMs = sample.FrameMs, Peers = sample.Peers };
                return;
            }
            _open.Zdos = sample.Zdos;
            _open.ProcessMb = Math.Max(_open.ProcessMb, sample.ProcessMb);
            _open.FrameMs = Math.Max(_open.FrameMs, sample.FrameMs);
            _open.Peers = Math.Max(_open.Peers, sample.Peers);
        }

        public static void RecordSave(double seconds)
        {
            if (!Ready) return;
            long now = Now();
            Saves.Add(new KeyValuePair<long, double>(now, seconds));
            Append("save " + now + " " + F(seconds));
        }

        public static void RecordCensus(CensusSnapshot snapshot)
        {
            if (!Ready || snapshot == null) return;
            var lines = new List<string>();
            foreach (var pair in snapshot.Categories.Concat(new[] { new KeyValuePair<string, int>("_total", (int)snapshot.Total) }))
            {
                Census.Add(new CensusLine { Time = snapshot.Time, Category = pair.Key, Count = pair.Value });
                // Categories are words with spaces, so the count goes before the name.
                lines.Add("census " + snapshot.Time + " " + pair.Value + " " + pair.Key);
            }
            Append(lines.ToArray());
        }

        /// <summary>The census taken at or before a time, by category with "_total"; null when there is none that old.</summary>
        public static Dictionary<string, int> CensusAt(long time)
        {
            var at = Census.Where(c => c.Time <= time).Select(c => c.Time).DefaultIfEmpty(-1).Max();
            if (at < 0) return null;
            return Census.Where(c => c.Time == at).ToDictionary(c => c.Category, c => c.Count);
        }

        public static HealthSummary Summarize(long since, int objectAlertCount, int lastZdos, long lastProcessMb)
        {
            var window = Samples.Where(s => s.Time >= since).ToList();
            if (_open != null && _open.Time >= since) window.Add(_open);
            var summary = new HealthSummary
            {
                PeakMb = Math.Max(lastProcessMb, window.Select(s => s.ProcessMb).DefaultIfEmpty(0).Max()),
                WorstFrameMs = window.Select(s => s.FrameMs).DefaultIfEmpty(0).Max(),
                SlowestSaveSeconds = Saves.Where(s => s.Key >= since).Select(s => s.Value).DefaultIfEmpty(0).Max(),
            };
            var counted = window.Where(s => s.Zdos > 0).ToList();
            summary.ZdosNow = lastZdos > 0 ? lastZdos : counted.Select(s => s.Zdos).LastOrDefault();
            summary.HaveZdoHistory = counted.Count > 0;
            summary.ZdosAtStart = summary.HaveZdoHistory ? counted[0].Zdos : summary.ZdosNow;
            var points = counted.Select(s => new KeyValuePair<long, double>(s.Time, s.Zdos)).ToList();
            summary.ZdoForecast = Forecast.Linear(points, objectAlertCount > 0 ? objectAlertCount : double.PositiveInfinity);
            return summary;
        }

        // ---- The file ----------------------------------------------------------------------

        private static void Flush()
        {
            if (_open == null || !Ready) return;
            var s = _open;
            _open = null;
            Samples.Add(s);
            Append("sample " + s.Time + " " + s.Zdos + " " + s.ProcessMb + " " + F(s.FrameMs) + " " + s.Peers);
        }

        private static bool Read(string line, long cutoff)
        {
            string[] p = line.Split(new[] { ' ' }, 4);
            long time;
            if (p.Length < 3 || !long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out time) || time < cutoff) return false;
            try
            {
                switch (p[0])
                {
                    case "sample":
                        string[] f = line.Split(' ');
                        Samples.Add(new HealthSample
                        {
                            Time = time, Zdos = int.Parse(f[2], CultureInfo.InvariantCulture), ProcessMb = long.Parse(f[3], CultureInfo.InvariantCulture),
                            FrameMs = float.Parse(f[4], CultureInfo.InvariantCulture), Peers = int.Parse(f[5], CultureInfo.InvariantCulture),
                        });
                        return true;
                    case "save":
                        Saves.Add(new KeyValuePair<long, double>(time, double.Parse(p[2], CultureInfo.InvariantCulture)));
                        return true;
                    case "census":
                        Census.Add(new CensusLine { Time = time, Count = int.Parse(p[2], CultureInfo.InvariantCulture), Category = p[3] });
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Append(params string[] lines)
        {
            try { File.AppendAllLines(_path, lines); }
            catch (Exception e) { SkaldPlugin.Log.LogWarning("Could not write to the health log: " + e.Message); }
        }

        private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}
