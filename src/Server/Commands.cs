/*
 * Handles chat commands sent to the server. OnCommand admits a command only after four checks: the
 * config switch, a per-sender throttle, the protocol version and a loaded store. It then passes
 * the cleaned text to Handle, which splits it into a command word and an argument and dispatches
 * to builders that each return reply lines. Every line goes privately back to the sender alone.
 * Summary, Deaths and Top read player records, the world record and the achievement catalog, and
 * format counts, hours and streak days. Handle gets the day length and the recap and world
 * providers as parameters instead of looking them up itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Skald.Server
{
    internal static class Commands
    {
        /// <summary>
        /// Reads one int, then one string from the package. It returns nothing; any reply is sent
        /// line by line through Announcer.Private.
        /// </summary>
        public static void OnCommand(long sender, ZPackage pkg)
        {
            if (!SkaldConfig.ChatCommands.Value)
            {
                return;
            }

            // A call refused by the per-sender "command" throttle gets no reply at all.
            if (!Throttle.Allow(sender, "command", 1f))
            {
                return;
            }

            string body;
            try
            {
                // Anything other than the protocol version in the leading int is dropped without a
                // reply or a log line; only read failures are logged.
                if (pkg.ReadInt() != Net.Protocol.Version)
                {
                    return;
                }
                // The text is cleaned with Net.Protocol.MaxCommand as its limit. Everything after
                // this point, logging included, sees only the cleaned body.
                body = SafeText.Clean(pkg.ReadString(), Net.Protocol.MaxCommand);
            }
            catch (Exception ex)
            {
                // A short or malformed package throws from the reads. Only the exception message
                // is logged, and the sender hears nothing.
                SkaldPlugin.Log.LogError("Bad Skald command: " + ex.Message);
                return;
            }

            // Until the store has loaded, every sender would be read as nobody.
            if (!SkaldStore.Loaded)
            {
                Announcer.Private(sender, "Skald is still waking up. Try again in a moment.");
                return;
            }

            // When no record is found for the sender, a bare !skald or !deaths ends in NotFound's
            // "not seen your character yet" line, through Target returning this null.
            var rec = ServerHub.RecordForSender(sender);
            var admin = ServerHub.IsAdminSender(sender);

            List<string> lines;
            try
            {
                // The day length and both providers are resolved here. Handle itself then reads
                // only SkaldStore and the catalog. The sender id is forwarded for the announcement
                // commands.
                lines = Handle(body, rec, admin, ServerHub.DayLength(), ServerHub.RecapPreview, ServerHub.WorldReport, sender);
            }
            catch (Exception ex)
            {
                // The log gets the full exception with the command text. The player gets only one
                // generic line in place of the reply.
                SkaldPlugin.Log.LogError("Skald command '" + body + "' failed: " + ex);
                lines = new List<string> { "Something went wrong answering that. It has been logged." };
            }

            // A non-admin trying !recap also gets the reasons they are not treated as an admin.
            if (!admin && body.TrimStart().StartsWith("!recap", StringComparison.OrdinalIgnoreCase))
            {
                lines.AddRange(ServerHub.AdminDiagnosis(sender));
            }

            foreach (var line in lines)
            {
                Announcer.Private(sender, line);
            }
        }

        /// <summary>
        /// Re-read the announcer's files without restarting.
        /// </summary>
        static List<string> ReloadFiles()
        {
            // The catalog is swapped in before the messages, the announcements and the guide are
            // touched. The counts in the reply are read after all loads, so they describe the
            // files just read.
            AchievementCatalog.Use(CatalogFile.Load());
            MessagesFile.Load();
            Announcements.Load();
            Guide.Write();

            var lines = new List<string>();
            lines.Add("Reread achievements.json, messages.json and announcements.json: " + AchievementCatalog.All.Count + " achievements, " + Announcements.Count + " announcements.");
            lines.Add("Anything wrong with them is named in the server log.");
            return lines;
        }

        public static List<string> Handle(string text, PlayerRecord self, bool isAdmin, double dayLength, Func<List<string>> recapPreview,
            Func<List<string>> worldReport = null, long sender = 0)
        {
            // The text is split at the first run of spaces into at most two parts. For example,
            // "!deaths Old Bjorn" gives the word "deaths" and the arg "Old Bjorn". Null text acts
            // as empty, and an empty word falls through to the default help.
            var parts = (text ?? "").Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            // Every leading '!' is stripped and the word is lowercased, so "!!SKALD" and "skald"
            // dispatch the same way.
            var word = parts.Length > 0 ? parts[0].TrimStart('!').ToLowerInvariant() : "";
            var arg = parts.Length > 1 ? parts[1].Trim() : "";

            // The help and reload arguments are tested before the switch. Otherwise the "skald"
            // case would look up a player literally named "help" or "reload".
            if (word == "skald" && string.Equals(arg, "help", StringComparison.OrdinalIgnoreCase))
            {
                return Help();
            }

            // Intercepted before the player lookup.
            if (word == "skald" && string.Equals(arg, "reload", StringComparison.OrdinalIgnoreCase))
            {
                return isAdmin
                    ? ReloadFiles()
                    : new List<string> { "Only admins can reload Skald's files." };
            }

            switch (word)
            {
                case "skald":
                    // Target returns self for an empty arg. A null result means an unknown name or
                    // an untracked caller.
                    var target = Target(self, arg);
                    return target == null ? NotFound(arg) : Summary(target, dayLength);
                case "deaths":
                    var who = Target(self, arg);
                    return who == null ? NotFound(arg) : Deaths(who);
                case "announce":
                case "announcements":
                    if (!isAdmin)
                    {
                        return new List<string>
                        {
                            "Only admins can change announcements.",
                        };
                    }
                    // The whole argument goes on to AdminCommands. The caller's name is passed as
                    // empty when the caller has no record.
                    return AdminCommands.Handle(arg, sender, self != null ? self.Name : "");
                case "top":
                    // The leaderboards are built from every stored record and do not depend on
                    // self.
                    return Top(SkaldStore.Players.Values, dayLength);
                case "world":
                    // No provider means nothing to report on.
                    return worldReport == null ? new List<string> { "The world census is not available." } : worldReport();
                case "recap":
                    // A non-admin gets this refusal, and OnCommand then adds the admin diagnosis
                    // after it.
                    return isAdmin ? recapPreview() : new List<string> { "Only server admins can use !recap." };
                default:
                    // Anything unrecognised gets the menu, never silence.
                    return Help();
            }
        }

        public static List<string> Help()
        {
            return new List<string>
            {
                "!skald [name] - achievements, playtime, streak and what's next",
                "!deaths [name] - how, and to what",
                "!top - leaderboards",
                "!world - what the world is made of, and what grew this week",
                "!recap - post this week's recap so far to Discord (admins)",
            };
        }

        public static List<string> Summary(PlayerRecord rec, double dayLength)
        {
            // The total counts only Player-scope achievements, and the rest of the catalog makes
            // up worldTotal. With 30 in the catalog and 24 of player scope, for example, the
            // header reads "x/24" and "server bosses y/6". Here y comes from
            // SkaldStore.World.Unlocked.
            var total = AchievementCatalog.All.Where(delegate(Achievement a) { return a.Scope == AchievementScope.Player; }).ToList();
            var got = total.Count(delegate(Achievement a) { return rec.Unlocked.Contains(a.Id); });
            var worldGot = SkaldStore.World.Unlocked.Count;
            var worldTotal = AchievementCatalog.All.Count - total.Count;

            var lines = new List<string>();
            lines.Add(rec.Name + " - " + got + "/" + total.Count + " achievements · " + Hours(rec.PlaytimeSeconds) + " played · " + Phrases.Plural(rec.DeathCount, "death") + " · server bosses " + worldGot + "/" + worldTotal);

            var streak = Streaks.Days(rec.StreakWorldSeconds, dayLength);
            var best = Streaks.Days(rec.BestStreakWorldSeconds, dayLength);
            var grudges = rec.Nemeses.Count > 0
                ? " · Nemesis: " + string.Join(", ", rec.Nemeses.Select(delegate(string k) { return KillerName(rec, k); }))
                : "";
            lines.Add("Streak: " + Phrases.Plural(streak, "day") + " (best " + best + ")" + grudges);

            // Candidates are unlocked-not-yet achievements that have a progress function and a
            // positive target. They are ranked by Current/Target, and the top three are kept. For
            // example, 40/50 (0.8) comes ahead of 3/10 (0.3).
            var near = total
                .Where(delegate(Achievement a) { return !rec.Unlocked.Contains(a.Id) && a.Current != null && a.Target > 0; })
                .Select(a => new { a, ratio = a.Current(rec) / a.Target })
                .OrderByDescending(x => x.ratio)
                .Take(3)
                .Select(x => x.a.Title + " " + Amount(x.a, x.a.Current(rec)) + "/" + Amount(x.a, x.a.Target) + (x.a.Unit.Length > 0 ? " " + x.a.Unit : ""))
                .ToList();
            if (near.Count > 0)
            {
                lines.Add("Next up: " + string.Join(" · ", near));
            }

            return lines;
        }

        public static List<string> Deaths(PlayerRecord rec)
        {
            // A record with zero deaths returns one line. Otherwise the reply holds a header, up
            // to two breakdown lines and a grudge line.
            if (rec.DeathCount == 0)
            {
                return new List<string> { rec.Name + " has not died on this server. Yet." };
            }

            var lines = new List<string> { rec.Name + " has died " + Phrases.Plural(rec.DeathCount, "time") + "." };

            // The four most frequent causes are shown, named through DeathCauses.
            // OrderByDescending is stable, so ties keep the dictionary's enumeration order.
            var causes = rec.DeathsByCause
                .OrderByDescending(delegate(KeyValuePair<int, int> kv) { return kv.Value; })
                .Take(4)
                .Select(delegate(KeyValuePair<int, int> kv) { return DeathCauses.Name(kv.Key) + " " + kv.Value; })
                .ToList();
            if (causes.Count > 0)
            {
                lines.Add("Causes: " + string.Join(" · ", causes));
            }

            var killers = rec.KillerDeaths
                .OrderByDescending(delegate(KeyValuePair<string, int> kv) { return kv.Value; })
                .Take(4)
                .Select(delegate(KeyValuePair<string, int> kv) { return KillerName(rec, kv.Key) + " " + kv.Value; })
                .ToList();
            if (killers.Count > 0)
            {
                lines.Add("Killers: " + string.Join(" · ", killers));
            }

            lines.Add(rec.Nemeses.Count == 0
                ? "No active grudges."
                : "Nemesis: " + string.Join(", ", rec.Nemeses.Select(delegate(string k)
                {
                    // A nemesis with no recorded count shows 0, since TryGetValue leaves n at its
                    // default.
                    int n; rec.NemesisCount.TryGetValue(k, out n);
                    return KillerName(rec, k) + " (" + n + " since the last reckoning)";
                })));

            return lines;
        }

        public static List<string> Top(IEnumerable<PlayerRecord> all, double dayLength)
        {
            // Records without a name are dropped before any board is built. If none remain, the
            // caller gets the single "nobody" line.
            var players = all.Where(delegate(PlayerRecord p) { return !string.IsNullOrEmpty(p.Name); }).ToList();
            if (players.Count == 0)
            {
                return new List<string> { "Nobody has been tracked yet." };
            }

            // The achievement board's denominator comes from AchievementCatalog.PlayerCount.
            // Summary instead counts Player-scope entries itself.
            var playerAchievements = AchievementCatalog.PlayerCount;
            return new List<string>
            {
                "Most achievements: " + Board(players, delegate(PlayerRecord p) { return p.Unlocked.Count; }, delegate(int n) { return n + "/" + playerAchievements; }),
                "Most time played: " + Board(players, delegate(PlayerRecord p) { return p.PlaytimeSeconds; }, Hours),
                "Most deaths: " + Board(players, delegate(PlayerRecord p) { return p.DeathCount; }, delegate(int n) { return n.ToString(); }),
                "Longest streak: " + Board(players, delegate(PlayerRecord p) { return p.BestStreakWorldSeconds; }, delegate(double s) { return Phrases.Plural(Streaks.Days(s, dayLength), "day"); }),
            };
        }

        /// <summary>
        /// Each board lists at most three players in descending key order, shown as the name plus
        /// the formatted key. Fewer players give fewer entries, and ties keep input order.
        /// </summary>
        static string Board<T>(List<PlayerRecord> players, Func<PlayerRecord, T> key, Func<T, string> show)
        {
            return string.Join(" · ", players
                .OrderByDescending(key)
                .Take(3)
                .Select(delegate(PlayerRecord p) { return p.Name + " " + show(key(p)); }));
        }

        // An empty argument means yourself. A non-empty one that matches nobody means nobody -
        // never a silent fall back to self, because another name answering with your own stats is
        // indistinguishable from Skald having forgotten that player.
        static PlayerRecord Target(PlayerRecord self, string arg)
        {
            return string.IsNullOrEmpty(arg) ? self : SkaldStore.FindByName(arg);
        }

        static List<string> NotFound(string arg)
        {
            return new List<string>
            {
                string.IsNullOrEmpty(arg)
                    ? "Skald has not seen your character yet. Give it a moment after spawning."
                    : "No one called '" + arg + "' has been seen here.",
            };
        }

        // What a killer key is called on the board: its recorded name, or else the key
        // without the player prefix.
        static string KillerName(PlayerRecord rec, string key)
        {
            // A recorded, non-empty display name for the key wins over the key itself.
            string name;
            if (rec.KillerNames.TryGetValue(key, out name) && !string.IsNullOrEmpty(name))
            {
                return name;
            }
            // "player:" is seven characters long, so a key such as "player:X" is shown as "X".
            // Keys without that prefix are shown unchanged.
            return key.StartsWith("player:") ? key.Substring(7) : key;
        }

        static string Hours(double seconds)
        {
            // The hours are formatted with the invariant culture. 5400 seconds becomes "1.5 h"
            // with a decimal point, whatever the server's locale.
            return (seconds / 3600.0).ToString("0.0", CultureInfo.InvariantCulture) + " h";
        }

        static string Amount(Achievement a, double raw)
        {
            // With a DisplayScale above 1, the value is divided and shown with at most one
            // decimal: raw 2500 at scale 1000 gives "2.5". Otherwise the value is floored to a
            // whole number, so 7.9 at scale 1 gives "7".
            var n = raw / a.DisplayScale;
            return a.DisplayScale > 1 ? n.ToString("0.#", CultureInfo.InvariantCulture) : Math.Floor(n).ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
