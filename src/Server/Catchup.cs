using System;
using System.Collections.Generic;
using System.Linq;

namespace Skald.Server
{
    /// <summary>
    /// What happened on the server while a player was away - what they come back to.
    /// </summary>
    ///
    /// <remarks>
    /// All from counters Skald already keeps: the unlock times in the database, the world's death
    /// log, and deaths-without-one stamped in each player's record. Nothing here runs on the tick.
    /// </remarks>
    internal static class Catchup
    {
        /// <summary>Other players' achievements named in the recap, before "and x more" takes the rest.</summary>
        private const int MaxNamedAchievements = 4;

        /// <summary>
        /// The recap for <paramref name="rec"/>, or empty when there is nothing worth
        /// a sign-in to.
        /// </summary>
        ///
        /// <param name="since">When they last left the server.</param>
        public static List<string> Build(PlayerRecord rec, WorldRecord world, ICollection<PlayerRecord> players,
            long since, long now, double dayLength)
        {
            var lines = new List<string>();
            var counts = new List<string>();

            var titles = new Dictionary<string, Achievement>();
            // Achievements are looked up by id. If the catalog held the same id twice, the later
            // one would win here.
            foreach (Achievement a in AchievementCatalog.All) titles[a.Id] = a;

            // Bosses fall to the whole server, not to this player - that is the news.
            var bosses = world.UnlockTimes
                .Where(kv => kv.Value >= since && titles.ContainsKey(kv.Key))
                .OrderBy(kv => kv.Value)
                .Select(kv => titles[kv.Key].Description.Replace(" has fallen.", ""))
                .ToList();
            if (bosses.Count > 0)
            {
                counts.Add((bosses.Count == 1 ? "Boss down: " : "Bosses down: ") + string.Join(", ", bosses) + ".");
            }

            // Other players' achievements. Personal ones would just be noise.
            var other = new List<string>();
            foreach (PlayerRecord p in players)
            {
                if (p.PlayerId == rec.PlayerId) continue;
                foreach (KeyValuePair<string, long> kv in p.UnlockTimes.OrderBy(k => k.Value))
                {
                    // Unlocks exactly at since count as news, the same as for bosses and deaths
                    // above.
                    if (kv.Value < since) continue;
                    Achievement a;
                    // Ids no longer in the catalog, such as ones deleted from the file, are
                    // skipped rather than shown by their raw id.
                    if (!titles.TryGetValue(kv.Key, out a) || a.Scope != AchievementScope.Player) continue;
                    other.Add(p.Name + " earned " + a.Title);
                }
            }
            if (other.Count > 0)
            {
                List<string> shown = other.Take(MaxNamedAchievements).ToList();
                string text = string.Join(", ", shown);
                // Other players' unlocks are ordered per player, not across all players. The first
                // four named follow the order the players come in, and the rest become a count.
                if (other.Count > shown.Count) text += " and " + (other.Count - shown.Count) + " more";
                counts.Add(text + ".");
            }

            var deaths = world.Deaths.Where(d => d.Time >= since).ToList();
            if (deaths.Count > 0)
            {
                var killers = deaths
                    .GroupBy(d => string.IsNullOrEmpty(d.KillerName) ? DeathCauses.Name(d.HitType) : d.KillerName)
                    .OrderByDescending(g => g.Count());
                counts.Add(Phrases.Plural(deaths.Count, "death") + " while you were gone"
                    + (killers.First().Count() > 1 ? " (" + killers.First().Key + " took " + killers.First().Count() + ")" : "") + ".");
            }

            // The streak line appears whenever the player's own streak is at least one whole game
            // day. It does not depend on anything that happened while they were away.
            int streak = Streaks.Days(rec.StreakWorldSeconds, dayLength);
            if (streak >= 1)
            {
                counts.Add("Your " + Phrases.Plural(streak, "day") + " without dying still stands.");
            }

            // With nothing to report, there is no heading either. The caller gets an empty list
            // and shows nothing.
            if (counts.Count == 0) return lines;

            lines.Add("While you were away (" + Away(now - since) + "):");
            lines.AddRange(counts);
            return lines;
        }

        /// <summary>How long someone was away, for the recap's first line.</summary>
        public static string Away(long seconds)
        {
            // Times are floored to at least 1 minute, so a 20-second absence reads "1 minute".
            // Hours and days are rounded: 5400 s reads 2 hours, and 129600 s reads 2 days.
            if (seconds < 3600) return Phrases.Plural((int)Math.Max(1, seconds / 60), "minute");
            if (seconds < 86400) return Phrases.Plural((int)Math.Round(seconds / 3600.0), "hour");
            return Phrases.Plural((int)Math.Round(seconds / 86400.0), "day");
        }
    }
}
