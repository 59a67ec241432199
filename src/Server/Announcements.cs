using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using Skald.Util;
using UnityEngine;

namespace Skald.Server
{
    /* Messages the server composes itself, on a timer, at a time of day, or in
     * answer to something in the game: a welcome for a first-timer, a line when
     * a boss falls, a banner at dusk, a warning before a restart.
     *
     * Each one is an entry in "announcements.json" -- a trigger, something to
     * say, and where it goes (chat, a screen banner, privately, Discord). This
     * class chooses which line to say, keeps entries from repeating too quickly,
     * holds back those that should wait, and reads and writes the file.
     *
     * Timer entries ("every", "at") only speak when enough players are online;
     * "requirePlayers: 0" lets them speak to an empty server. */
    internal static class Announcements
    {
        internal sealed class Entry
        {
            public string Id;
            public bool Enabled = true;
            public string When = "";
            public string To = "chat";

            // Parsed from When.
            public string Trigger;               // "every", "at", "dawn", "dusk", "newday", "join", "firstjoin", "biome", "firstbiome", "death", "boss", "raid", "achievement"
            public double EverySeconds;          // trigger == "every"
            public List<int> AtTimes = new List<int>();   // trigger == "at": minutes after midnight, sorted
            public string Match;                 // an optional filter on the trigger: the boss's name, the achievement's key, the biome's name
            public bool Public;
            public bool Banner;
            public bool Private;
            public bool Discord;

            // Said, dealt out in turn so all are used before any repeats.
            public List<string> Lines = new List<string>();

            // Behaviour.
            public int RequirePlayers = 1;       // nothing is said with fewer online; 0 = always
            public double MinGapSeconds;         // least time between repeats; never below the floor
            public double BannerSeconds;         // 0 = [Banners] Seconds
            // Seconds to wait before saying it after the thing itself happened; -1 uses the
            // trigger's default (join and firstjoin wait, the rest do not). 0 says it at once.
            // Read from the file as 30 minutes at most.
            public double DelaySeconds = -1;

            // Runtime timing.
            public double NextDue;
            public long LastFiredAt = -1;        // one "at" trigger fires once per minute it is hit
            public double LastFired = double.NegativeInfinity;
            public readonly Dictionary<long, double> LastFiredFor = new Dictionary<long, double>();
        }

        /* One that was held back to be said later. The occasion is kept,
         * placeholders and all, and the target is checked again when it falls
         * due: somebody who left in the meantime is not sent it. */
        private sealed class Waiting
        {
            public string Id;
            public Occasion Occasion;
            public double Due;
        }

        private static readonly List<Entry> Entries = new List<Entry>();
        private static readonly List<Waiting> Delayed = new List<Waiting>();

        /* How long the timers have been counting, and which game day it was when
         * the day-turn was last seen. */
        private static double _clock;
        private static int _lastGameDay = -1;
        private static bool _wasDay;
        private static bool _seenDaylight;

        /* Floor on how fast anything may say anything once it has, because a
         * trigger that fires on every arrow, or on every second of a biome
         * border, would otherwise turn the server into a broadcast. */
        private const double FloorSeconds = 30.0;

        public static int Count { get { return Entries.Count; } }

        public static void Reset()
        {
            Entries.Clear();
            Delayed.Clear();
            _clock = 0;
            _lastGameDay = -1;
            _seenDaylight = false;
        }

        /* Server frame: the clock the timer entries count down by, the wall
         * clock for "at" entries, and the in-game day. */
        public static void Tick(float dt)
        {
            // With no entries, even dawn, dusk and day tracking stop. The first look at the world
            // therefore happens on the first tick after entries exist.
            if (Entries.Count == 0) return;
            _clock += dt;

            // Delayed entries are handled before timers, so one that falls due in this frame is
            // said in this frame.
            if (Delayed.Count > 0) FireDelayed();

            foreach (Entry entry in Entries)
            {
                if (!entry.Enabled || entry.Trigger != "every") continue;
                // NextDue is set from the current clock, not from the old NextDue, so a long stall
                // produces one firing afterwards rather than a burst of catch-up firings.
                if (_clock < entry.NextDue) continue;
                entry.NextDue = _clock + entry.EverySeconds;
                Fire(entry, default(Occasion));
            }

            DateTime now = DateTime.Now;
            foreach (Entry entry in Entries)
            {
                if (!entry.Enabled || entry.Trigger != "at") continue;
                int minute = now.Hour * 60 + now.Minute;
                if (!entry.AtTimes.Contains(minute)) continue;
                // Counts whole minutes since year one, so every calendar day gives each clock
                // minute its own stamp. For example, 03:00 gives a stamp of 180 more than that
                // day's midnight, and the next day's 03:00 is 1440 higher. Because several ticks
                // fall inside one minute, this is what limits an "at" time to one firing a day.
                long stamp = now.Date.Ticks / TimeSpan.TicksPerMinute + minute;  /* once per day, at the minute it is hit */
                if (entry.LastFiredAt == stamp) continue;
                entry.LastFiredAt = stamp;
                Fire(entry, default(Occasion));
            }

            GameTime();
        }

