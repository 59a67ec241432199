/*
 * Samples the server every SampleIntervalSeconds of ticked time and turns each reading into an
 * alert level. Tick runs each frame between Start and Stop, adds up frame time and calls Sample.
 * Sample writes a health record and passes frame time, memory and object count through Judge.
 * Judge counts bad samples in a row per watched thing and passes alerts and recoveries to Send,
 * which applies the cooldown, logs and calls DiscordNotifier. World saves are timed apart through
 * the ZNet event that Start subscribes to and Stop removes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Skald.Server
{
    /// <summary>
    /// Watches the server the way an admin would if they never slept: frame time, memory, how many
    /// objects the world holds and how long saves take. A bad sample is nothing; SustainedSamples
    /// of them in a row is an alert, the same alert is not repeated within the cooldown, and the
    /// all-clear follows when it passes. Every sample goes to the health log.
    /// </summary>
    internal static class Watchdog
    {
        private static bool _running;
        private static float _timer;
        private static float _frameSeconds;
        private static int _frames;
        /// <summary>
        /// Restarted at the top of every Tick, so when a save finishes it has been running since
        /// the current frame's tick.
        /// </summary>
        private static readonly Stopwatch SinceTick = new Stopwatch();

        // Per watched thing: bad samples in a row, the level last alerted, and when.
        private static readonly Dictionary<string, int> BadRun = new Dictionary<string, int>();
        /// <summary>
        /// Holds a thing only while an alert for it is up; taking it out is what sends the
        /// recovery.
        /// </summary>
        private static readonly Dictionary<string, AlertLevel> Raised = new Dictionary<string, AlertLevel>();
        /// <summary>
        /// Keyed by the alert key, which includes the level, so a warning and a critical for one
        /// thing have separate cooldowns.
        /// </summary>
        private static readonly Dictionary<string, float> LastSent = new Dictionary<string, float>();

        /// <summary>
        /// 0 until the first sample after Start.
        /// </summary>
        public static int LastZdos { get; private set; }
        public static long LastProcessMb { get; private set; }

        public static void Start()
        {
            // A second Start is ignored, so the save handler is never subscribed twice.
            if (_running) return;
            _running = true;
            _timer = 0f;
            _frameSeconds = 0f;
            _frames = 0;
            LastZdos = 0;
            LastProcessMb = 0;
            BadRun.Clear();
            Raised.Clear();
            LastSent.Clear();
            SinceTick.Restart();
            ZNet.WorldSaveFinished += OnWorldSaveFinished;
        }

        public static void Stop()
        {
            if (!_running) return;
            _running = false;
            ZNet.WorldSaveFinished -= OnWorldSaveFinished;
        }

        public static void Tick(float dt)
        {
            // Restarted even when the watchdog is off, so save timing always measures from this
            // tick.
            SinceTick.Restart();
            // While disabled no frame time is gathered, so the first sample after enabling
            // averages only frames since then.
            if (!_running || !SkaldConfig.WatchdogEnabled.Value) return;
            _frameSeconds += dt;
            _frames++;
            _timer += dt;
            if (_timer < SkaldConfig.SampleIntervalSeconds.Value) return;
            // Reset to zero rather than reduced by the interval, so overshoot is lost: with a 10 s
            // interval and 0.3 s frames, samples land every 10.2 s.
            _timer = 0f;
            Sample();
        }

        private static void Sample()
        {
            // 10 s of dt over 500 frames gives 20 ms.
            float frameMs = _frames > 0 ? _frameSeconds / _frames * 1000f : 0f;
            _frameSeconds = 0f;
            _frames = 0;
            long mb;
            using (var process = Process.GetCurrentProcess()) mb = process.WorkingSet64 / (1024 * 1024);
            // With no object manager or network yet, objects and peers read as 0.
            int zdos = ZDOMan.instance != null ? ZDOMan.instance.NrOfObjects() : 0;
            int peers = ZNet.instance != null ? ZNet.instance.GetPeerConnections() : 0;
            LastZdos = zdos;
            LastProcessMb = mb;

            if (HealthLog.TryInit())
                HealthLog.Record(new HealthSample { Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Zdos = zdos, ProcessMb = mb, FrameMs = frameMs, Peers = peers });

            Judge("frame", frameMs >= SkaldConfig.FrameCriticalMs.Value ? AlertLevel.Critical
                : frameMs >= SkaldConfig.FrameWarnMs.Value ? AlertLevel.Warning : AlertLevel.Info,
                "Server frames are slow", "Frames averaged " + Ms(frameMs) + " over the last " + Seconds(SkaldConfig.SampleIntervalSeconds.Value)
                    + " (warning at " + Ms(SkaldConfig.FrameWarnMs.Value) + ", critical at " + Ms(SkaldConfig.FrameCriticalMs.Value) + ", " + Players(peers) + ").",
                "Frames are back to " + Ms(frameMs) + ".");
            Judge("memory", mb >= SkaldConfig.MemoryCriticalMb.Value ? AlertLevel.Critical
                : mb >= SkaldConfig.MemoryWarnMb.Value ? AlertLevel.Warning : AlertLevel.Info,
                "Server memory is high", "The server is using " + mb.ToString("N0", CultureInfo.InvariantCulture) + " MB (warning at "
                    + SkaldConfig.MemoryWarnMb.Value + " MB, critical at " + SkaldConfig.MemoryCriticalMb.Value + " MB).",
                "Memory is back down to " + mb.ToString("N0", CultureInfo.InvariantCulture) + " MB.");
            // A line of 0 or less turns this check off, and objects only ever reach Warning.
            int line = SkaldConfig.ObjectAlertCount.Value;
            Judge("objects", line > 0 && zdos > line ? AlertLevel.Warning : AlertLevel.Info,
                "The world is past its object line", "The world holds " + WorldCensus.N(zdos) + " objects, past the line of "
                    + WorldCensus.N(line) + " set in ObjectAlertCount. !world says what they are.",
                "The world is back under its object line, at " + WorldCensus.N(zdos) + " objects.");
        }

        // A save blocks the frame it runs in, so its length is the time since this frame's tick.
        private static void OnWorldSaveFinished()
        {
            double seconds = SinceTick.Elapsed.TotalSeconds;
            HealthLog.RecordSave(seconds);
            // The duration is recorded even with the watchdog off. One slow save alerts at once,
            // without the run Judge needs, under the cooldown of the key "save".
            if (!SkaldConfig.WatchdogEnabled.Value || seconds <= SkaldConfig.SaveWarnSeconds.Value) return;
            Send("save", AlertLevel.Warning, "A world save was slow",
                "Saving the world took " + seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s (warning above "
                + SkaldConfig.SaveWarnSeconds.Value.ToString(CultureInfo.InvariantCulture) + " s); everyone froze while it ran.");
        }

        /// <summary>Info is a good sample. An alert needs a run of bad ones; the all-clear follows the first good one.</summary>
        private static void Judge(string what, AlertLevel level, string title, string message, string recovered)
        {
            if (level == AlertLevel.Info)
            {
                // One good sample breaks the run, so SustainedSamples counts only bad samples in a
                // row.
                BadRun[what] = 0;
                // Forced past the cooldown, and sent only if an alert was actually raised.
                if (Raised.Remove(what)) Send(what + ":recovery", AlertLevel.Recovery, "Recovered: " + title.ToLowerInvariant(), recovered, force: true);
                return;
            }
            int run;
            BadRun.TryGetValue(what, out run);
            // Warning and critical samples share one run: with SustainedSamples at 3, warning,
            // warning, critical raises the critical alert on the third.
            BadRun[what] = ++run;
            if (run < SkaldConfig.SustainedSamples.Value) return;
            AlertLevel had;
            // Worsening from a warning to critical is news at once; anything else waits out the cooldown.
            bool worse = Raised.TryGetValue(what, out had) && level > had;
            // Raised changes only when the message went out, so an alert held back by the cooldown
            // is tried again on the next bad sample; a fall from critical to warning is not
            // forced.
            if (Send(what + ":" + level, level, title, message, force: worse)) Raised[what] = level;
        }

        private static bool Send(string key, AlertLevel level, string title, string message, bool force = false)
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            float last;
            // Forced sends skip this check but still restart the key's cooldown.
            if (!force && LastSent.TryGetValue(key, out last) && now - last < SkaldConfig.AlertCooldownMinutes.Value * 60f) return false;
            LastSent[key] = now;
            if (level == AlertLevel.Recovery) SkaldPlugin.Log.LogInfo("Watchdog: " + title + ". " + message);
            else SkaldPlugin.Log.LogWarning("Watchdog " + level.ToString().ToLowerInvariant() + ": " + title + ". " + message);
            DiscordNotifier.Alert(level, title, message);
            return true;
        }

        private static string Ms(float ms) => ms.ToString("0", CultureInfo.InvariantCulture) + " ms";
        private static string Seconds(float s) => s.ToString("0.#", CultureInfo.InvariantCulture) + " s";
        private static string Players(int n) => Phrases.Plural(n, "player") + " online";
    }
}
