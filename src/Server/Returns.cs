namespace Skald.Server
{
    /// <summary>A welcome for someone back after a long time away, in real days.</summary>
    internal static class Returns
    {
        private static readonly string[] DefaultLines =
        {
            "{player} is back after {dayspan}. The world kept turning without them.",
            "Look who crawled back: {player}, gone {dayspan}.",
            "{player} returns from {dayspan} away. Their bed is where they left it, probably.",
        };

        private static string[] _lines = DefaultLines;

        public static string[] DefaultsLines() => DefaultLines;

        public static void Use(string[] lines)
        {
            _lines = lines ?? DefaultLines;
            Phrases.Reset();
        }

        /// <summary>The welcome, or null for someone new or not gone long enough.</summary>
        public static string Check(PlayerRecord rec, long now, float afterDays)
        {
            if (rec.LastSeen <= 0) return null;
            long away = now - rec.LastSeen;
            if (away < afterDays * 86400.0) return null;
            string line = Phrases.Pick("return", _lines);
            if (line.Length == 0) return null;
            return line
                .Replace("{player}", rec.Name)
                .Replace("{dayspan}", Phrases.Plural((int)(away / 86400), "day"));
        }
    }
}