        private static void GameTime()
        {
            EnvMan env = EnvMan.instance;
            // Without a world, there is no day to compare, and nothing is recorded yet.
            if (env == null) return;   /* nobody has built the world yet */

            int day;
            bool daylight;
            // A failure here skips the whole day check for this frame and leaves the last-seen
            // values as they were.
            try { day = env.GetDay(); daylight = EnvMan.IsDay(); }
            catch (Exception) { return; }

            // The first look at a loaded world only records the day and the daylight. Without
            // this, the jump from -1 to the current day would fire "newday" at start-up.
            if (_lastGameDay < 0) { _lastGameDay = day; _wasDay = daylight; _seenDaylight = true; return; }

            if (day != _lastGameDay)
            {
                _lastGameDay = day;
                FireAll("newday", new Occasion { Detail = day.ToString(CultureInfo.InvariantCulture) });
            }

            /* Dawn and dusk fire on a change only: not on the first look at the world. */
            if (_seenDaylight && daylight != _wasDay) FireAll(daylight ? "dawn" : "dusk", new Occasion());
            _wasDay = daylight;
        }

        public static void FireAll(string trigger, Occasion occasion, string match = null)
        {
            if (Entries.Count == 0) return;
            foreach (Entry entry in Entries)
            {
                if (!entry.Enabled || entry.Trigger != trigger) continue;
                // An entry with a filter fires only for the matching name, ignoring case. Callers
                // pass a null match when there is nothing to filter on.
                if (entry.Match != null && !string.Equals(entry.Match, match, StringComparison.OrdinalIgnoreCase)) continue;
                double delay = DelayFor(entry);
                // A delay of zero or less fires at once. Anything longer stores the occasion
                // itself, so its placeholders are filled when it is finally said.
                if (delay <= 0) { Fire(entry, occasion); continue; }

                Delayed.Add(new Waiting { Id = entry.Id, Occasion = occasion, Due = _clock + delay });
                SkaldPlugin.Log.LogInfo("Announcement \"" + entry.Id + "\" (" + entry.When + ") waits " + AdminCommands.Time(delay)
                    + (string.IsNullOrEmpty(occasion.Player) ? "" : " for " + occasion.Player) + ".");
            }
        }

        /* The wait this one sits through: its own "delay" if it has one, otherwise whichever
         * default the trigger is worth. Only a join waits by default. */
        public static double DelayFor(Entry entry)
        {
            if (entry.DelaySeconds >= 0) return entry.DelaySeconds;
            // Only join and firstjoin have default waits, and these come from the .cfg. An entry's
            // own delay of zero or more overrides them.
            if (entry.Trigger == "join") return SkaldConfig.JoinDelaySeconds.Value;
            if (entry.Trigger == "firstjoin") return SkaldConfig.FirstJoinDelaySeconds.Value;
            return 0;
        }

        /* Each that has waited its while falls due, unless somebody it was for left in the
         * meantime. The occasion is replayed as it was. */
        private static void FireDelayed()
        {
            for (int i = 0; i < Delayed.Count; i++)
            {
                Waiting later = Delayed[i];
                if (_clock < later.Due) continue;
                // The i-- undoes the removal's shift, so the entry that slides into slot i is
                // still examined in this same pass.
                Delayed.RemoveAt(i--);

                Entry entry = Find(later.Id);
                // The entry is looked up again by id, so one removed or switched off while waiting
                // is dropped without a word.
                if (entry == null || !entry.Enabled) continue;    /* taken down or switched off meanwhile */

                if (!StillHere(later.Occasion.PeerUid))
                {
                    Held(entry, later.Occasion, "they left before it was due");
                    continue;
                }
                Fire(entry, later.Occasion);
            }
        }

        private static bool StillHere(long peerUid)
        {
            // A peer uid of 0 means the occasion names no player, so there is nobody who could
            // have left.
            if (peerUid == 0) return true;        /* no player in it: nobody to have left */
            try
            {
                ZNet z = ZNet.instance;
                if (z == null) return false;
                // A listen host's own player, who is no peer, counts as still here while present.
                return z.GetPeer(peerUid) != null || SkaldRuntime.HasLocalPlayer && peerUid == ZNet.GetUID();
            }
            catch (Exception) { return false; }
        }

