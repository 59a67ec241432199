using System;

namespace Skald.Server
{
    /// <summary>
    /// In-game days survived without dying. The streak is kept in world seconds and read in days of
    /// whatever length the world uses, and the milestones are said once each as it passes them.
    /// </summary>
    internal static class Streaks
    {
        private static readonly int[] Milestones = { 5, 10, 20, 30, 50, 75, 100 };

        private static readonly string[] DefaultLines =
        {
            "{player} has gone {dayspan} without dying. The Valkyries are getting impatient.",
            "{dayspan} alive, {player}. Don't get comfortable.",
            "{player}: {dayspan} without a death. Somewhere a raven is taking bets.",
            "The skald marks it: {player}, {dayspan} and still breathing.",
        };

        private static string[] _lines = DefaultLines;

        public static string[] DefaultsLines() => DefaultLines;

        /// <summary>Null restores the built-in lines.</summary>
        public static void Use(string[] lines)
        {
            _lines = lines ?? DefaultLines;
            Phrases.Reset();
        }

        public static int Days(double seconds, double dayLength)
        {
            return dayLength > 0 ? (int)Math.Floor(seconds / dayLength) : 0;
        }

        /// <summary>Adds survived world time; the line for the highest milestone it crossed, or null.</summary>
        public static string Advance(PlayerRecord rec, double worldElapsed, double dayLength)
        {
            if (worldElapsed <= 0) return null;
            int before = Days(rec.StreakWorldSeconds, dayLength);
            rec.StreakWorldSeconds += worldElapsed;
            if (rec.StreakWorldSeconds > rec.BestStreakWorldSeconds) rec.BestStreakWorldSeconds = rec.StreakWorldSeconds;
            int after = Days(rec.StreakWorldSeconds, dayLength);

            int reached = 0;
            foreach (int m in Milestones)
                if (before < m && after >= m) reached = m;
            if (reached == 0) return null;
            // An empty pool is a section the admin silenced.
            string line = Phrases.Pick("streak", _lines);
            if (line.Length == 0) return null;
            return line
                .Replace("{player}", rec.Name)
                .Replace("{dayspan}", Phrases.Plural(reached, "day"));
        }

        /// <summary>A death: the whole days the streak had reached, and it starts again. The best stays.</summary>
        public static int End(PlayerRecord rec, double dayLength)
        {
            int days = Days(rec.StreakWorldSeconds, dayLength);
            rec.StreakWorldSeconds = 0;
            return days;
        }
    }
}
