using System;
using System.Collections.Generic;

namespace Skald.Server
{
    /// <summary>
    /// Picks lines the way a skald would: every line in a pool is said once, in a shuffled order,
    /// before any is said again. Each pool keeps its own deal under its key; a pool whose lines
    /// change (a reload, a killer's lines joining) is dealt afresh.
    /// </summary>
    internal static class Phrases
    {
        private sealed class Deal
        {
            public string Lines;
            public readonly List<string> Left = new List<string>();
        }

        private static readonly Dictionary<string, Deal> Deals = new Dictionary<string, Deal>();
        private static readonly Random Dice = new Random();

        public static string Pick(string key, IList<string> lines)
        {
            if (lines == null || lines.Count == 0) return "";
            string signature = string.Join("\n", lines);
            Deal deal;
            if (!Deals.TryGetValue(key, out deal) || deal.Lines != signature)
            {
                deal = new Deal { Lines = signature };
                Deals[key] = deal;
            }
            if (deal.Left.Count == 0) deal.Left.AddRange(lines);
            int i = Dice.Next(deal.Left.Count);
            string line = deal.Left[i];
            deal.Left.RemoveAt(i);
            return line;
        }

        /// <summary>"1 day", "3 days".</summary>
        public static string Plural(int n, string word)
        {
            return n + " " + (n == 1 ? word : word + "s");
        }

        public static void Reset()
        {
            Deals.Clear();
        }
    }
}