        private static void Fire(Entry entry, Occasion occasion)
        {
            // Nothing is said or logged for an entry without lines. Add and Parse both refuse
            // these, so only entries changed in place could reach this.
            if (entry.Lines.Count == 0) return;

            int online = Online();
            // The player count is checked before the gap, so an entry held for too few players
            // does not start its gap.
            if (online < entry.RequirePlayers) { Held(entry, occasion, "needs " + entry.RequirePlayers + " online, " + online + " are"); return; }

            /* Speaking to somebody has no destination at all when the event behind it has no
             * player in it -- a dusk, a new day -- so a private one is held back rather than
             * becoming one the whole server reads. */
            if (entry.Private && occasion.PeerUid == 0) { Held(entry, occasion, "it is private, and a " + entry.When + " moment has no player to send it to"); return; }

            // The file's minGap can only raise the wait. A minGap of 10s still waits 30s, while a
            // minGap of 600s waits 600s.
            double gap = Math.Max(entry.MinGapSeconds, FloorSeconds);
            // Occasions with a player are throttled per player in LastFiredFor. Occasions without
            // one share the single LastFired time.
            if (occasion.PeerUid != 0)
            {
                /* It fired for this one: only this one's clock is wound back. Two of them
                 * arriving at once still hear it once each. */
                double last;
                if (entry.LastFiredFor.TryGetValue(occasion.PeerUid, out last) && _clock - last < gap)
                { Held(entry, occasion, "it fired for them " + (int)(_clock - last) + "s ago"); return; }
                // The time is recorded before the line is picked, so even an entry whose line
                // fills to nothing starts its gap.
                entry.LastFiredFor[occasion.PeerUid] = _clock;
            }
            else
            {
                if (_clock - entry.LastFired < gap)
                { Held(entry, occasion, "it fired " + (int)(_clock - entry.LastFired) + "s ago"); return; }
                entry.LastFired = _clock;
            }

            string line = Fill(Phrases.Pick("ann:" + entry.Id, entry.Lines), occasion);
            // A picked line is never null, so Fill returns an empty string only for an empty line.
            if (line.Length == 0) return;

            // Passed through as true only when the entry goes to both banner and chat. Otherwise
            // it is null and Announcer decides.
            bool? keep = entry.Banner && entry.Public ? (bool?)true : null;

            /* Said to the one it happened to, rather than a chat message to everyone.
             * "private" alone is a line in their chat; "private, banner" is their screen. */
            if (entry.Private)
            {
                if (entry.Banner) Announcer.PrivateBanner(occasion.PeerUid, line, entry.BannerSeconds, keep);
                else if (entry.Public || !entry.Discord) Announcer.Private(occasion.PeerUid, line);
            }
            else if (entry.Banner) Announcer.Banner(line, null, entry.BannerSeconds, keep);
            else if (entry.Public) Announcer.Public(line);

            if (entry.Discord) DiscordNotifier.Alert(AlertLevel.Info, "Skald", line);

            SkaldPlugin.Log.LogInfo("Announcement \"" + entry.Id + "\" (" + entry.When + ") said " + (string.IsNullOrEmpty(occasion.Player) ? "" : "for " + occasion.Player + " ") + "-> " + entry.To + ".");
        }

        /* A line that was not said is part of telling the admin what their file did, since
         * every reason it gets held is one they change by editing it. */
        private static void Held(Entry entry, Occasion occasion, string why)
        {
            SkaldPlugin.Log.LogInfo("Announcement \"" + entry.Id + "\" (" + entry.When + ") held back" + (string.IsNullOrEmpty(occasion.Player) ? "" : " for " + occasion.Player) + ": " + why + ".");
        }

        /* Whether any switched-on entry uses a trigger: lets a caller skip the
         * work of assembling an occasion nobody wants to hear about. */
        public static bool Listening(string trigger)
        {
            foreach (Entry entry in Entries)
                if (entry.Enabled && entry.Trigger == trigger) return true;
            return false;
        }

        private static int Online()
        {
            // Any failure reads as nobody online, which holds back every entry that requires
            // players.
            // A listen host's own player is no connection, but is as online as anyone.
            try { return ZNet.instance != null ? ZNet.instance.GetPeerConnections() + (SkaldRuntime.HasLocalPlayer ? 1 : 0) : 0; }
            catch (Exception) { return 0; }
        }

        private static string Today()
        {
            // Any failure gives an empty {day} rather than stopping the message.
            try { EnvMan env = EnvMan.instance; return env != null ? env.GetDay().ToString(CultureInfo.InvariantCulture) : ""; }
            catch (Exception) { return ""; }
        }

        /* Placeholders, filled in one place. */
        public static string Fill(string line, Occasion occasion)
        {
            if (string.IsNullOrEmpty(line)) return "";
            // Missing names become "Someone" and "something unseen", so the sentence still reads.
            // The other placeholders simply disappear when their value is empty.
            return line
                .Replace("{player}", string.IsNullOrEmpty(occasion.Player) ? "Someone" : occasion.Player)
                .Replace("{biome}", occasion.Biome ?? "")
                .Replace("{boss}", occasion.Boss ?? "")
                .Replace("{killer}", string.IsNullOrEmpty(occasion.Killer) ? "something unseen" : occasion.Killer)
                .Replace("{detail}", occasion.Detail ?? "")
                .Replace("{day}", Today())
                .Replace("{online}", Online().ToString(CultureInfo.InvariantCulture));
        }

        public static List<Entry> All()
        {
            // A copy of the list: callers cannot add or remove through it, but the Entry objects
            // are shared.
            return new List<Entry>(Entries);
        }

        public static Entry Find(string id)
        {
            foreach (Entry entry in Entries)
                if (string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase)) return entry;
            return null;
        }

        public static string Add(Entry entry)
        {
            if (entry == null) return "nothing to add.";
            if (string.IsNullOrEmpty(entry.Id)) return "it needs an id.";
            // Duplicate ids are refused because Find only ever returns the first match.
            if (Find(entry.Id) != null) return "there is already one called \"" + entry.Id + "\".";
            if (entry.Lines.Count == 0) return "it needs at least one line to say.";
            Entries.Add(entry);
            // The entry stays in memory even if saving fails. The returned text is the save error,
            // or null on success.
            return Save();
        }

