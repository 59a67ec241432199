/*
 * Reads Skald's message file and turns it into the lines that DeathMessages, Nemesis, Streaks and
 * Returns speak. On first start it writes the built-in lines out as the file and uses the
 * built-ins. On later starts it runs the text through Parse, which builds a MessageSet and
 * collects small problems as strings, and then through Apply. Apply merges each section with the
 * built-in lines, or swaps them out in replace mode, and hands the result to each consumer. Any
 * exception during loading resets every consumer to its built-in lines. DefaultText writes the
 * file from the same built-in lines in the shape Parse reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using Skald.Util;

namespace Skald.Server
{
    /// <summary>
    /// Loads Skald's own messages from config/Skald/messages.json.
    /// </summary>
    internal static partial class MessagesFile
    {
        /// <summary>
        /// Joins BepInEx's config directory with a Skald folder, giving
        /// ConfigPath/Skald/messages.json.
        /// </summary>
        public static string PathFor()
        {
            return Path.Combine(Path.Combine(Paths.ConfigPath, "Skald"), "messages.json");
        }

        /// <summary>Read the file, or write it on first start, and apply either one.</summary>
        public static void Load()
        {
            string path = PathFor();
            var errors = new List<string>();
            try
            {
                // A missing file means first start, so the defaults are written and used directly
                // without parsing them back. If writing fails, the catch below still applies the
                // defaults.
                if (!File.Exists(path))
                {
                    WriteDefaults(path);
                    SkaldPlugin.Log.LogInfo("Wrote the default messages to " + path + ". Edit it to write your own.");
                    DeathMessages.UseDefaults();
                    return;
                }

                // Small problems go into errors and the rest of the set still loads. A broken file
                // or a root that isn't an object throws and ends up in the catch instead.
                MessageSet set = Parse(File.ReadAllText(path), errors);
                foreach (string e in errors)
                {
                    SkaldPlugin.Log.LogError("messages.json: " + e);
                }
                // Applied even when errors were found, because a section that failed comes back
                // null and so keeps its built-in lines.
                Apply(set);
                SkaldPlugin.Log.LogInfo("Loaded messages from " + path + (errors.Count > 0 ? " ("
                                                                                        + errors.Count + " problem(s), see above)" : "") + ".");
            }
            catch (Exception ex)
            {
                // Any failure, whether reading the file or parsing it, resets all four consumers,
                // the same reset Apply(null) performs.
                SkaldPlugin.Log.LogError("Could not read " + path + " (" + ex.Message
                                         + "); using the built-in messages for this session. The file has not been changed.");
                DeathMessages.UseDefaults();
                Nemesis.Use(null, null, null);
                Streaks.Use(null);
                Returns.Use(null);
            }
        }

        /// <summary>Point everything at the built-in messages, the loaded ones, or these.</summary>
        public static void Apply(MessageSet set)
        {
            // A null set takes the same reset path as Load's catch.
            if (set == null)
            {
                DeathMessages.UseDefaults();
                Nemesis.Use(null, null, null);
                Streaks.Use(null);
                Returns.Use(null);
                return;
            }
            // Starts as a copy of every built-in cause, so causes the file never names keep their
            // lines and only listed causes are merged.
            var byCause = new Dictionary<HitData.HitType, string[]>();
            foreach (KeyValuePair<HitData.HitType, string[]> k in DeathMessages.DefaultsByCause())
            {
                byCause[k.Key] = k.Value;
            }
            if (set.ByCause != null)
            {
                foreach (KeyValuePair<HitData.HitType, List<string>> k in set.ByCause)
                {
                    string[] built;
                    // For a cause with no built-in lines, built stays null and Merge returns the
                    // file's lines alone.
                    DeathMessages.DefaultsByCause().TryGetValue(k.Key, out built);
                    // Example: built-in ["a","b"] and file ["c"] give ["a","b","c"] in add mode
                    // and ["c"] in replace mode. A file entry of [] in replace mode gives an empty
                    // array.
                    byCause[k.Key] = Merge(built, k.Value, set.Replace);
                }
            }
            var byKiller = new Dictionary<string, string[]>();
            foreach (KeyValuePair<string, string[]> k in DeathMessages.DefaultsByKiller())
            {
                byKiller[k.Key] = k.Value;
            }
            if (set.ByKiller != null)
            {
                foreach (KeyValuePair<string, List<string>> k in set.ByKiller)
                {
                    string[] built;
                    DeathMessages.DefaultsByKiller().TryGetValue(k.Key, out built);
                    // File keys arrive lower-cased from Parse. If no built-in entry has that key,
                    // built stays null and the file's lines stand alone.
                    byKiller[k.Key] = Merge(built, k.Value, set.Replace);
                }
            }
            // Replace covers every section at once. A section the file leaves out has a null list,
            // so Merge keeps its built-in lines even in replace mode.
            DeathMessages.Use(Merge(DeathMessages.DefaultsFallback(), set.Fallback, set.Replace), byCause, byKiller);
            Nemesis.Use(Merge(Nemesis.DefaultsDeclared(), set.Declared, set.Replace),
                        Merge(Nemesis.DefaultsEscalated(), set.Escalated, set.Replace),
                        Merge(Nemesis.DefaultsAvenged(), set.Avenged, set.Replace));
            Streaks.Use(Merge(Streaks.DefaultsLines(), set.Streaks, set.Replace));
            Returns.Use(Merge(Returns.DefaultsLines(), set.Returns, set.Replace));
        }

        /// <summary>Null: keep the built-in lines. A list with "replace": those, and nothing else.</summary>
        private static string[] Merge(string[] built, List<string> mine, bool replace)
        {
            // Null means the section was absent or had the wrong type; both keep the built-in
            // lines.
            if (mine == null)
            {
                return built;
            }
            // An empty list here returns an empty array, which is how a section is made silent.
            if (replace)
            {
                return mine.ToArray();
            }
            // In add mode with no built-in lines there is nothing to add to, so the file's list is
            // copied alone.
            if (built == null)
            {
                return mine.ToArray();
            }
            // The built-in lines come first and the file's lines after them. The capacity is sized
            // to hold both.
            var all = new List<string>(built.Length + mine.Count);
            all.AddRange(built);
            all.AddRange(mine);
            return all.ToArray();
        }

        /// <summary>The file's words, throwing JsonException when the file is broken.</summary>
        public static MessageSet Parse(string text, List<string> errors)
        {
            // Malformed text is left to Json.Parse; this method only checks that the root is an
            // object.
            JsonValue root = Json.Parse(text);
            if (root.Type != JsonValue.Kind.Object)
            {
                throw new JsonException("Expected an object with sections like \"deaths\" and \"streaks\".");
            }
            var set = new MessageSet();
            // Mode defaults to "add" when missing and is compared case-insensitively, so "Replace"
            // also works. Any other value is logged and treated as add.
            string mode = root.GetString("mode", "add");
            if (string.Equals(mode, "replace", StringComparison.OrdinalIgnoreCase))
            {
                set.Replace = true;
            }
            else if (!string.Equals(mode, "add", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("\"mode\" should be \"add\" or \"replace\"; got \"" + mode + "\". Using \"add\".");
            }

            // Every section is optional. A section of the wrong type is logged and its fields stay
            // null, which keeps its built-in lines.
            if (root.Has("deaths"))
            {
                JsonValue deaths = root.Get("deaths");
                if (deaths.Type != JsonValue.Kind.Object)
                {
                    errors.Add("\"deaths\" should be an object.");
                }
                else
                {
                    set.Fallback = Lines(deaths, "fallback", "deaths.fallback", errors);
                    if (deaths.Has("byCause"))
                    {
                        JsonValue byCause = deaths.Get("byCause");
                        if (byCause.Type != JsonValue.Kind.Object)
                        {
                            errors.Add("\"deaths.byCause\" should be an object.");
                        }
                        else
                        {
                            set.ByCause = new Dictionary<HitData.HitType, List<string>>();
                            foreach (KeyValuePair<string, JsonValue> pair in byCause.Object)
                            {
                                HitData.HitType type;
                                // An unknown cause name is logged and skipped, and the other
                                // causes still load.
                                if (!TryCause(pair.Key, out type))
                                {
                                    errors.Add("unknown cause \"" + pair.Key + "\" in deaths.byCause. Use one of the names the game gives, "
                                               + "e.g. EnemyHit, Fall, Burning, Drowning. Every name is in GUIDE.txt.");
                                    continue;
                                }
                                // The value is fetched again through Lines by key, so the type
                                // checks and blank-line checks match every other section.
                                List<string> lines = Lines(byCause, pair.Key, "deaths.byCause." + pair.Key, errors);
                                // Null means the entry wasn't a list, so the cause stays out of
                                // ByCause and keeps its built-in lines. An empty list is still
                                // stored.
                                if (lines != null)
                                {
                                    set.ByCause[type] = lines;
                                }
                            }
                        }
                    }
                    if (deaths.Has("byKiller"))
                    {
                        JsonValue byKiller = deaths.Get("byKiller");
                        if (byKiller.Type != JsonValue.Kind.Object)
                        {
                            errors.Add("\"deaths.byKiller\" should be an object.");
                        }
                        else
                        {
                            set.ByKiller = new Dictionary<string, List<string>>();
                            foreach (KeyValuePair<string, JsonValue> pair in byKiller.Object)
                            {
                                List<string> lines = Lines(byKiller, pair.Key, "deaths.byKiller." + pair.Key, errors);
                                if (lines != null)
                                {
                                    // Keys are lower-cased, so two keys that differ only in case
                                    // land on the same entry and one overwrites the other.
                                    set.ByKiller[pair.Key.ToLowerInvariant()] = lines;
                                }
                            }
                        }
                    }
                }
            }

            if (root.Has("grudges"))
            {
                JsonValue grudges = root.Get("grudges");
                if (grudges.Type != JsonValue.Kind.Object)
                {
                    errors.Add("\"grudges\" should be an object.");
                }
                else
                {
                    set.Declared = Lines(grudges, "declared", "grudges.declared", errors);
                    set.Escalated = Lines(grudges, "escalated", "grudges.escalated", errors);
                    set.Avenged = Lines(grudges, "avenged", "grudges.avenged", errors);
                }
            }

            // Streaks and returns are plain top-level lists, not objects like deaths and grudges.
            set.Streaks = Lines(root, "streaks", "streaks", errors);
            set.Returns = Lines(root, "returns", "returns", errors);
            return set;
        }

        /// <summary>A list of quoted lines. Blanks stay out; a list with nothing in it is still a list (silence).</summary>
        private static List<string> Lines(JsonValue parent, string key, string where, List<string> errors)
        {
            // This absent-versus-empty split is what callers rely on: a missing key gives null and
            // keeps the built-in lines, while a key set to [] gives an empty list.
            if (!parent.Has(key))
            {
                return null;
            }
            JsonValue v = parent.Get(key);
            if (v.Type != JsonValue.Kind.Array)
            {
                errors.Add("\"" + where + "\" should be a list of lines in [ ].");
                return null;
            }
            var lines = new List<string>();
            for (int i = 0; i < v.Array.Count; i++)
            {
                JsonValue item = v.Array[i];
                if (item.Type != JsonValue.Kind.String)
                {
                    // Entries are counted from 1 for the reader, so index 0 is reported as entry
                    // 1. A non-string item is skipped while the others are kept.
                    errors.Add(where + " entry " + (i + 1) + " is not text in quotes.");
                    continue;
                }
                string line = item.String;
                // Whitespace-only lines are logged and dropped. A list made only of blanks
                // therefore becomes empty, which in replace mode silences the section.
                if (string.IsNullOrEmpty(line) || line.Trim().Length == 0)
                {
                    errors.Add(where + " entry " + (i + 1) + " is empty.");
                }
                else
                {
                    lines.Add(line);
                }
            }
            return lines;
        }

        public static void WriteDefaults(string path)
        {
            // Creates the Skald folder if it is missing; an existing folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, DefaultText());
        }

        /// <summary>The file of first start: every message Skald ships, in the same shape the file reads.</summary>
        public static string DefaultText()
        {
            var w = new StringBuilder();
            // The header is written as // lines ahead of the JSON, so loading the file back relies
            // on Json.Parse accepting those comments.
            w.AppendLine("// Everything Skald says. Edit freely: add lines, delete lines, rewrite them.");
            w.AppendLine("// Every cause of death and creature name you can use is listed in GUIDE.txt,");
            w.AppendLine("// beside this file. Apply changes with !skald reload in game.");
            w.AppendLine("//");
            w.AppendLine("//   \"mode\": \"add\"      your lines are added to Skald's own (the default)");
            w.AppendLine("//   \"mode\": \"replace\"  only your lines are used, for every section you list");
            w.AppendLine("//");
            w.AppendLine("// A section you delete keeps Skald's lines. A section set to [] with");
            w.AppendLine("// \"replace\" goes quiet.");
            w.AppendLine("//");
            w.AppendLine("// Placeholders:");
            w.AppendLine("//   {player}   who died, returned, or holds the grudge");
            w.AppendLine("//   {killer}   what killed them (\"something unseen\" if it got away)");
            w.AppendLine("//   {count}    how many times, in grudge lines");
            w.AppendLine("//   {dayspan}  \"7 days\", in streak and return lines");
            w.AppendLine("//");
            w.AppendLine("// deaths.byCause keys are the game's own names for what killed you.");
            w.AppendLine("// deaths.byKiller keys match part of a creature's name, and those lines are");
            w.AppendLine("// added to the general ones for that cause.");
            w.AppendLine("//");
            w.AppendLine("// Broken file? Skald logs what is wrong, line by line, and uses its own");
            w.AppendLine("// messages until you fix it. It never overwrites this file.");

            // Built in the same shape Parse reads, so the written file loads back as the built-in
            // lines. It holds every one of them, so it says "replace": with "add" each would be
            // there twice, and a line deleted here would still be said.
            JsonValue root = JsonValue.NewObject();
            root.Set("mode", JsonValue.Of("replace"));

            JsonValue deaths = JsonValue.NewObject();
            deaths.Set("fallback", Array(DeathMessages.DefaultsFallback()));
            JsonValue byCause = JsonValue.NewObject();
            foreach (KeyValuePair<HitData.HitType, string[]> k in DeathMessages.DefaultsByCause())
            {
                // Cause keys are written with the enum's ToString, so they are the same names
                // Parse resolves when reading causes back.
                byCause.Set(k.Key.ToString(), Array(k.Value));
            }
            deaths.Set("byCause", byCause);
            JsonValue byKiller = JsonValue.NewObject();
            foreach (KeyValuePair<string, string[]> k in DeathMessages.DefaultsByKiller())
            {
                byKiller.Set(k.Key, Array(k.Value));
            }
            deaths.Set("byKiller", byKiller);
            root.Set("deaths", deaths);

            JsonValue grudges = JsonValue.NewObject();
            grudges.Set("declared", Array(Nemesis.DefaultsDeclared()));
            grudges.Set("escalated", Array(Nemesis.DefaultsEscalated()));
            grudges.Set("avenged", Array(Nemesis.DefaultsAvenged()));
            root.Set("grudges", grudges);

            root.Set("streaks", Array(Streaks.DefaultsLines()));
            root.Set("returns", Array(Returns.DefaultsLines()));

            // The JSON follows the comment header in the same text.
            w.Append(Json.Write(root, 0));
            return w.ToString();
        }

        private static JsonValue Array(string[] lines)
        {
            JsonValue a = JsonValue.NewArray();
            // A null list is written as an empty array. Because the file says replace, that
            // section would then be silent once the file is read back.
            if (lines != null)
            {
                foreach (string line in lines)
                {
                    a.Add(JsonValue.Of(line));
                }
            }
            return a;
        }

        /// <summary>One file's kit. Null list: Skald's own lines for that section.</summary>
        internal sealed class MessageSet
        {
            /// <summary>
            /// One flag for the whole file, not one per section.
            /// </summary>
            public bool Replace;
            public List<string> Fallback;
            /// <summary>
            /// Null when the file has no usable byCause object. Causes whose entry wasn't a list
            /// are simply not present.
            /// </summary>
            public Dictionary<HitData.HitType, List<string>> ByCause;
            /// <summary>
            /// Keys are lower-cased by Parse.
            /// </summary>
            public Dictionary<string, List<string>> ByKiller;
            public List<string> Declared, Escalated, Avenged;
            public List<string> Streaks, Returns;
        }
    }
}
