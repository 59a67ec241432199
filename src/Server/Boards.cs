using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Skald.Util;

namespace Skald.Server
{
    /// <summary>
    /// Three standing Discord messages, kept up to date instead of chattering.
    ///
    /// Why these three and not a feed: <c>DiscordNotifier</c> already posts what needs saying as it
    /// happens. These boards answer everything <i>else</i>, as messages that get edited rather than
    /// added. An always-on channel full of chatter is muted after a week.
    /// </summary>
    internal static class Boards
    {
        /// <summary>The least time between two edits of the same board.</summary>
        private const double MinGapSeconds = 15;

        private const int MaxRecentDeaths = 25;

        private static double _clock;
        private static bool _deathsDirty;
        private static bool _worldDirty;

        /// <summary>
        /// Negative infinity makes the first edit of each board due at once, with no gap to wait
        /// out.
        /// </summary>
        private static double _deathsSent = double.NegativeInfinity;
        private static double _worldSent = double.NegativeInfinity;
        private static double _leaderboardSent = double.NegativeInfinity;

        public static void Reset()
        {
            _clock = 0;
            _deathsDirty = _worldDirty = false;
            _deathsSent = _worldSent = _leaderboardSent = double.NegativeInfinity;
        }

        public static void DeathsChanged()
        {
            _deathsDirty = true;
        }

        public static void WorldChanged()
        {
            _worldDirty = true;
        }

        /// <summary>
        /// Once a second. This method is the only place a board ever waits on a minimum gap, and it's
        /// what stops a busy server's deaths from turning into one edit per death: a dirty board is
        /// held until it's due, edited once, and any further change waits out another full gap.
        /// </summary>
        public static void Tick(float dt)
        {
            if (!SkaldStore.Loaded)
            {
                return;
            }
            _clock += dt;

            // The dirty flag is cleared only when a post goes out; a change that arrives while the
            // board is disabled, still inside its gap, or still waiting on its previous send keeps
            // it dirty for a later tick.
            if (_deathsDirty && SkaldConfig.DeathLog.Value && Ready(_deathsSent))
            {
                _deathsSent = _clock;
                _deathsDirty = !Send("deaths", SkaldConfig.DeathLogWebhookUrl.Value, DeathLog());
            }

            if (_worldDirty && SkaldConfig.WorldReport.Value && Ready(_worldSent))
            {
                _worldSent = _clock;
                _worldDirty = !Send("world", SkaldConfig.WorldReportWebhookUrl.Value, WorldReport());
            }

            // The standings move on their own (playtime, exploration), so they refresh on a timer
            // rather than waiting to be told. There is no point spending Discord's edit allowance on
            // a server nobody is on.
            if (SkaldConfig.Leaderboard.Value && WorldCensus.AnyoneOnline())
            {
                // The configured minutes are turned into seconds with a floor of 60, so a zero or
                // negative setting still refreshes at most once a minute.
                var interval = System.Math.Max(60, SkaldConfig.LeaderboardIntervalMinutes.Value * 60);
                // The clock starts at negative infinity, so the first tick with someone online
                // always posts.
                if (_clock - _leaderboardSent >= interval)
                {
                    _leaderboardSent = _clock;
                    Send("leaderboard", SkaldConfig.LeaderboardWebhookUrl.Value, Leaderboard());
                }
            }
        }

        private static bool Ready(double last)
        {
            return _clock - last >= MinGapSeconds;
        }