        public static string Remove(string id)
        {
            Entry entry = Find(id);
            if (entry == null) return "there is no announcement called \"" + id + "\".";
            Entries.Remove(entry);
            return Save();
        }

        public static string Toggle(string id, out bool nowOn)
        {
            nowOn = false;
            Entry entry = Find(id);
            if (entry == null) return "there is no announcement called \"" + id + "\".";
            // Toggling saves the whole file, so every other entry is written back as well.
            entry.Enabled = !entry.Enabled;
            nowOn = entry.Enabled;
            return Save();
        }

        /* Says the next line now, to whoever asks only: as a banner on their
         * screen if it is a banner one, otherwise in their chat. Returns false
         * when there is nothing to say. */
        public static bool Test(string id, Occasion occasion)
        {
            Entry entry = Find(id);
            // Test skips the enabled, player and gap checks. It does share the line rotation with
            // the real firing.
            if (entry == null || entry.Lines.Count == 0) return false;
            string line = Fill(Phrases.Pick("ann:" + entry.Id, entry.Lines), occasion);
            if (line.Length == 0) return false;
            // A test never goes to Discord or public chat, whatever the entry's destinations are.
            if (entry.Banner) Announcer.PrivateBanner(occasion.PeerUid, line, entry.BannerSeconds, entry.Public ? (bool?)true : null);
            else Announcer.Private(occasion.PeerUid, line);
            return true;
        }

        public static string Save()
        {
            try
            {
                string path = PathFor();
                // Creates the Skald folder if this is the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                StringBuilder text = new StringBuilder();
                text.Append(Header());

                JsonValue file = JsonValue.NewObject();
                JsonValue list = JsonValue.NewArray();
                foreach (Entry entry in Entries) list.Add(Write(entry));
                file.Set("announcements", list);
                text.Append(Json.Write(file, 0));

                // A stale .tmp left by an earlier failure is overwritten by WriteAllText.
                string staged = path + ".tmp";
                File.WriteAllText(staged, text.ToString());
                // The new text is written beside the file first and then swapped in, so a failed
                // write leaves the old file whole. The previous file is kept as .bak.
                if (File.Exists(path)) File.Replace(staged, path, path + ".bak");
                else File.Move(staged, path);
                return null;
            }
            catch (Exception ex)
            {
                SkaldPlugin.Log.LogError("Could not write announcements.json: " + ex.Message);
                return "the file could not be written (" + ex.Message + ").";
            }
        }

        private static JsonValue Write(Entry entry)
        {
            JsonValue value = JsonValue.NewObject();
            value.Set("id", JsonValue.Of(entry.Id));
            value.Set("enabled", JsonValue.Of(entry.Enabled));
            value.Set("when", JsonValue.Of(entry.When));
            value.Set("to", JsonValue.Of(entry.To));

            JsonValue lines = JsonValue.NewArray();
            foreach (string line in entry.Lines) lines.Add(JsonValue.Of(line));
            value.Set("lines", lines);

            // Only values that differ from their defaults are written back, so a saved file stays
            // as short as the admin's own. minGap and delay are written as text with units so that
            // Seconds reads them back.
            if (entry.RequirePlayers != 1) value.Set("requirePlayers", JsonValue.Of(entry.RequirePlayers));
            if (entry.MinGapSeconds > 0) value.Set("minGap", JsonValue.Of(entry.MinGapSeconds + "s"));
            if (entry.BannerSeconds > 0) value.Set("seconds", JsonValue.Of(entry.BannerSeconds));
            if (entry.DelaySeconds >= 0) value.Set("delay", JsonValue.Of(AdminCommands.Time(entry.DelaySeconds)));
            return value;
        }

        /* A definition built from the in-game box's fields, or null with the first
         * reason it is not one. */
        public static Entry Build(string id, string when, string to, List<string> lines, out string problem)
        {
            problem = null;
            List<string> problems = new List<string>();
            Entry entry = new Entry { Id = id, When = when ?? "", To = string.IsNullOrEmpty(to) ? "chat" : to };
            if (lines != null) entry.Lines.AddRange(lines);

            // The checks short-circuit, so only the first problem found is reported. PrivateFits
            // runs only after ParseTo has set the Private and Discord flags it reads.
            if (!ParseWhen(entry.When, entry, "\"" + id + "\"", problems) || !ParseTo(entry.To, entry, "\"" + id + "\"", problems) || !PrivateFits(entry, "\"" + id + "\"", problems))
            { problem = problems.Count > 0 ? problems[0] : "it could not be understood."; return null; }

            // This matches Parse: a private entry with no requirePlayers of its own needs nobody
            // online beyond the player it is for.
            if (entry.Private) entry.RequirePlayers = 0;   /* enough that the one it is for is playing */
            return entry;
        }

