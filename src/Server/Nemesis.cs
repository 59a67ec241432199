/*
 * Keeps per-player grudges: each death to a killer adds to a count kept since the player last
 * killed that killer, and each call returns a line to announce, or null when there is nothing to
 * say. OnDeath and OnKill update the record's KillerDeaths, NemesisCount, Nemeses and KillerNames
 * together. Say then fills a line dealt by Phrases from one of three pools. The pools start as the
 * built-in defaults, and Use replaces them.
 */
using System;
using System.Collections.Generic;

namespace Skald.Server
{
    /// <summary>
    /// Grudges. The same killer taking someone NemesisThreshold times since the last reckoning
    /// becomes their nemesis; it is mentioned again at 5, 10, 25, 50 and 100; killing one of them
    /// settles it. Killers are keyed by the creature's name token, or "player:" and a player's name.
    /// </summary>
    internal static class Nemesis
    {
        /// <summary>
        /// These are matched exactly against the deaths since the reckoning, so a grudge declared
        /// at 7 deaths is next mentioned at 10, not at 8 or 9.
        /// </summary>
        private static readonly int[] Escalations = { 5, 10, 25, 50, 100 };

        /// <summary>
        /// Lines use the {killer}, {player} and {count} placeholders, which Say fills in.
        /// </summary>
        private static readonly string[] DefaultDeclared =
        {
            "{killer} has killed {player} {count} times. It's personal now: {killer} is {player}'s nemesis.",
            "The skald writes a new grudge: {player} against {killer}, {count} deaths and counting.",
        };

        private static readonly string[] DefaultEscalated =
        {
            "{killer} has now killed {player} {count} times since the grudge began. Still unanswered.",
            "{count} times, {player}. {killer} is starting to enjoy this.",
        };

        private static readonly string[] DefaultAvenged =
        {
            "{player} finally put down {killer}. The grudge is settled.",
            "Vengeance: {player} has killed {killer} at last. The skald strikes out one grudge.",
        };

        private static string[] _declared = DefaultDeclared;
        private static string[] _escalated = DefaultEscalated;
        private static string[] _avenged = DefaultAvenged;

        public static string[] DefaultsDeclared() => DefaultDeclared;
        public static string[] DefaultsEscalated() => DefaultEscalated;
        public static string[] DefaultsAvenged() => DefaultAvenged;

        public static void Use(string[] declared, string[] escalated, string[] avenged)
        {
            // A null pool falls back to its default; Phrases.Reset then re-deals every pool, not
            // only these three.
            _declared = declared ?? DefaultDeclared;
            _escalated = escalated ?? DefaultEscalated;
            _avenged = avenged ?? DefaultAvenged;
            Phrases.Reset();
        }

        public static string PlayerKey(string name)
        {
            return "player:" + name;
        }

        /// <summary>Counts a death to a killer; the line when a grudge starts or grows, else null.</summary>
        public static string OnDeath(PlayerRecord rec, string killerKey, string killerName, int threshold)
        {
            if (string.IsNullOrEmpty(killerKey)) return null;
            int total;
            rec.KillerDeaths.TryGetValue(killerKey, out total);
            rec.KillerDeaths[killerKey] = total + 1;
            if (!string.IsNullOrEmpty(killerName)) rec.KillerNames[killerKey] = killerName;

            // Unlike the lifetime total in KillerDeaths, this count is cleared whenever the player
            // kills that killer.
            int since;
            rec.NemesisCount.TryGetValue(killerKey, out since);
            since++;
            rec.NemesisCount[killerKey] = since;

            if (!rec.Nemeses.Contains(killerKey))
            {
                // With threshold 3, deaths one and two return null, the third declares with count
                // 3, the fourth returns null and the fifth escalates. A declaring death returns
                // here, so threshold 5 declares at 5 without also escalating.
                if (since < threshold) return null;
                rec.Nemeses.Add(killerKey);
                return Say("nemesis:declared", _declared, rec, killerKey, since);
            }
            return Array.IndexOf(Escalations, since) >= 0 ? Say("nemesis:escalated", _escalated, rec, killerKey, since) : null;
        }

        /// <summary>Killing the nemesis settles it: the line, or null when it was no grudge.</summary>
        public static string OnKill(PlayerRecord rec, string killerKey, string killerName)
        {
            if (string.IsNullOrEmpty(killerKey)) return null;
            // The match ignores case, and the stored key's spelling is used from here on, so the
            // removals and the name lookup hit the entries OnDeath wrote.
            string key = rec.Nemeses.Find(k => string.Equals(k, killerKey, StringComparison.OrdinalIgnoreCase));
            if (key == null)
            {
                // Deaths to it since the last reckoning are answered all the same.
                rec.NemesisCount.Remove(killerKey);
                return null;
            }
            int since;
            // The count is read before removal so the avenged line can say how many deaths it
            // answers; after both removals, the next death counts from one.
            rec.NemesisCount.TryGetValue(key, out since);
            if (!rec.KillerNames.ContainsKey(key) && !string.IsNullOrEmpty(killerName)) rec.KillerNames[key] = killerName;
            rec.Nemeses.Remove(key);
            rec.NemesisCount.Remove(key);
            return Say("nemesis:avenged", _avenged, rec, key, since);
        }

        private static string Say(string pool, string[] lines, PlayerRecord rec, string key, int count)
        {
            string killer;
            // Without a stored name the key stands in: a player key loses its seven-character
            // "player:" prefix, and a creature key shows as its token.
            if (!rec.KillerNames.TryGetValue(key, out killer) || string.IsNullOrEmpty(killer))
                killer = key.StartsWith("player:") ? key.Substring(7) : key;
            string line = Phrases.Pick(pool, lines);
            // An empty pool makes Pick return an empty string, which becomes null here so nothing
            // is announced.
            if (line.Length == 0) return null;
            return line
                .Replace("{player}", rec.Name)
                .Replace("{killer}", killer)
                .Replace("{count}", count.ToString());
        }
    }
}
