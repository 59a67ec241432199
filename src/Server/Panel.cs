/*
 * Builds the plain-text pages of the /skald panel from one player's record and the shared
 * SkaldStore data. Build makes one section per tab, in a fixed order, and each body comes from its
 * own method as a string with colour tags. Achievements, Leaderboards and Deaths read the player
 * record and the stored players and world. World reads the census, the watchdog readings and the
 * health log. Every bar and gauge goes through Cells, which clamps a ratio and draws it as ten
 * cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Skald.Util;

namespace Skald.Server
{
    // The pages of the /skald panel. The server works out every number here; the client only
    // draws the text it is sent.
    //
    // Bodies are plain text with colour tags and a small text bar of our own.
    // A player's panel is about them. An admin's adds a page of admin commands.
    internal static class Panel
    {
        /// <summary>
        /// Cell count for every bar and gauge. Deaths also uses it as the number of recent server
        /// deaths to list, so changing it changes both.
        /// </summary>
        private const int BarCells = 10;

        private const string Head = "<color=orange>";
        /// <summary>
        /// Closes any colour tag. The code puts it after Dim and Good as well as after Head.
        /// </summary>
        private const string HeadEnd = "</color>";
        private const string Dim = "<color=#9A9A9A>";
        private const string Good = "<color=#8FCB81>";

        // The order of the tabs.
        public static List<PanelSection> Build(PlayerRecord rec, double dayLength, bool isAdmin = false)
        {
            // Tabs appear in list order. The admin page is added last, and only when isAdmin is
            // true.
            var sections = new List<PanelSection>
            {
                new PanelSection { Topic = "Skald: Achievements", Body = Achievements(rec) },
                new PanelSection { Topic = "Skald: Leaderboards", Body = Leaderboards(dayLength) },
                new PanelSection { Topic = "Skald: Deaths", Body = Deaths(rec) },
                new PanelSection { Topic = "Skald: The World", Body = World() },
            };
            if (isAdmin)
            {
                sections.Add(new PanelSection { Topic = "Skald: Admin", Body = AdminCommands.Page() });
            }
            return sections;
        }

        public static string Achievements(PlayerRecord rec)
        {
            var sb = new StringBuilder();
            // Only Player-scope achievements count as personal, and only World-scope ones count as
            // bosses. An achievement with any other scope shows up in neither list.
            var personal = AchievementCatalog.All.Where(a => a.Scope == AchievementScope.Player).ToList();
            var bosses = AchievementCatalog.All.Where(a => a.Scope == AchievementScope.World).ToList();

            // Returning here also skips the server boss section, so a player with no record sees
            // only these two lines.
            if (rec == null)
            {
                sb.AppendLine("Skald has not seen your character yet.");
                sb.AppendLine("Give it a moment after spawning, then reopen this.");
                return sb.ToString();
            }

            // Only personal achievements are counted, even if Unlocked holds other ids. The ratio
            // below is guarded so that an empty catalog draws an empty bar instead of dividing by
            // zero.
            int have = personal.Count(a => rec.Unlocked.Contains(a.Id));
            sb.AppendLine(Head + rec.Name + " - " + have + " of " + personal.Count + " earned" + HeadEnd);
            sb.AppendLine(
                "  " + Bar(personal.Count > 0 ? (double)have / personal.Count : 0) + " Achievements earned  " +
                Dim + have + "/" + personal.Count + HeadEnd);
            sb.AppendLine();

            // What is close: the unfinished ones with the most progress.
            var close = personal
                .Where(a => !rec.Unlocked.Contains(a.Id) && a.Current != null && a.Target > 0 && !a.Hidden)
                .Select(a => new { a, ratio = Math.Min(1, a.Current(rec) / a.Target) })
                .Where(x => x.ratio > 0)
                .OrderByDescending(x => x.ratio)
                .Take(8)
                .ToList();
            // The close list leaves out achievements that are earned, hidden, have no Current
            // function or have a Target of zero or less. Each ratio is capped at 1, those with no
            // progress are dropped, and at most the eight highest are kept. For example, 600 of
            // 1000 gives 0.6, which draws six cells.
            if (close.Count > 0)
            {
                sb.AppendLine("<color=orange>In progress</color>");
                foreach (var c in close)
                {
                    // Current is called again to get the raw amount shown in the text. A unit is
                    // added, with a space before it, only when it is not empty.
                    sb.AppendLine(
                        "  " + Bar(c.ratio) + " " + c.a.Title + "  " + Dim + Amount(c.a, c.a.Current(rec)) +
                        "/" + Amount(c.a, c.a.Target) + (c.a.Unit.Length > 0 ? " " + c.a.Unit : "") + HeadEnd);
                }
                sb.AppendLine();
            }

            // Earned achievements are listed in catalog order, and hidden ones appear here once
            // they are earned.
            var earned = personal.Where(a => rec.Unlocked.Contains(a.Id)).ToList();
            if (earned.Count > 0)
            {
                sb.AppendLine("<color=orange>Earned</color>");
                foreach (var a in earned)
                {
                    sb.AppendLine("  " + Good + a.Title + "</color> - " + a.Description);
                }
                sb.AppendLine();
            }

            // Not yet, and what each one is for. Hidden ones are only counted.
            var locked = personal.Where(a => !rec.Unlocked.Contains(a.Id) && !a.Hidden).ToList();
            // Unearned hidden achievements are never named. They show up only in this count.
            int hidden = personal.Count(a => !rec.Unlocked.Contains(a.Id) && a.Hidden);
            if (locked.Count > 0)
            {
                sb.AppendLine("<color=orange>Not yet</color>");
                foreach (var a in locked)
                {
                    sb.AppendLine("  " + Dim + a.Title + " - " + a.Description + HeadEnd);
                }
            }
            // This line is printed even when there are no visible locked achievements left.
            if (hidden > 0)
            {
                sb.AppendLine(Dim + "  ...and " + hidden + " hidden, which you will find out about the" +
                              " hard way." + HeadEnd);
            }
            sb.AppendLine();

            // The server's record: the bosses the whole world has defeated together.
            int serverHave = bosses.Count(a => SkaldStore.World.Unlocked.Contains(a.Id));
            // The boss section reads the world's Unlocked set, so every player sees the same
            // result.
            sb.AppendLine("<color=orange>Server bosses: " + serverHave + " of " + bosses.Count + HeadEnd);
            sb.AppendLine(
                "  " + Bar(bosses.Count > 0 ? (double)serverHave / bosses.Count : 0) + " Bosses defeated  " +
                Dim + serverHave + "/" + bosses.Count + HeadEnd);
            // Each boss is listed by its Description: green if the world has unlocked it, dim if
            // not.
            foreach (var a in bosses)
            {
                bool got = SkaldStore.World.Unlocked.Contains(a.Id);
                sb.AppendLine("  " + (got ? Good + a.Description + HeadEnd : Dim + a.Description + HeadEnd));
            }
            return sb.ToString();
        }

        public static string Leaderboards(double dayLength)
        {
            var sb = new StringBuilder();
            // Records without a name are left off every board. Each board re-sorts this same list.
            var known = SkaldStore.Players.Values.Where(p => !string.IsNullOrEmpty(p.Name)).ToList();
            if (known.Count == 0)
            {
                sb.AppendLine("Nobody has been tracked yet.");
                return sb.ToString();
            }

            // Each Board call shows the top five. OrderByDescending is stable, so tied players
            // keep the order of SkaldStore.Players.Values. Playtime is shown in hours to one
            // decimal, so 5400 seconds reads "1.5 h".
            Board(sb, "Achievements", known.OrderByDescending(p => p.Unlocked.Count), p => p.Unlocked.Count.ToString());
            Board(sb, "Time played", known.OrderByDescending(p => p.PlaytimeSeconds),
                p => (p.PlaytimeSeconds / 3600.0).ToString("0.0", CultureInfo.InvariantCulture) + " h");
            Board(sb, "Deaths", known.OrderByDescending(p => p.DeathCount), p => p.DeathCount.ToString());
            Board(sb, "Kills", known.OrderByDescending(p => p.KillsOf("*")), p => p.KillsOf("*").ToString());
            Board(sb, "Explored", known.OrderByDescending(p => p.ExploredPercent),
                p => p.ExploredPercent.ToString("0.#", CultureInfo.InvariantCulture) + "% of the world");
            // Both streak boards rank on raw world seconds but show whole days from Streaks.Days,
            // using the day length passed in.
            Board(sb, "Longest streak", known.OrderByDescending(p => p.BestStreakWorldSeconds),
                p => Phrases.Plural(Streaks.Days(p.BestStreakWorldSeconds, dayLength), "day"));
            Board(sb, "Current streak", known.OrderByDescending(p => p.StreakWorldSeconds),
                p => Phrases.Plural(Streaks.Days(p.StreakWorldSeconds, dayLength), "day"));
            return sb.ToString();
        }

        public static string Deaths(PlayerRecord rec)
        {
            var sb = new StringBuilder();
            // A missing record or zero deaths gives a single line. The method still goes on to the
            // server-wide list below.
            if (rec == null || rec.DeathCount == 0)
            {
                sb.AppendLine("You have not died on this server. Yet.");
            }
            else
            {
                sb.AppendLine(Head + rec.Name + " has died " + Phrases.Plural(rec.DeathCount, "time") + HeadEnd);
                sb.AppendLine();

                sb.AppendLine("<color=orange>How</color>");
                // The eight most frequent causes, by count, highest first.
                foreach (var cause in rec.DeathsByCause.OrderByDescending(k => k.Value).Take(8))
                {
                    sb.AppendLine(
                        "  " + DeathCauses.Name(cause.Key) + " " + Dim + cause.Value + HeadEnd);
                }
                sb.AppendLine();

                if (rec.KillerDeaths.Count > 0)
                {
                    sb.AppendLine("<color=orange>Who</color>");
                    foreach (var killer in rec.KillerDeaths.OrderByDescending(k => k.Value).Take(8))
                    {
                        string name;
                        // If there is no stored display name, the raw key is shown, with a leading
                        // "player:" (7 characters) removed: "player:123" becomes "123".
                        if (!rec.KillerNames.TryGetValue(killer.Key, out name) || string.IsNullOrEmpty(name))
                        {
                            name = killer.Key.StartsWith("player:") ? killer.Key.Substring(7) : killer.Key;
                        }
                        // Killers in the player's Nemeses set get a red tag.
                        bool nemesis = rec.Nemeses.Contains(killer.Key);
                        sb.AppendLine("  " + name + " " + Dim + killer.Value + HeadEnd +
                                      (nemesis ? "  <color=#D1495B>nemesis</color>" : ""));
                    }
                    sb.AppendLine();
                }
            }

            // What the whole server has lost, so the page says something even for a player
            // who has never died.
            var recent = SkaldStore.World.Deaths.OrderByDescending(d => d.Time).Take(BarCells).ToList();
            if (recent.Count > 0)
            {
                sb.AppendLine("<color=orange>Recent deaths on the server</color>");
                foreach (var d in recent)
                {
                    PlayerRecord victim;
                    // A victim id with no stored record shows as "Someone". The killer's name is
                    // preferred, and the death cause is used only when no killer name was stored.
                    string victimName = SkaldStore.Players.TryGetValue(d.PlayerId, out victim)
                        ? victim.Name : "Someone";
                    string how = string.IsNullOrEmpty(d.KillerName) ? DeathCauses.Name(d.HitType) : d.KillerName;
                    sb.AppendLine("  " + victimName + " - " + how + " " + Dim + Ago(d.Time) + HeadEnd);
                }
            }
            return sb.ToString();
        }

        public static string World()
        {
            var sb = new StringBuilder();

            // The census report lines are copied in as they are, ahead of the server block.
            foreach (var line in WorldCensus.Report(WorldCensus.Latest, null, null))
            {
                sb.AppendLine(line);
            }

            sb.AppendLine();
            sb.AppendLine("<color=orange>Server</color>");
            // The memory gauge is drawn only after the watchdog has a positive reading, and it is
            // measured against the configured critical limit. Gauge clamps the value, so usage
            // above the limit shows a full gauge. For example, 1,500 of 6,000 MB is 0.25, which
            // draws 2 cells.
            if (Watchdog.LastProcessMb > 0)
            {
                long limit = SkaldConfig.MemoryCriticalMb.Value;
                sb.AppendLine("  " + Gauge((double)Watchdog.LastProcessMb / limit) + " Memory  " +
                              Dim + Watchdog.LastProcessMb.ToString("N0", CultureInfo.InvariantCulture) +
                              "/" + limit.ToString("N0", CultureInfo.InvariantCulture) + " MB" + HeadEnd);
            }
            if (Watchdog.LastZdos > 0)
            {
                sb.AppendLine("  World objects: " + Watchdog.LastZdos.ToString("N0", CultureInfo.InvariantCulture));
            }
            if (HealthLog.Ready)
            {
                // The summary window starts seven days (604,800 seconds) before now.
                var h = HealthLog.Summarize(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 7 * 24 * 3600,
                    SkaldConfig.ObjectAlertCount.Value, Watchdog.LastZdos, Watchdog.LastProcessMb);
                sb.AppendLine("  Growing by: " + Forecast.Growth(h.ZdoForecast));
                // The alert forecast line is shown only when an object alert count above zero is
                // set.
                if (SkaldConfig.ObjectAlertCount.Value > 0)
                {
                    sb.AppendLine("  Your alert line (" +
                                  SkaldConfig.ObjectAlertCount.Value.ToString("N0", CultureInfo.InvariantCulture) +
                                  ") reached in: " + Forecast.Describe(h.ZdoForecast));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes a heading, then up to five rows ranked from 1, then a blank line. How each value
        /// is shown is left to the caller's formatter.
        /// </summary>
        private static void Board(StringBuilder sb, string title, IEnumerable<PlayerRecord> ordered,
                                  System.Func<PlayerRecord, string> value)
        {
            sb.AppendLine(Head + title + HeadEnd);
            int rank = 1;
            foreach (var p in ordered.Take(5))
            {
                sb.AppendLine("  " + rank + ". " + p.Name + "  " + Dim + value(p) + HeadEnd);
                rank++;
            }
            sb.AppendLine();
        }

        // [##########] / [#-------].
        public static string Bar(double ratio)
        {
            return Cells(ratio, '#');
        }

        // [==========] / [==--------] for amounts against a limit.
        public static string Gauge(double ratio)
        {
            return Cells(ratio, '=');
        }

        private static string Cells(double ratio, char mark)
        {
            // The ratio is clamped to 0..1, scaled to ten cells and rounded with .NET's default
            // round-half-to-even, so 0.25 gives 2.5, which rounds to 2. The result is always ten
            // cells inside brackets.
            int cells = (int)Math.Round(Math.Max(0, Math.Min(1, ratio)) * BarCells);
            return "[" + new string(mark, cells) + new string('-', BarCells - cells) + "]";
        }

        // Raw units to what the player sees: metres to kilometres, and a whole number is not
        // given a misleading one beyond it.
        private static string Amount(Achievement a, double raw)
        {
            // The raw value is divided by DisplayScale. Percentages and scaled values keep up to
            // one decimal (2500 with a scale of 1000 shows "2.5"). Unscaled values are floored to
            // a whole number, so 7.8 shows "7".
            double shown = raw / a.DisplayScale;
            if (a.Unit == "%")
            {
                return shown.ToString("0.#", CultureInfo.InvariantCulture);
            }
            return a.DisplayScale > 1
                ? shown.ToString("0.#", CultureInfo.InvariantCulture)
                : Math.Floor(shown).ToString("0", CultureInfo.InvariantCulture);
        }

        public static string Ago(long unix)
        {
            // Integer division truncates: 150 seconds is "2 min ago", and 5400 seconds is "1 h
            // ago". A time in the future gives a negative difference and shows "just now".
            long seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - unix;
            if (seconds < 90) return "just now";
            if (seconds < 3600) return (seconds / 60) + " min ago";
            if (seconds < 86400) return (seconds / 3600) + " h ago";
            return (seconds / 86400) + " d ago";
        }
    }
}