        /* The triggers, as the admin screen's drop-down offers them; and the places one
         * can go, which is every way of combining the tokens the file reads. */
        public static string[] Triggers()
        {
            // These are the biome names offered for "biome:" and "firstbiome:". They must match
            // the names the rest of the plugin passes as the match.
            string[] biomes = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };
            List<string> list = new List<string>(new[] { "every 30m", "every 1h", "at 03:00", "dawn", "dusk", "newday", "join", "firstjoin" });
            foreach (string biome in biomes) list.Add("biome:" + biome);
            foreach (string biome in biomes) list.Add("firstbiome:" + biome);
            list.AddRange(new[] { "death", "boss", "raid", "achievement" });
            return list.ToArray();
        }

        public static string[] Destinations()
        {
            return new[] { "chat", "banner", "chat, banner", "private", "private, banner", "private, chat, banner", "discord", "chat, discord" };
        }

        /* "private" needs a player to be private to, and cannot go to Discord. */
        private static bool PrivateFits(Entry entry, string where, List<string> errors)
        {
            if (!entry.Private) return true;
            if (entry.Discord)
            { errors.Add(where + ": \"private\" can't go to Discord, which only posts to a channel for everyone. Use private on its own, or discord without it."); return false; }
            if (!HasPlayer(entry.Trigger))
            { errors.Add(where + ": \"private\" needs a player it happened to, and \"" + entry.When + "\" has none. Private works with join, firstjoin, biome, firstbiome, death and achievement."); return false; }
            return true;
        }

        public static string PathFor()
        {
            return Path.Combine(Path.Combine(Paths.ConfigPath, "Skald"), "announcements.json");
        }

        public static void Load()
        {
            // Reset happens first, so a file that cannot be read leaves no announcements at all
            // rather than the previous set.
            Reset();
            string path = PathFor();
            List<string> problems = new List<string>();
            try
            {
                // The example file is written only when none exists. An existing file is never
                // overwritten here.
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, DefaultText());
                    SkaldPlugin.Log.LogInfo("Wrote an example " + path + ". Only the welcome for first-time players is on; the rest wait for \"enabled\": true.");
                }

                List<Entry> parsed = Parse(File.ReadAllText(path), problems);
                foreach (string problem in problems)
                    SkaldPlugin.Log.LogError("announcements.json: " + problem);

                // Entries with problems were skipped by Parse. Everything else loads, so one bad
                // entry does not block the others.
                Entries.AddRange(parsed);
                SkaldPlugin.Log.LogInfo("Loaded " + parsed.Count + " announcement(s), " + parsed.FindAll(e => e.Enabled).Count + " switched on, from " + path + (problems.Count > 0 ? " (" + problems.Count + " skipped, see above)" : "") + ".");
            }
            catch (Exception ex)
            {
                SkaldPlugin.Log.LogError("Could not read " + path + " (" + ex.Message + "); no custom announcements this session. The file has not been changed.");
            }
        }

        public static List<Entry> Parse(string text, List<string> errors)
        {
            List<Entry> entries = new List<Entry>();

            JsonValue root = Json.Parse(text);
            JsonValue list;
            // Either a bare list or an object holding "announcements" is accepted. Any other shape
            // throws, and Load turns that into the whole file being skipped.
            if (root.Type == JsonValue.Kind.Array) list = root;
            else if (root.Type == JsonValue.Kind.Object && root.Has("announcements")) list = root.Get("announcements");
            else throw new JsonException("Expected an object with an \"announcements\" list.");
            if (list.Type != JsonValue.Kind.Array) throw new JsonException("\"announcements\" must be a list.");

            int number = 0;
            foreach (JsonValue item in list.Array)
            {
                // The count includes items that turn out not to be objects, so "entry N" names the
                // N-th item in the file.
                number++;
                string where = "entry " + number;

                if (item.Type != JsonValue.Kind.Object) { errors.Add(where + " is not an object."); continue; }

                // Without an id, the entry is named after its position, such as "entry3", so it
                // can still be found and toggled. Two such defaults do not collide within one
                // file.
                string id = item.GetString("id", where.Replace(" ", ""));
                where = "\"" + id + "\"";
                // As in Add: Find only ever reaches the first of two with one id.
                if (entries.Exists(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase))) { errors.Add(where + " is there twice; only the first is loaded."); continue; }

                Entry entry = new Entry
                {
                    Id = id,
                    Enabled = item.GetBool("enabled", true),
                    When = item.GetString("when", ""),
                    To = item.GetString("to", "chat")
                };

                // A bad "when" or "to" skips the whole entry rather than loading it half-set. The
                // reason goes into errors.
                if (!ParseWhen(entry.When, entry, where, errors)) continue;
                if (!ParseTo(entry.To, entry, where, errors)) continue;
                if (!PrivateFits(entry, where, errors)) continue;

                if (item.Has("lines"))
                {
                    JsonValue lines = item.Get("lines");
                    if (lines.Type == JsonValue.Kind.Array)
                    {
                        foreach (JsonValue line in lines.Array)
                        {
                            // Blank or whitespace-only lines are refused, so a line that is picked
                            // is never empty before placeholders are filled.
                            if (line.Type == JsonValue.Kind.String && line.String.Trim().Length > 0) entry.Lines.Add(line.String);
                            else errors.Add(where + " has a line that is not text.");
                        }
                    }
                    else errors.Add(where + ": \"lines\" should be a list in [ ].");
                }
                // Checked after reading all lines, because lines that are not text are dropped one
                // by one.
                if (entry.Lines.Count == 0) { errors.Add(where + " has no lines to say; skipped."); continue; }

                // Fractions are truncated by the cast: 1.9 becomes 1.
                if (item.Has("requirePlayers")) entry.RequirePlayers = (int)item.GetNumber("requirePlayers", 1);
                /* A private line needs only the player it is for, unless the file says otherwise. */
                if (entry.Private && !item.Has("requirePlayers")) entry.RequirePlayers = 0;

                // minGap is read only as text, such as "10m" or "600".
                if (item.Has("minGap")) entry.MinGapSeconds = Seconds(item.GetString("minGap", ""), 0);
                if (item.Has("delay"))
                {
                    JsonValue delay = item.Get("delay");
                    // A number is taken as seconds. Text goes through Seconds, and unreadable text
                    // falls back to -1, which means the trigger's default.
                    entry.DelaySeconds = delay.Type == JsonValue.Kind.Number ? delay.Number : Seconds(delay.String, -1);
                    // Caps the delay at 30 minutes. A negative number is left alone, and DelayFor
                    // treats it as the trigger default.
                    if (entry.DelaySeconds > 1800) entry.DelaySeconds = 1800;
                }
                if (item.Has("seconds"))
                {
                    JsonValue seconds = item.Get("seconds");
                    // A banner time that cannot be read gives 0, which means the [Banners]
                    // default.
                    entry.BannerSeconds = seconds.Type == JsonValue.Kind.Number ? seconds.Number : Seconds(seconds.String, 0);
                }

                entries.Add(entry);
            }
            return entries;
        }

        private static bool ParseWhen(string when, Entry entry, string where, List<string> errors)
        {
            when = (when ?? "").Trim();
            if (when.Length == 0) { errors.Add(where + " has no \"when\"; skipped."); return false; }
            string lower = when.ToLowerInvariant();

            // Matches "every" with or without a space, so "every45m" also works. Anything after
            // "every" that is not a positive time is refused below.
            if (lower.StartsWith("every"))
            {
                // Substring(5) drops the word "every", and Seconds trims the rest.
                double seconds = Seconds(lower.Substring(5), 0);
                if (seconds <= 0) { errors.Add(where + ": \"" + when + "\" needs a time, e.g. \"every 45m\"."); return false; }
                entry.Trigger = "every";
                // Intervals under 30s are raised to 30s, so "every 5s" runs every 30s.
                entry.EverySeconds = Math.Max(seconds, FloorSeconds);
                // The first firing comes one interval after the clock starts, and the clock
                // restarts on every Load.
                entry.NextDue = entry.EverySeconds;   /* first one this long after start-up, not immediately */
                return true;
            }

            if (lower.StartsWith("at "))
            {
                List<int> times = new List<int>();
                // Times may be separated by commas, spaces or semicolons. Repeated times are
                // dropped, and the list is sorted.
                foreach (string token in lower.Substring(3).Split(new[] { ',', ' ', ';' }))
                {
                    if (token.Trim().Length == 0) continue;
                    int minute = ClockTime(token.Trim());
                    // A single bad time rejects the whole entry rather than keeping only the good
                    // times.
                    if (minute < 0) { errors.Add(where + ": \"" + token.Trim() + "\" isn't a 24-hour time. Write it like 03:00, and separate several with commas: \"at 02:50, 08:50\"."); return false; }
                    if (!times.Contains(minute)) times.Add(minute);
                }
                if (times.Count == 0) { errors.Add(where + ": \"" + when + "\" needs a 24-hour time, e.g. \"at 03:00\"."); return false; }
                times.Sort();
                entry.Trigger = "at";
                entry.AtTimes = times;
                return true;
            }

            // A colon only counts as a filter when something comes before it. The match is cut
            // from the original text, so it keeps the admin's capitals, although it is compared
            // ignoring case.
            int colon = lower.IndexOf(':');
            string basis = colon > 0 ? lower.Substring(0, colon) : lower;
            string match = colon > 0 ? when.Substring(colon + 1).Trim() : null;

            switch (basis)
            {
                case "dawn":
                case "dusk":
                case "join":
                case "boss":
                case "raid":
                case "newday":
                case "firstjoin":
                case "death":
                case "biome":
                case "achievement":
                case "firstbiome":
                    entry.Trigger = basis;
                    // With no filter, the entry answers every occasion of its trigger. A filter,
                    // once set, never matches an occasion that passes no match.
                    entry.Match = string.IsNullOrEmpty(match) ? null : match;
                    return true;
                default:
                    errors.Add(where + ": don't know when \"" + when + "\" is. Use every/at/dawn/dusk/newday/join/firstjoin/biome:Swamp/firstbiome:Swamp/death/boss/raid/achievement.");
                    return false;
            }
        }

        private static bool ParseTo(string to, Entry entry, string where, List<string> errors)
        {
            foreach (string part in (to ?? "").Split(new[] { ',', '+', ' ' }))
            {
                switch (part.Trim().ToLowerInvariant())
                {
                    case "": break;
                    case "chat": entry.Public = true; break;
                    case "banner": entry.Banner = true; break;
                    case "private": entry.Private = true; break;
                    case "discord": entry.Discord = true; break;
                    default:
                        errors.Add(where + ": don't know where \"" + part.Trim() + "\" is. Use chat, banner, private or discord.");
                        return false;
                }
            }
            // An empty or all-separator "to" means chat, so no entry ends up with nowhere to go.
            if (!entry.Public && !entry.Banner && !entry.Private && !entry.Discord) entry.Public = true;
            return true;
        }

        /* Minutes after midnight, or -1 for something that is not a time.
         * One token of "at", exposed because the in-game box checks a time
         * typed the moment it is typed rather than when it is saved. */
        public static int ClockTime(string text)
        {
            string[] parts = (text ?? "").Trim().Split(':');
            int hour, minute;
            // The minutes must be exactly two digits, while the hour may be one or two: "3:00" is
            // accepted, "03:0" is not.
            if (parts.Length != 2 || parts[1].Length != 2 ||
                !int.TryParse(parts[0], out hour) || !int.TryParse(parts[1], out minute) ||
                hour < 0 || hour > 23 || minute < 0 || minute > 59) return -1;
            return hour * 60 + minute;
        }

        /* The server's clock now, which "at" times are read against, with its
         * offset from UTC. */
        public static string ClockNow()
        {
            DateTime now = DateTime.Now;
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(now);
            return now.ToString("HH:mm", CultureInfo.InvariantCulture)
                + " (UTC" + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm", CultureInfo.InvariantCulture) + ")";
        }

        /* A trigger that says who it happened to, which is the only kind
         * "private" can mean. */
        public static bool HasPlayer(string trigger)
        {
            // Only these triggers carry a player, so only they can be private. Dawn, dusk, newday,
            // boss and raid cannot.
            return trigger == "join" || trigger == "firstjoin" || trigger == "biome" || trigger == "firstbiome" || trigger == "death" || trigger == "achievement";
        }

        /* "15s", "5m", "1h", or plain seconds if there is no unit. */
        public static double Seconds(string text, double fallback)
        {
            text = (text ?? "").Trim().ToLowerInvariant();
            if (text.Length == 0) return fallback;
            double multiplier = 1;
            // Only one unit letter is stripped: "1h" is 3600 and "90" is 90 seconds. "1h30m" fails
            // to parse and returns the fallback.
            if (text.EndsWith("s")) text = text.Substring(0, text.Length - 1);
            else if (text.EndsWith("m")) { multiplier = 60; text = text.Substring(0, text.Length - 1); }
            else if (text.EndsWith("h")) { multiplier = 3600; text = text.Substring(0, text.Length - 1); }
            double value;
            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return fallback;
            return value * multiplier;
        }

        public static string Header()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("// Your own messages, on a timer or when something happens.");
            text.AppendLine("// Full list of triggers, bosses, biomes and placeholders: GUIDE.txt, beside");
            text.AppendLine("// this file. Admins can also manage these in game: F10, then the Admin tab.");
            text.AppendLine("// Every example below is switched off except \"welcome\"; set \"enabled\": true");
            text.AppendLine("// to use one, or false to silence the welcome.");
            text.AppendLine("//");
            text.AppendLine("// \"when\":");
            text.AppendLine("//   \"every 45m\"      on a timer while the server runs (30s minimum)");
            text.AppendLine("//   \"at 03:00\"       once a day, server clock (several: \"at 02:50, 14:50\")");
            text.AppendLine("//   \"dawn\" / \"dusk\"  in-game sunrise and sunset");
            text.AppendLine("//   \"newday\"         when the in-game day rolls over");
            text.AppendLine("//   \"join\"           a player connects");
            text.AppendLine("//   \"firstjoin\"      a player's first time ever on this server");
            text.AppendLine("//   \"biome:Swamp\"    a player walks into a biome (not on spawning; once per");
            text.AppendLine("//                    5 minutes each, so walking a border doesn't spam)");
            text.AppendLine("//   \"firstbiome:Swamp\" a player's first time EVER in a biome");
            text.AppendLine("//                    (Meadows, BlackForest, Swamp, Mountain, Plains,");
            text.AppendLine("//                     Mistlands, AshLands, DeepNorth, Ocean)");
            text.AppendLine("//   \"death\"          any player dies");
            text.AppendLine("//   \"boss\"           a boss falls");
            text.AppendLine("//   \"raid\"           a raid begins");
            text.AppendLine("//   \"achievement\"    someone earns one");
            text.AppendLine("//");
            text.AppendLine("// \"to\": chat, banner (big text on screen), discord: for everyone.");
            text.AppendLine("//       Add private to make it only for the player it happened to:");
            text.AppendLine("//       \"private\" is a line in their chat, \"private, banner\" their banner.");
            text.AppendLine("//       Combine the rest with commas: \"chat, discord\".");
            text.AppendLine("//");
            text.AppendLine("// \"lines\": one is picked each time, dealt so all are used before repeats.");
            text.AppendLine("// \"requirePlayers\": how many must be online (0 = say it to an empty server).");
            text.AppendLine("// \"minGap\": least time between repeats, e.g. \"10m\".");
            text.AppendLine("// \"delay\": wait this long before saying it, e.g. \"2m\" (\"0s\" for at once). join and");
            text.AppendLine("//   firstjoin wait by default; see [Announcements] in Skald's .cfg.");
            text.AppendLine("// \"seconds\": how long a banner stays up (2 to 30); otherwise [Banners] Seconds.");
            text.AppendLine("//");
            text.AppendLine("// Placeholders: {player} {biome} {boss} {killer} {day} {online}");
            return text.ToString();
        }

        /* The starting file. Only the welcome is switched on; the rest are one
         * example of each kind of trigger, so the admin only has to edit, not invent. */
        public static string DefaultText()
        {
            StringBuilder text = new StringBuilder();
            text.Append(Header());

            JsonValue file = JsonValue.NewObject();
            JsonValue list = JsonValue.NewArray();

            list.Add(Example("lore", "every 45m", "chat", false,
                "The gods are watching. They are also bored, which is worse.",
                "Odin gave an eye for wisdom. You will give more, for less.",
                "Every raven that follows you is taking notes.",
                "The dead of Valheim do not rest. They wait, and they count.",
                "Somewhere a Valkyrie is deciding whether tonight was brave or merely loud.",
                "The Allfather hanged nine nights on the world tree for the runes. You complained about the walk.",
                "Thor killed giants. You have a hammer and a pile of wood. Begin.",
                "The old stories say the brave feast in Valhalla. The rest are chewed on in the dark.",
                "Fenrir is bound by a ribbon. Something here is bound by less.",
                "Loki's children are loose in the world. You have met two of them already.",
                "The Norns wove your thread long ago. They did not say it was long.",
                "The sea remembers every ship it has taken. It has room for more."));

            list.Add(Example("reach-meadows", "firstbiome:Meadows", "private", false,
                "Soft grass, soft light, soft creatures. Nothing here is trying very hard to kill you. Yet."));

            list.Add(Example("reach-blackforest", "firstbiome:BlackForest", "private", false,
                "The trees close in and the light goes green. Something small is already following you.",
                "Under these pines the ground is old, and so is what sleeps in it."));

            list.Add(Example("reach-swamp", "firstbiome:Swamp", "private", false,
                "The water here has a taste. Old iron, and older mistakes.",
                "Something in the mist has been waiting a long time for company."));

            list.Add(Example("reach-mountain", "firstbiome:Mountain", "private", false,
                "The cold up here killed men long before anything with teeth did.",
                "Above the snow line the wind sounds almost like speech. Do not answer it."));

            list.Add(Example("reach-plains", "firstbiome:Plains", "private", false,
                "Golden grass, open sky, and two grams of pure malice for every step you take.",
                "The stone towers out here were built by something that did not want neighbours."));

            list.Add(Example("reach-mistlands", "firstbiome:Mistlands", "private", false,
                "The mist takes your eyes first. Everything after that is a negotiation.",
                "Whatever built these spires stopped building a long time ago, and did not leave."));

            list.Add(Example("reach-ashlands", "firstbiome:AshLands", "private", false,
                "The ground here is still burning. It has been burning for longer than your people have had names."));

            list.Add(Example("reach-deepnorth", "firstbiome:DeepNorth", "private", false,
                "This far north the world thins out. Even the dark feels older."));

            list.Add(Example("reach-ocean", "firstbiome:Ocean", "private", false,
                "No land in sight. The sea remembers every ship it has taken, and is patient."));

            list.Add(Example("first-night", "dusk", "banner", false,
                "Night falls. Something is already awake.",
                "The light goes. Keep the fire and keep your back to it."));

            list.Add(Example("new-day", "newday", "banner", false,
                "Day {day}. Still here.",
                "Day {day} begins, and the world has not finished with you."));

            list.Add(Example("welcome", "firstjoin", "private", true,
                "Welcome, {player}. The skald will remember what you do here. Press F10 to see what it has written.",
                "A new name in the sagas: {player}. Try to make it a long entry."));

            list.Add(Example("restart-warning", "at 02:50", "chat, banner", false,
                "The realm sleeps at 3am. Find a bed and log off soon."));

            file.Set("announcements", list);
            text.Append(Json.Write(file, 0));
            return text.ToString();
        }

        /// <summary>
        /// Examples carry only id, enabled, when, to and lines. Everything else takes its default
        /// when the file is read back.
        /// </summary>
        private static JsonValue Example(string id, string when, string to, bool enabled, params string[] lines)
        {
            JsonValue value = JsonValue.NewObject();
            value.Set("id", JsonValue.Of(id));
            value.Set("enabled", JsonValue.Of(enabled));
            value.Set("when", JsonValue.Of(when));
            value.Set("to", JsonValue.Of(to));
            JsonValue array = JsonValue.NewArray();
            foreach (string line in lines) array.Add(JsonValue.Of(line));
            value.Set("lines", array);
            return value;
        }
    }
}
