/*
 * Answers !announce by splitting the argument into a verb and the rest, and handing each verb to
 * the matching Announcements call. It returns the lines to send back. An empty argument lists, and
 * an unknown verb gets the usage. Changes pass through Done, which turns the announcements'
 * null-or-reason answer into a reply line. List and Page build their rows with the same formatter;
 * chat rows say ", to " where the Admin tab shows an arrow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Skald.Server
{
    /// <summary>
    /// !announce for admins: list, on, off, test, remove, add and reload. Every change is written to
    /// announcements.json at once, so it is what the server runs after a restart too. The Admin tab
    /// sends these same commands and draws its rows from Page.
    /// </summary>
    internal static class AdminCommands
    {
        // key=value, or key="value with spaces".
        private static readonly Regex Pair = new Regex("(?<key>[A-Za-z]+)=(?:\"(?<value>[^\"]*)\"|(?<value>\\S*))");

        public static List<string> Handle(string arg, long sender, string selfName)
        {
            // Splits once at the first space: "Test  Lore" gives verb "test" and rest "Lore"; the
            // verb is lowercased but the rest keeps its case.
            var parts = (arg ?? "").Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string verb = parts.Length > 0 ? parts[0].ToLowerInvariant() : "list";
            string rest = parts.Length > 1 ? parts[1].Trim() : "";

            switch (verb)
            {
                case "list":
                    return List();
                case "on":
                case "off":
                    return Switch(rest, verb == "on");
                case "test":
                    if (rest.Length == 0) return Usage();
                    return new List<string>
                    {
                        Announcements.Test(rest, new Occasion { Player = selfName, PeerUid = sender })
                            ? "That was \"" + rest + "\", said to you alone."
                            : "There is no announcement called \"" + rest + "\" with anything to say.",
                    };
                case "remove":
                    if (rest.Length == 0) return Usage();
                    return Done(Announcements.Remove(rest), "Removed \"" + rest + "\".");
                case "add":
                    return Add(rest);
                case "reload":
                    // Rereads the file, replacing any changes made in memory and not yet saved.
                    Announcements.Load();
                    return new List<string> { "Reread announcements.json: " + Phrases.Plural(Announcements.Count, "announcement") + ". Anything wrong with it is named in the server log." };
                default:
                    return Usage();
            }
        }

        /// <summary>The Admin tab's page: the server's clock, then a row per announcement.</summary>
        public static string Page()
        {
            var sb = new StringBuilder();
            // The clock comes first so the "when" of each row can be read against it.
            sb.AppendLine("Server clock: " + Announcements.ClockNow());
            foreach (var row in Rows(" -> ")) sb.AppendLine(row);
            return sb.ToString();
        }

        /// <summary>A time in the largest whole unit that Announcements.Seconds reads back: "90s", "2m", "1h".</summary>
        public static string Time(double seconds)
        {
            // 7200 gives "2h", 5400 gives "90m" because it is not whole hours, 90 gives "90s" and
            // 1.5 gives "1.5s".
            if (seconds >= 3600 && seconds % 3600 == 0) return (seconds / 3600).ToString(CultureInfo.InvariantCulture) + "h";
            if (seconds >= 60 && seconds % 60 == 0) return (seconds / 60).ToString(CultureInfo.InvariantCulture) + "m";
            return seconds.ToString("0.##", CultureInfo.InvariantCulture) + "s";
        }

        // Chat shows no angle brackets, so rows said in chat point with words instead.
        private static List<string> Rows(string to)
        {
            var rows = new List<string>();
            foreach (var e in Announcements.All())
                rows.Add("[" + (e.Enabled ? "on" : "off") + "] " + e.Id + " - " + e.When + to + e.To + " (" + Phrases.Plural(e.Lines.Count, "line") + ")");
            return rows;
        }

        private static List<string> List()
        {
            var lines = new List<string> { "Server clock: " + Announcements.ClockNow() };
            var rows = Rows(", to ");
            // Even with no rows, the clock line still comes first, ahead of the hint.
            if (rows.Count == 0) lines.Add("No announcements are set up. Add one with !announce add, or in announcements.json.");
            lines.AddRange(rows);
            return lines;
        }

        private static List<string> Switch(string id, bool on)
        {
            if (id.Length == 0) return Usage();
            var entry = Announcements.Find(id);
            if (entry == null) return new List<string> { "There is no announcement called \"" + id + "\"." };
            // Toggle flips the state, so without this check "on" for an entry already on would
            // switch it off.
            if (entry.Enabled == on) return new List<string> { "\"" + entry.Id + "\" is already " + (on ? "on" : "off") + "." };
            bool nowOn;
            // Replies use the stored id, so its spelling shows rather than what was typed.
            return Done(Announcements.Toggle(entry.Id, out nowOn), "\"" + entry.Id + "\" is now " + (nowOn ? "on" : "off") + ".");
        }

        private static List<string> Add(string rest)
        {
            string id = null, when = null, to = null, seconds = null, delay = null;
            var lines = new List<string>();
            // Keys ignore case and unknown ones are skipped; a repeated key keeps its last value,
            // but each non-blank line is kept, in order.
            foreach (Match m in Pair.Matches(rest))
            {
                string value = m.Groups["value"].Value;
                switch (m.Groups["key"].Value.ToLowerInvariant())
                {
                    case "id": id = value; break;
                    case "when": when = value; break;
                    case "to": to = value; break;
                    case "line": if (value.Trim().Length > 0) lines.Add(value); break;
                    case "seconds": seconds = value; break;
                    case "delay": delay = value; break;
                }
            }
            // Seconds and delay may be left out; missing id, when or line stops here before
            // anything is built.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(when) || lines.Count == 0)
                return new List<string> { "Add needs at least an id, a when and a line, e.g.:", "!announce add id=lore when=\"every 45m\" to=chat line=\"The gods are watching.\"" };

            string problem;
            // Build checks the fields and names the first problem when it returns null.
            var entry = Announcements.Build(id, when, to, lines, out problem);
            if (entry == null) return new List<string> { "Not added: " + problem };
            if (seconds != null) entry.BannerSeconds = Announcements.Seconds(seconds, 0);
            // The delay is capped at 1800 seconds, so delay=1h is stored as 1800.
            if (delay != null) entry.DelaySeconds = Math.Min(1800, Announcements.Seconds(delay, -1));
            return Done(Announcements.Add(entry), "Added \"" + entry.Id + "\": " + entry.When + ", to " + entry.To + ", " + Phrases.Plural(entry.Lines.Count, "line") + ".");
        }

        // The announcements' own calls answer null on success and the reason otherwise.
        private static List<string> Done(string problem, string success)
        {
            // A null problem means success; anything else is shown after "Couldn't:".
            return new List<string> { problem == null ? success : "Couldn't: " + problem };
        }

        private static List<string> Usage()
        {
            return new List<string>
            {
                "!announce list - what is set up",
                "!announce on [id] / off [id] - switch one on or off",
                "!announce test [id] - say it to yourself now",
                "!announce remove [id] - delete one",
                "!announce add id=[id] when=\"...\" to=\"...\" line=\"...\" [line=\"...\"] [seconds=8] [delay=2m]",
                "!announce reload - reread announcements.json",
            };
        }
    }
}
