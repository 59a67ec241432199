using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Skald.Server
{
    /// <summary>
    /// The weekly recap: what the week on this server came to, written for a Discord channel.
    /// Hours and deaths are counted from where each player stood at the last recap; everything
    /// else from the world's own dated records since then.
    /// </summary>
    internal static class Recap
    {
        /// <summary>Starts the clock on a world that never had a recap; true when it changed anything.</summary>
        public static bool Initialize(WorldRecord world, ICollection<PlayerRecord> players, long now)
        {
            if (world.LastRecap > 0) return false;
            MarkPosted(world, players, now);
            return true;
        }

        /// <summary>
        /// Due when the latest slot (RecapDay at RecapHour, local time) is later than the last
        /// recap, so a slot the server was down for posts at its next start.
        /// </summary>
        public static bool IsDue(long lastRecap, DateTime localNow, DayOfWeek day, int hour)
        {
            DateTime slot = localNow.Date.AddDays(-(((int)localNow.DayOfWeek - (int)day + 7) % 7)).AddHours(hour);
            if (slot > localNow) slot = slot.AddDays(-7);
            return new DateTimeOffset(slot).ToUnixTimeSeconds() > lastRecap;
        }

        public static void MarkPosted(WorldRecord world, ICollection<PlayerRecord> players, long now)
        {
            world.LastRecap = now;
            foreach (var p in players)
            {
                p.RecapPlaytimeSeconds = p.PlaytimeSeconds;
            }
        }

        public static string Build(WorldRecord world, ICollection<PlayerRecord> players, HealthSummary health,
            long since, long now, double dayLength, int objectAlertCount, int memoryWarnMb, bool preview)
        {
            var named = players.Where(p => !string.IsNullOrEmpty(p.Name)).ToList();
            var sb = new StringBuilder();
            sb.Append("**").Append(preview ? "The week so far" : "The week in the saga").Append("** (")
              .Append(Catchup.Away(Math.Max(60, now - since))).Append(")\n\n");

            // Hours: what each played since the last recap.
            var hours = named.Select(p => new { p.Name, Seconds = Math.Max(0, p.PlaytimeSeconds - p.RecapPlaytimeSeconds) })
                .Where(x => x.Seconds > 0).OrderByDescending(x => x.Seconds).ToList();
            sb.Append("**Hours played:** ");
            if (hours.Count == 0) sb.Append("nobody played this week.\n");
            else sb.Append(H(hours.Sum(x => x.Seconds)) + " by " + Phrases.Plural(hours.Count, "player") + " - "
                + string.Join(", ", hours.Take(5).Select(x => x.Name + " " + H(x.Seconds))) + "\n");

            // Deaths: the world's log for the causes, each record for who.
            var deaths = world.Deaths.Where(d => d.Time >= since).ToList();
            sb.Append("**Deaths:** ");
            if (deaths.Count == 0) sb.Append("none. Suspicious.\n");
            else
            {
                var worst = deaths.GroupBy(d => d.PlayerId).OrderByDescending(g => g.Count()).First();
                var cause = deaths.GroupBy(d => string.IsNullOrEmpty(d.KillerName) ? DeathCauses.Name(d.HitType) : d.KillerName)
                    .OrderByDescending(g => g.Count()).First();
                var victim = players.FirstOrDefault(p => p.PlayerId == worst.Key);
                string name = victim != null && !string.IsNullOrEmpty(victim.Name) ? victim.Name : "Someone";
                sb.Append(deaths.Count + ". Most: " + name + " (" + worst.Count() + "). Deadliest: " + cause.Key + " (" + cause.Count() + ").\n");
            }

            // Achievements earned by players this week, and bosses the world brought down.
            var titles = new Dictionary<string, Achievement>();
            foreach (var a in AchievementCatalog.All) titles[a.Id] = a;
            var earned = new List<string>();
            foreach (var p in named)
                foreach (var kv in p.UnlockTimes.Where(k => k.Value >= since).OrderBy(k => k.Value))
                    if (titles.TryGetValue(kv.Key, out var a)) earned.Add(p.Name + ": " + a.Title);
            sb.Append("**Achievements:** ");
            if (earned.Count == 0) sb.Append("none this week.\n");
            else sb.Append(earned.Count + " - " + string.Join(", ", earned.Take(10)) + (earned.Count > 10 ? " and " + (earned.Count - 10) + " more" : "") + "\n");

            var bosses = world.UnlockTimes.Where(k => k.Value >= since && titles.ContainsKey(k.Key))
                .OrderBy(k => k.Value).Select(k => titles[k.Key].Description.Replace(" has fallen.", "")).ToList();
            if (bosses.Count > 0) sb.Append("**Bosses down:** ").Append(string.Join(", ", bosses)).Append("\n");

            // Streaks standing now.
            var streak = named.OrderByDescending(p => p.StreakWorldSeconds).FirstOrDefault();
            if (streak != null && Streaks.Days(streak.StreakWorldSeconds, dayLength) >= 1)
                sb.Append("**Longest streak standing:** ").Append(streak.Name).Append(", ")
                  .Append(Phrases.Plural(Streaks.Days(streak.StreakWorldSeconds, dayLength), "day")).Append(" without dying\n");

            sb.Append("\n**Server health**\n");
            if (health == null)
            {
                sb.Append("No health history yet.\n");
                return sb.ToString().TrimEnd();
            }
            sb.Append("Peak memory: " + N(health.PeakMb) + " MB" + (health.PeakMb >= memoryWarnMb ? " (over the " + N(memoryWarnMb) + " MB warning line)" : "") + "\n");
            sb.Append("Worst frame: " + health.WorstFrameMs.ToString("0", CultureInfo.InvariantCulture) + " ms average over a sample\n");
            if (health.SlowestSaveSeconds > 0)
                sb.Append("Slowest save: " + health.SlowestSaveSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s\n");
            sb.Append("World objects: " + N(health.ZdosNow)
                + (health.HaveZdoHistory ? " (" + (health.ZdosNow - health.ZdosAtStart >= 0 ? "+" : "") + N(health.ZdosNow - health.ZdosAtStart) + " this week)" : "") + "\n");
            sb.Append("Growing by: " + Forecast.Growth(health.ZdoForecast) + "\n");
            if (objectAlertCount > 0)
                sb.Append("Your alert line (" + N(objectAlertCount) + ") reached in: " + Forecast.Describe(health.ZdoForecast) + "\n");
            return sb.ToString().TrimEnd();
        }

        private static string H(double seconds) => (seconds / 3600.0).ToString("0.0", CultureInfo.InvariantCulture) + " h";
        private static string N(long v) => v.ToString("N0", CultureInfo.InvariantCulture);
    }
}
