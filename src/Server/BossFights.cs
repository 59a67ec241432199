using System.Collections.Generic;
using UnityEngine;

namespace Skald.Server
{
    /// <summary>
    /// Valheim announces a boss the instant it's <i>defeated</i>. The server hears about a fight from
    /// the winning client afterwards, and by then it's already over, so Skald can report what it was
    /// like: how long it took, and whether anyone paid for it.
    ///
    /// The casualty list is a heuristic and the message doesn't pretend otherwise. Skald doesn't
    /// authoritatively know which boss a fight was for, so it reports the deaths that happened near
    /// where the boss died during roughly that fight's duration.
    /// </summary>
    internal static class BossFights
    {
        /// <summary>How close a death has to be to the kill to count as part of the fight.</summary>
        private const float CasualtyRadius = 120f;

        /// <summary>
        /// A fight that needed telling twice (one message per connected player, or a retry) is one
        /// fight, and announcing it four times is the sort of thing that gets Skald muted.
        /// </summary>
        private static readonly Dictionary<string, long> RecentlyReported =
            new Dictionary<string, long>();

        /// <summary>Anything outside this is a field being misread, and a "fight" that long would sweep up every death on the server.</summary>
        private const double MaxFightSeconds = 2 * 60 * 60;

        /// <summary>
        /// What to look back over when nobody could say how long it took. Only deaths close to where
        /// the boss fell count, so nobody is dragged in from a neighbouring fight.
        /// </summary>
        private const double UnknownFightWindow = 30 * 60;

        public static void OnBossDown(long sender, ZPackage pkg)
        {
            if (!SkaldConfig.BossSummaries.Value || !SkaldStore.Loaded)
            {
                return;
            }

            // Each sender gets its own "boss" budget, so a client that keeps sending reports can't
            // flood the announcements.
            if (!Throttle.Allow(sender, "boss", 10))
            {
                return;
            }

            string bossId;
            string bossName;
            double seconds;
            Vector3 where;

            try
            {
                // Anything but the protocol version is a report this server can't read, so it is
                // dropped rather than half-parsed; the field order below must match what the client
                // writes.
                if (pkg.ReadInt() != Net.Protocol.Version)
                {
                    return;
                }
                // Id and name come from a client, so both are cleaned and capped before they reach
                // chat, Discord or the dedupe map.
                bossId = SafeText.Clean(pkg.ReadString(), 60);
                bossName = SafeText.Clean(pkg.ReadString(), 40);
                seconds = pkg.ReadDouble();
                where = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            }
            catch (System.Exception ex)
            {
                SkaldPlugin.Log.LogError("Bad Skald boss report: " + ex.Message);
                return;
            }

            var now = System.DateTimeOffset.UtcNow;
            var nowSeconds = now.ToUnixTimeSeconds();

            long last;
            // One report per boss id per minute: further reports of the same kill within 60
            // seconds are dropped, and the stored time is refreshed only when a report gets
            // through.
            if (RecentlyReported.TryGetValue(bossId, out last) && nowSeconds - last < 60)
            {
                return;
            }
            RecentlyReported[bossId] = nowSeconds;

            // A zero, negative or over-two-hour duration is treated as unknown and falls back to a
            // 30-minute look-back; the message then says only that the boss has fallen.
            var known = seconds > 0 && seconds <= MaxFightSeconds;
            var window = known ? seconds : UnknownFightWindow;

            // The window reaches 15 seconds further back than the fight, so a death at the very
            // start still counts. With a 300-second fight, deaths since now minus 315 seconds are
            // included.
            var dead = ServerHub.DeathsNear(where, CasualtyRadius, nowSeconds - (long)window - 15);

            var boss = string.IsNullOrEmpty(bossName) ? "The boss" : bossName;
            var line = Describe(boss, known ? seconds : -1, dead);
            Announcer.Public(line);
            Announcements.FireAll("boss", new Occasion { Boss = boss }, Guide.Short(bossId));

            if (SkaldConfig.DiscordAnnounceAchievements.Value)
            {
                DiscordNotifier.Alert(AlertLevel.Info, "Boss down", line);
            }
        }

        public static string Describe(string boss, double seconds, List<string> dead)
        {
            var time = seconds > 0 ? boss + " fell after a " + Duration(seconds) + " fight." : boss + " has fallen.";
            if (dead.Count == 0)
            {
                return time + " No one died. Suspicious.";
            }
            return time + " Casualties: " + dead.Count + " (" + string.Join(", ", dead) + ").";
        }

        /// <summary>Minutes read as roughly "X minute(s)"; under a minute and a half in seconds, from ninety minutes in hours.</summary>
        private static string Duration(double seconds)
        {
            if (seconds < 90)
            {
                // Rounding can give 0 for a very short fight, so the floor of 1 keeps it from
                // reading "0-second".
                return System.Math.Max(1, (int)System.Math.Round(seconds)) + "-second";
            }
            if (seconds < 90 * 60)
            {
                return ((int)System.Math.Round(seconds / 60)) + "-minute";
            }
            // Beyond 90 minutes this rounds to whole hours, so 100 minutes reads as a 2-hour
            // fight.
            return ((int)System.Math.Round(seconds / 3600)) + "-hour";
        }
    }
}
