using System;
using System.Collections.Generic;
using System.Linq;

namespace Skald.Server
{
    /// <summary>
    /// Everything Skald remembers about one character on this world. Keyed by the character's
    /// player id, never the connection, so a player keeps one record however they connect.
    /// </summary>
    internal sealed class PlayerRecord
    {
        public long PlayerId;
        public string Name = "";
        public long LastSeen;
        public double PlaytimeSeconds;
        public float ExploredPercent;

        // The first report is the baseline: what the character had done before Skald saw it.
        public bool Baselined;
        public Dictionary<int, float> Totals = new Dictionary<int, float>();
        public Dictionary<int, float> Baseline = new Dictionary<int, float>();

        public HashSet<string> Unlocked = new HashSet<string>();
        public Dictionary<string, long> UnlockTimes = new Dictionary<string, long>();
        public HashSet<int> Biomes = new HashSet<int>();
        public Dictionary<string, int> Kills = new Dictionary<string, int>();

        public int DeathCount;
        public Dictionary<int, int> DeathsByCause = new Dictionary<int, int>();
        public Dictionary<string, int> KillerDeaths = new Dictionary<string, int>();
        public Dictionary<string, string> KillerNames = new Dictionary<string, string>();
        // Killer keys in the order they became grudges, and deaths to each since the last reckoning.
        public List<string> Nemeses = new List<string>();
        public Dictionary<string, int> NemesisCount = new Dictionary<string, int>();

        public double StreakWorldSeconds;
        public double BestStreakWorldSeconds;

        // Where the last weekly recap left this player, so the next one counts only the week.
        public double RecapPlaytimeSeconds;

        /// <summary>Progress on a stat on this server: since the baseline, or the whole lifetime when the admin asked for that.</summary>
        public double Progress(PlayerStatType stat)
        {
            Totals.TryGetValue((int)stat, out float total);
            if (SkaldConfig.CountLifetimeStats.Value) return total;
            Baseline.TryGetValue((int)stat, out float start);
            return total - start;
        }

        /// <summary>"*" counts every kill; anything else counts the kinds whose name contains it.</summary>
        public int KillsOf(string creature)
        {
            if (string.IsNullOrEmpty(creature)) return 0;
            if (creature == "*") return Kills.Values.Sum();
            return Kills.Where(k => k.Key.Contains(creature)).Sum(k => k.Value);
        }
    }

    /// <summary>One death, as the world's log keeps it.</summary>
    internal sealed class DeathEvent
    {
        public long Time;
        public long PlayerId;
        public int HitType;
        public string KillerKey = "";
        public string KillerName = "";
    }

    /// <summary>What belongs to the world rather than to anyone in it.</summary>
    internal sealed class WorldRecord
    {
        // The log is for recent history (boards, recaps, catch-ups); the counts live in each record.
        private const int MaxDeaths = 500;

        public bool Seeded;
        public HashSet<string> Unlocked = new HashSet<string>();
        public Dictionary<string, long> UnlockTimes = new Dictionary<string, long>();
        public HashSet<string> GlobalKeys = new HashSet<string>();
        public Dictionary<int, string> FirstBiome = new Dictionary<int, string>();
        public List<DeathEvent> Deaths = new List<DeathEvent>();
        public long LastRecap;
        // Discord message ids of the standing messages, and which webhook each was posted to.
        public Dictionary<string, string> Pinned = new Dictionary<string, string>();
        public Dictionary<string, string> PinnedHook = new Dictionary<string, string>();

        public void AddDeath(DeathEvent death)
        {
            Deaths.Add(death);
            if (Deaths.Count > MaxDeaths) Deaths.RemoveRange(0, Deaths.Count - MaxDeaths);
        }
    }
}