        /// <summary>
        /// A board without a webhook of its own uses the general one; only https webhooks are used.
        /// False only when the board's previous send is still in flight and this one was dropped.
        /// </summary>
        private static bool Send(string name, string ownUrl, string json)
        {
            var url = string.IsNullOrEmpty(ownUrl) ? SkaldConfig.DiscordWebhookUrl.Value : ownUrl;
            // Anything other than an https URL, the general fallback included, means the board is
            // not posted at all.
            if (string.IsNullOrEmpty(url) || !url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // A board builder returns null when it has nothing to show yet, such as before the
            // first census; posting is skipped and the send time has already been used.
            if (json == null)
            {
                return true;
            }
            return Pinned.Update(name, url, json);
        }

        // --- The boards themselves ---
        // Each one is everything it knows, every time. An edit with the previous content is harmless,
        // so there is no bookkeeping about what changed since the last post: that bookkeeping is exactly
        // where these would start to drift from the server.

        /// <summary>Newest first, which is how anyone reads it.</summary>
        public static string DeathLog()
        {
            var size = System.Math.Max(3, System.Math.Min(MaxRecentDeaths, SkaldConfig.DeathLogSize.Value));
            var deaths = SkaldStore.World.Deaths;

            var sb = new StringBuilder();
            int shown = 0;
            // The loop walks back from the end of the list, so the newest deaths come first. Size
            // is held between 3 and 25; a setting of 50 shows 25.
            for (int i = deaths.Count - 1; i >= 0 && shown < size; i--, shown++)
            {
                var death = deaths[i];
                PlayerRecord record;
                var who = SkaldStore.Players.TryGetValue(death.PlayerId, out record) && !string.IsNullOrEmpty(record.Name)
                    ? record.Name : "Someone";

                // Whoever killed them; only when there's no one to name does the kind of hit stand in.
                var cause = string.IsNullOrEmpty(death.KillerName)
                    ? DeathCauses.Name(death.HitType)
                    : death.KillerName;

                sb.Append("**").Append(who).Append("** - ").Append(cause)
                  .Append(" <t:").Append(death.Time).Append(":R>").AppendLine();
            }

            if (shown == 0)
            {
                sb.AppendLine("Nobody has died yet. Give it time.");
            }

            var embed = Embed("Deaths", sb.ToString(), 0xD1495B);
            embed.Set("footer", Footer(SkaldStore.World.Deaths.Count + " recorded in total"));
            return Wrap(embed);
        }

        public static string WorldReport()
        {
            var census = WorldCensus.Latest;
            if (census == null)
            {
                return null;
            }

            var embed = Embed("The world",
                "Counted <t:" + census.Time + ":R>. " + WorldCensus.N(census.Total) + " objects in all.",
                0x5A7D9A);

            var fields = JsonValue.NewArray();

            var what = new StringBuilder();
            foreach (var category in census.Categories.OrderByDescending(k => k.Value).Take(8))
            {
                what.Append(category.Key).Append(": ").Append(WorldCensus.N(category.Value)).AppendLine();
            }
            fields.Add(Field("What it's made of", what.ToString(), false));

            if (census.Hotspots.Count > 0)
            {
                var spots = new StringBuilder();
                for (int i = 0; i < census.Hotspots.Count; i++)
                {
                    spots.Append(i + 1).Append(". ").Append(census.Hotspots[i].Describe()).AppendLine();
                }
                fields.Add(Field("Busiest areas", spots.ToString(), false));
            }

            // The history is what turns a number into a trend.
            if (HealthLog.Ready)
            {
                var week = HealthLog.Summarize(Now() - 7 * 86400, SkaldConfig.ObjectAlertCount.Value, Watchdog.LastZdos, Watchdog.LastProcessMb);
                fields.Add(Field("Growth", Forecast.Growth(week.ZdoForecast), true));

                var zero = HealthLog.CensusAt(Now() - 7 * 86400);
                // Only a positive earlier total is compared; the sign is added by hand for gains,
                // as a negative number already carries its minus.
                if (zero != null && zero.TryGetValue("_total", out var before) && before > 0)
                {
                    fields.Add(Field("This week", (census.Total - before >= 0 ? "+" : "") + WorldCensus.N(census.Total - before), true));
                }
            }

            embed.Set("fields", fields);
            embed.Set("footer", Footer("Counted every " + SkaldConfig.CensusIntervalHours.Value.ToString("0.#", CultureInfo.InvariantCulture) + " h"));
            return Wrap(embed);
        }

        /// <summary>Who has done the most, in several ways that a player can see.</summary>
        public static string Leaderboard()
        {
            // The board lists who the server knows, so it needs a name to put against each line. The
            // id-only rows are mostly failed handshakes (a wrong password, a mod mismatch) and sit in
            // the file too; left in, the board showed blank names instead of leaving that person out.
            var players = SkaldStore.Players.Values.Where(p => !string.IsNullOrEmpty(p.Name)).ToList();
            // With no named players there is nothing to list, so no board is posted.
            if (players.Count == 0)
            {
                return null;
            }

            // Streaks are read against the server's own day, the one people aim for.
            var dayLength = ServerHub.DayLength();

            var embed = Embed("Standings", "Updated <t:" + Now() + ":R>", 0xE0A458);
            var fields = JsonValue.NewArray();

            fields.Add(Field("Achievements", Board(players.OrderByDescending(p => p.Unlocked.Count), p => p.Unlocked.Count.ToString(CultureInfo.InvariantCulture)), true));
            fields.Add(Field("Hours played", Board(players.OrderByDescending(p => p.PlaytimeSeconds), p => (p.PlaytimeSeconds / 3600d).ToString("0.0", CultureInfo.InvariantCulture)), true));
            fields.Add(Field("Explored", Board(players.OrderByDescending(p => p.ExploredPercent), p => p.ExploredPercent.ToString("0.#", CultureInfo.InvariantCulture) + "%"), true));
            fields.Add(Field("Kills", Board(players.OrderByDescending(p => p.KillsOf("*")), p => p.KillsOf("*").ToString(CultureInfo.InvariantCulture)), true));
            fields.Add(Field("Deaths", Board(players.OrderByDescending(p => p.DeathCount), p => p.DeathCount.ToString(CultureInfo.InvariantCulture)), true));
            // Days, because that's the unit a player aims for: a streak is measured in the server's
            // own day.
            fields.Add(Field("Longest streak", Board(players.OrderByDescending(p => p.BestStreakWorldSeconds), p => Phrases.Plural(Streaks.Days(p.BestStreakWorldSeconds, dayLength), "day")), true));
            fields.Add(Field("Current streak", Board(players.OrderByDescending(p => p.StreakWorldSeconds), p => Phrases.Plural(Streaks.Days(p.StreakWorldSeconds, dayLength), "day")), true));

            embed.Set("fields", fields);
            embed.Set("footer", Footer(players.Count + " player(s) tracked"));
            return Wrap(embed);
        }

        /// <summary>Top five, the order a board should be read in. Bolding the lead is the whole design.</summary>
        private static string Board(IEnumerable<PlayerRecord> ordered, System.Func<PlayerRecord, string> value)
        {
            var sb = new StringBuilder();
            int rank = 1;
            foreach (var p in ordered.Take(5))
            {
                // Only the first row is wrapped in bold markers; a board with no rows falls
                // through to the placeholder text.
                sb.Append(rank == 1 ? "**" : "").Append(rank).Append(". ").Append(p.Name).Append(rank == 1 ? "**" : "")
                  .Append(" - ").Append(value(p)).AppendLine();
                rank++;
            }
            return sb.Length > 0 ? sb.ToString() : "Nobody yet.";
        }

        private static long Now()
        {
            return System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        // --- Embed building ---

        // Discord caps a field at 1024 chars and a description at 4096. Everything here is output we
        // built (numbers, enum names, a player name already cleaned of chat markup), so the limits are
        // guards against something unusual rather than against abuse.
        internal static JsonValue Embed(string title, string description, int colour)
        {
            var embed = JsonValue.NewObject();
            embed.Set("title", JsonValue.Of(title));
            embed.Set("description", JsonValue.Of(Trim(description, 4000)));
            embed.Set("color", JsonValue.Of(colour));
            return embed;
        }

        internal static JsonValue Field(string name, string value, bool inline)
        {
            var field = JsonValue.NewObject();
            field.Set("name", JsonValue.Of(name));
            field.Set("value", JsonValue.Of(Trim(value, 1000)));
            field.Set("inline", JsonValue.Of(inline));
            return field;
        }

        internal static JsonValue Footer(string text)
        {
            var footer = JsonValue.NewObject();
            footer.Set("text", JsonValue.Of("Skald " + SkaldPlugin.PluginVersion + " · " + text));
            return footer;
        }

        private static string Trim(string text, int limit)
        {
            if (string.IsNullOrEmpty(text))
            {
                // An empty value becomes "-", because Discord refuses an embed field whose value
                // is empty.
                return "-";
            }
            // One character is kept for the ellipsis, so a trimmed text is exactly the limit long:
            // 1000 becomes 999 characters plus "…".
            return text.Length <= limit ? text : text.Substring(0, limit - 1) + "…";
        }

        /// <summary>
        /// No content, and an <c>allowed_mentions</c> that suppresses pings. A player name in a death
        /// line must not be able to tag @everyone; Discord allows the empty <c>parse</c> array for
        /// exactly this.
        /// </summary>
        internal static string Wrap(JsonValue embed)
        {
            var embeds = JsonValue.NewArray();
            embeds.Add(embed);

            var mentions = JsonValue.NewObject();
            mentions.Set("parse", JsonValue.NewArray());

            var root = JsonValue.NewObject();
            root.Set("embeds", embeds);
            root.Set("allowed_mentions", mentions);

            return Json.Write(root);
        }
    }
}
