using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Skald.Util;

namespace Skald.Server
{
    /// <summary>
    /// Where the achievements come from: achievements.json in the config folder.
    /// Editing that file and restarting - or "!skald reload" - is how the server's achievements
    /// change, without a Thunderstore release in between.
    /// </summary>
    ///
    /// <remarks>
    /// If the file is missing, the built-in catalog is written there, so it can be edited from
    /// there on rather than from source. If it does not parse, Skald uses the built-in catalog
    /// for the session and says so, rather than handing out nothing.
    /// </remarks>
    internal static class CatalogFile
    {
        private const string Header =
            "// Skald achievements. Edit freely; the server reads this at startup.\n" +
            "// Every stat, biome and world flag you can use is listed in GUIDE.txt, beside\n" +
            "// this file. Apply changes with !skald reload in game.\n" +
            "//\n" +
            "// Every entry needs: id, title, description, type.\n" +
            "//   \"type\": \"stat\"     - stat (a PlayerStatType name), target, unit, optional scale\n" +
            "//                        scale divides the numbers shown, e.g. 1000 for metres -> km\n" +
            "//   \"type\": \"playtime\" - hours on this server\n" +
            "//   \"type\": \"biome\"    - biome: Meadows, BlackForest, Swamp, Mountain, Plains,\n" +
            "//                        Mistlands, AshLands, DeepNorth, Ocean\n" +
            "//   \"type\": \"key\"      - key: a world flag, e.g. defeated_bonemass (server-wide)\n" +
            "//\n" +
            "// Optional on any entry: \"hidden\": true, to keep it off the list until earned.\n" +
            "//\n" +
            "// Stat achievements count progress made on THIS server, from the moment Skald\n" +
            "// first saw the character. Delete this file to get the defaults back.\n";

        /// <summary>The file's path, whether or not it exists.</summary>
        public static string PathFor()
        {
            return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "Skald"), "achievements.json");
        }

        /// <summary>Loads the catalog from the file, falling back to the built-ins where needed.</summary>
        public static List<Achievement> Load()
        {
            // Load never throws. Any failure below, whether reading, parsing or offering new
            // built-ins, ends in the built-in catalog for the session, and achievements.json is
            // left as it was on disk.
            string path = PathFor();
            var problems = new List<string>();
            try
            {
                if (!File.Exists(path))
                {
                    // The defaults are written before the offered record. If writing the file
                    // throws, the catch returns the built-ins and the next start tries the missing
                    // file again.
                    WriteDefaults(path);
                    // Record what the fresh file offers as seen, so a later update's new
                    // built-ins - and only those - are offered to the file.
                    WriteOffered(new HashSet<string>(AchievementCatalog.Defaults().Select(d => d.Id)));
                    SkaldPlugin.Log.LogInfo("Wrote the default achievements to " + path + ". Edit it to add your own.");
                    // This compiles the in-memory defaults rather than re-reading the file just
                    // written, so a fresh install never depends on the write round-tripping.
                    return Compile(AchievementCatalog.Defaults(), problems);
                }

                string text = File.ReadAllText(path);
                // Offering runs before parsing, so entries added this start are loaded this start
                // too. On any failure it hands back the text unchanged.
                text = OfferNewBuiltIns(path, text);
                // Problems from ParseFile and Compile go into the same list. The count in the log
                // message below covers entries that were not objects as well as entries that
                // failed to compile.
                List<Achievement> compiled = Compile(ParseFile(text, problems), problems);

                foreach (string problem in problems)
                {
                    SkaldPlugin.Log.LogError("achievements.json: " + problem);
                }

                // Zero usable entries also covers an empty array. A file written as "[]" still
                // falls back to the built-ins rather than leaving the server with none.
                if (compiled.Count == 0)
                {
                    // A file with everything wrong in it should not leave the world with no
                    // achievements and no way of seeing what was wrong.
                    SkaldPlugin.Log.LogError("achievements.json produced no usable achievements; using the built-in catalog for this session. The file has not been changed.");
                    // A fresh problem list is used here so that problems with the built-ins, if
                    // there were any, are not logged as faults in the file.
                    return Compile(AchievementCatalog.Defaults(), new List<string>());
                }

                SkaldPlugin.Log.LogInfo("Loaded " + compiled.Count + " achievements from " + path
                    + (problems.Count > 0 ? " (" + problems.Count + " skipped, see above)" : ""));
                return compiled;
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogError("Could not read " + path + " (" + e.Message
                    + "); using the built-in catalog for this session. The file has not been changed.");
                return Compile(AchievementCatalog.Defaults(), new List<string>());
            }
        }

        /// <summary>
        /// Reads the file's achievements. Errors here are for the whole file; per-entry problems
        /// are added to <paramref name="errors"/> and the entry skipped.
        /// </summary>
        public static List<AchievementDef> ParseFile(string text, List<string> errors)
        {
            // Whole-file errors, such as bad JSON or the wrong root shape, throw from here. Load's
            // catch turns them into the built-in fallback.
            JsonValue root = Json.Parse(text);
            // Accept either {"achievements": [...]} or a bare array, so a hand edit that
            // drops the wrapper still works.
            JsonValue array;
            if (root.Type == JsonValue.Kind.Array)
            {
                array = root;
            }
            else if (root.Has("achievements"))
            {
                array = root.Get("achievements");
            }
            else
            {
                throw new JsonException("Expected an object with an \"achievements\" array.");
            }
            // This check is needed for the wrapped form. The "achievements" key may hold an object
            // or a string, which Has accepts.
            if (array.Type != JsonValue.Kind.Array)
            {
                throw new JsonException("\"achievements\" must be an array.");
            }

            var defs = new List<AchievementDef>();
            for (int i = 0; i < array.Array.Count; i++)
            {
                JsonValue entry = array.Array[i];
                if (entry.Type != JsonValue.Kind.Object)
                {
                    errors.Add("entry " + (i + 1) + " is not an object.");
                    continue;
                }

                // Every field is read whatever the type is, with defaults for the ones that are
                // missing. Checking which fields a type needs is left to Compile, so all per-entry
                // complaints come from one place.
                defs.Add(new AchievementDef
                {
                    Id = entry.GetString("id", null),
                    Title = entry.GetString("title", null),
                    Description = entry.GetString("description", ""),
                    Type = (entry.GetString("type", null) ?? "").ToLowerInvariant(),
                    Stat = entry.GetString("stat", null),
                    Target = entry.GetNumber("target", 0),
                    Unit = entry.GetString("unit", ""),
                    Scale = entry.GetNumber("scale", 1),
                    Hours = entry.GetNumber("hours", 0),
                    Biome = entry.GetString("biome", null),
                    Key = entry.GetString("key", null),
                    Creature = entry.GetString("creature", null),
                    Percent = entry.GetNumber("percent", 0),
                    Hidden = entry.GetBool("hidden", false),
                });
            }

            return defs;
        }

        /// <summary>Turns parsed entries into achievements, listing what was wrong with each one.</summary>
        public static List<Achievement> Compile(List<AchievementDef> defs, List<string> errors)
        {
            var result = new List<Achievement>();
            // Ids are compared by ordinal case here, so "Foo" and "foo" are two achievements. The
            // offered record, by contrast, ignores case.
            var seen = new HashSet<string>();

            foreach (AchievementDef def in defs)
            {
                if (string.IsNullOrEmpty(def.Id))
                {
                    errors.Add("an entry has no id; skipped.");
                    continue;
                }
                // The first occurrence of an id wins. Later duplicates are reported and dropped,
                // not merged.
                if (!seen.Add(def.Id))
                {
                    errors.Add("'" + def.Id + "' appears more than once; the later one is skipped.");
                    continue;
                }

                // Scope defaults to Player. Only the "key" type switches it to World.
                var ach = new Achievement
                {
                    Id = def.Id,
                    Title = string.IsNullOrEmpty(def.Title) ? def.Id : def.Title,
                    Description = def.Description ?? "",
                    Hidden = def.Hidden,
                    Scope = AchievementScope.Player,
                };

                switch (def.Type)
                {
                    case "stat":
                    {
                        PlayerStatType stat;
                        // TryParse also accepts numeric strings such as "999". IsDefined rejects
                        // values outside the enum, so a bare number must name a real stat.
                        if (string.IsNullOrEmpty(def.Stat) || !Enum.TryParse(def.Stat, true, out stat) || !Enum.IsDefined(typeof(PlayerStatType), stat))
                        {
                            errors.Add("'" + def.Id + "' has an unknown stat '" + def.Stat + "'; skipped.");
                            continue;
                        }
                        if (def.Target <= 0)
                        {
                            errors.Add("'" + def.Id + "' needs a target above zero; skipped.");
                            continue;
                        }
                        // Each value is copied into a local before the lambdas capture it, so
                        // every achievement's tests hold their own target rather than a shared
                        // one.
                        double target = def.Target;
                        ach.PlayerTest = rec => rec.Progress(stat) >= target;
                        ach.Current = rec => rec.Progress(stat);
                        ach.Target = target;
                        ach.Unit = def.Unit ?? "";
                        // A zero or negative scale would divide the shown numbers by nothing or
                        // flip their sign, so it becomes 1. This is the only scale guard; the
                        // file's value is otherwise used as it is.
                        ach.DisplayScale = def.Scale > 0 ? def.Scale : 1;
                        break;
                    }
                    case "playtime":
                    {
                        if (def.Hours <= 0)
                        {
                            errors.Add("'" + def.Id + "' needs hours above zero; skipped.");
                            continue;
                        }
                        // Playtime is tested in seconds but shown in hours. With DisplayScale
                        // 3600, a "hours": 2.5 entry has a target of 9000 s and shows as 2.5 h.
                        double seconds = def.Hours * 3600;
                        ach.PlayerTest = rec => rec.PlaytimeSeconds >= seconds;
                        ach.Current = rec => rec.PlaytimeSeconds;
                        ach.Target = seconds;
                        ach.Unit = "h";
                        ach.DisplayScale = 3600;
                        break;
                    }
                    case "biome":
                    {
                        Heightmap.Biome biome;
                        // The biome check refuses None, because None can never be visited.
                        // TryParse accepts numeric strings, and unlike the stat case a bare number
                        // is not checked against the enum here.
                        if (string.IsNullOrEmpty(def.Biome) || !Enum.TryParse(def.Biome, true, out biome) || biome == Heightmap.Biome.None)
                        {
                            errors.Add("'" + def.Id + "' has an unknown biome '" + def.Biome + "'; skipped.");
                            continue;
                        }
                        int id = (int)biome;
                        ach.PlayerTest = rec => rec.Biomes.Contains(id);
                        ach.BiomeId = id;
                        ach.BiomeName = Pretty(biome);
                        break;
                    }
                    case "key":
                    {
                        if (string.IsNullOrEmpty(def.Key))
                        {
                            errors.Add("'" + def.Id + "' needs a key; skipped.");
                            continue;
                        }
                        string key = def.Key;
                        // World-scope achievements are tested against the world's global keys, not
                        // a player record, so they are shared across the whole server.
                        ach.Scope = AchievementScope.World;
                        ach.WorldTest = world => world.GlobalKeys.Contains(key);
                        break;
                    }
                    case "kills":
                    {
                        if (string.IsNullOrEmpty(def.Creature))
                        {
                            errors.Add("'" + def.Id + "' needs a creature, e.g. \"troll\" (or \"*\" for any); skipped.");
                            continue;
                        }
                        if (def.Target <= 0)
                        {
                            errors.Add("'" + def.Id + "' needs a target above zero; skipped.");
                            continue;
                        }
                        // The creature name is trimmed and lowercased once here, so KillsOf sees
                        // the same form every time. "*" passes through as it is.
                        string creature = def.Creature.Trim().ToLowerInvariant();
                        double target = def.Target;
                        ach.PlayerTest = rec => rec.KillsOf(creature) >= target;
                        ach.Current = rec => rec.KillsOf(creature);
                        ach.Target = target;
                        ach.Unit = string.IsNullOrEmpty(def.Unit) ? "kills" : def.Unit;
                        break;
                    }
                    case "explored":
                    {
                        // The range is (0, 100]. Zero is refused, so an "explored" achievement can
                        // never be already earned by having explored nothing.
                        if (def.Percent <= 0 || def.Percent > 100)
                        {
                            errors.Add("'" + def.Id + "' needs a percent between 0 and 100; skipped.");
                            continue;
                        }
                        double percent = def.Percent;
                        ach.PlayerTest = rec => rec.ExploredPercent >= percent;
                        ach.Current = rec => rec.ExploredPercent;
                        ach.Target = percent;
                        ach.Unit = "%";
                        break;
                    }
                    default:
                        // The error message lists every type the switch accepts. It has to be kept
                        // in step with the cases above.
                        errors.Add("'" + def.Id + "' has unknown type '" + def.Type + "'; expected stat, playtime, biome, key, kills or explored. Skipped.");
                        continue;
                }

                result.Add(ach);
            }

            return result;
        }

        /// <summary>A biome enum value as a player would write it, e.g. BlackForest -> "Black Forest".</summary>
        private static string Pretty(Heightmap.Biome biome)
        {
            // Only names whose enum spelling differs from how players write them are mapped here.
            // Every other biome shows its enum name as it is.
            switch (biome)
            {
                case Heightmap.Biome.BlackForest: return "Black Forest";
                case Heightmap.Biome.AshLands: return "Ashlands";
                case Heightmap.Biome.DeepNorth: return "Deep North";
                case Heightmap.Biome.Mountain: return "Mountains";
                default: return biome.ToString();
            }
        }

        /// <summary>Writes the built-in catalog to a fresh file, so it can be edited on from there.</summary>
        public static void WriteDefaults(string path)
        {
            string dir = Path.GetDirectoryName(path);
            // GetDirectoryName can be empty for a bare file name. The check keeps CreateDirectory
            // from getting an empty path.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(path, Serialize(AchievementCatalog.Defaults()));
        }

        /// <summary>The file as text, header included.</summary>
        public static string Serialize(List<AchievementDef> defs)
        {
            JsonValue list = JsonValue.NewArray();
            foreach (AchievementDef def in defs) list.Add(ToJson(def));
            JsonValue root = JsonValue.NewObject();
            root.Set("achievements", list);

            var sb = new StringBuilder();
            sb.Append(Header);
            // The header is made of // lines ahead of the JSON. Json.Parse must accept these
            // comments, or every file written here would fail to load and fall back.
            sb.Append(Json.Write(root, 0));
            sb.Append('\n');
            return sb.ToString();
        }

        public static JsonValue ToJson(AchievementDef d)
        {
            JsonValue o = JsonValue.NewObject();
            o.Set("id", JsonValue.Of(d.Id));
            o.Set("title", JsonValue.Of(d.Title));
            o.Set("description", JsonValue.Of(d.Description ?? ""));
            o.Set("type", JsonValue.Of(d.Type));
            // ToJson writes only the fields that type reads, plus hidden when true. Unit and scale
            // are left out at their defaults, so a written entry parses back into the same
            // achievement.
            switch (d.Type)
            {
                case "stat":
                    o.Set("stat", JsonValue.Of(d.Stat));
                    o.Set("target", JsonValue.Of(d.Target));
                    if (!string.IsNullOrEmpty(d.Unit)) o.Set("unit", JsonValue.Of(d.Unit));
                    if (d.Scale != 1) o.Set("scale", JsonValue.Of(d.Scale));
                    break;
                case "playtime":
                    o.Set("hours", JsonValue.Of(d.Hours));
                    break;
                case "biome":
                    o.Set("biome", JsonValue.Of(d.Biome));
                    break;
                case "key":
                    o.Set("key", JsonValue.Of(d.Key));
                    break;
                case "kills":
                    o.Set("creature", JsonValue.Of(d.Creature));
                    o.Set("target", JsonValue.Of(d.Target));
                    if (!string.IsNullOrEmpty(d.Unit)) o.Set("unit", JsonValue.Of(d.Unit));
                    break;
                case "explored":
                    o.Set("percent", JsonValue.Of(d.Percent));
                    break;
            }
            if (d.Hidden) o.Set("hidden", JsonValue.Of(true));
            return o;
        }

        /// <summary>
        /// The file beside the catalog that records which built-ins Skald has already offered
        /// the file. Once a built-in has been offered, deleting it means no - so an update can
        /// add a new one without coming back for ones the admin removed on purpose.
        /// </summary>
        public static string OfferedPath()
        {
            return Path.Combine(Path.GetDirectoryName(PathFor()), "achievements.offered.txt");
        }

        /// <summary>
        /// Offers achievements.json any built-in it does not know about yet, and hands back the
        /// file's text - changed only if something was added. Never rewrites what is there: the
        /// new entries are inserted before the closing bracket, so the comment lines and the
        /// order come out untouched, and the old file is kept beside it as achievements.json.bak.
        /// </summary>
        ///
        /// <remarks>
        /// A file Skald did not write - a version before this, or one made by hand - counts the
        /// built-ins it finds in it as ones it has already offered, so an update with nothing new
        /// in the catalog (the usual one) changes nothing with it at all.
        /// </remarks>
        private static string OfferNewBuiltIns(string path, string text)
        {
            try
            {
                HashSet<string> offered = ReadOffered();
                if (offered == null)
                {
                    // When there is no offered record, only the built-ins that IsOriginal marks
                    // are taken as already offered, so any others are still offered to the file.
                    // The block below then adds every built-in found in the file.
                    offered = new HashSet<string>(AchievementCatalog.Defaults()
                        .Where(d => AchievementCatalog.IsOriginal(d.Id)).Select(d => d.Id));
                }

                List<AchievementDef> added;
                string updated = AddNewBuiltIns(text, offered, out added);
                if (updated != null)
                {
                    // The .bak copy is made before the write, so a failed write still leaves the
                    // previous file recoverable. Each update overwrites the last .bak.
                    File.Copy(path, path + ".bak", overwrite: true);
                    File.WriteAllText(path, updated);
                    text = updated;
                    SkaldPlugin.Log.LogInfo("Added " + added.Count + " new built-in achievement(s) to achievements.json: "
                        + string.Join(", ", added.Select(d => d.Title).ToArray()) + ". The previous file is achievements.json.bak.");
                }

                // Anything now in the file counts as offered, so deleting it later stays deleted.
                var nowPresent = new HashSet<string>(ParseFile(text, new List<string>()).Select(d => d.Id));
                foreach (AchievementDef def in AchievementCatalog.Defaults())
                {
                    if (nowPresent.Contains(def.Id)) offered.Add(def.Id);
                }
                // The record is written even when nothing was added. After the first run there is
                // always a record, and the IsOriginal seeding above never happens again.
                WriteOffered(offered);
            }
            catch (Exception e)
            {
                // An offering failure is only a warning. Load goes on with the text it read, so a
                // problem here never costs the server its achievements.
                SkaldPlugin.Log.LogWarning("Could not check achievements.json for new built-in achievements ("
                    + e.Message + "); left it as it was.");
            }
            return text;
        }

        /// <summary>
        /// Inserts the built-ins <paramref name="offered"/> does not cover and the file does not
        /// already have, just before its closing bracket. Null when there is nothing to insert or
        /// it could not be done without risking the file - the caller leaves it as it was.
        /// </summary>
        public static string AddNewBuiltIns(string text, HashSet<string> offered, out List<AchievementDef> added)
        {
            added = new List<AchievementDef>();
            List<AchievementDef> existing = ParseFile(text, new List<string>());
            var present = new HashSet<string>(existing.Select(d => d.Id));
            foreach (AchievementDef def in AchievementCatalog.Defaults())
            {
                // A built-in is added only when it has never been offered and is not already
                // present under its id. Offered ids ignore case, while ids in the file must match
                // exactly.
                if (!offered.Contains(def.Id) && !present.Contains(def.Id)) added.Add(def);
            }
            if (added.Count == 0) return null;

            // This assumes the last ']' in the text closes the achievements array. The round-trip
            // check at the end catches files where that is wrong, for example a bracket in a
            // trailing comment.
            int close = text.LastIndexOf(']');
            if (close < 0) return null;
            int p = close - 1;
            while (p >= 0 && char.IsWhiteSpace(text[p])) p--;
            if (p < 0) return null;
            // An empty array gets no leading comma. Otherwise the comma goes straight after the
            // last entry's closing brace, before any whitespace the file had.
            bool emptyArray = text[p] == '[';

            // The file's own indentation for an entry, so the additions look like the rest.
            string indent = "    ";
            if (!emptyArray)
            {
                // The indent is copied from the line holding the last entry's final character.
                // With the default layout that is the "}" line, which sits at entry level.
                int lineStart = text.LastIndexOf('\n', p) + 1;
                int firstNonSpace = lineStart;
                while (firstNonSpace < text.Length && (text[firstNonSpace] == ' ' || text[firstNonSpace] == '\t')) firstNonSpace++;
                if (firstNonSpace > lineStart) indent = text.Substring(lineStart, firstNonSpace - lineStart);
            }

            var sb = new StringBuilder();
            // Whatever follows the last entry, such as newlines, the ']' and any trailing text, is
            // appended unchanged after the new entries.
            sb.Append(text, 0, p + 1);
            if (!emptyArray) sb.Append(',');
            for (int i = 0; i < added.Count; i++)
            {
                sb.Append('\n').Append(indent).Append(Json.Write(ToJson(added[i]), 0));
                if (i < added.Count - 1) sb.Append(',');
            }
            sb.Append(text, p + 1, text.Length - p - 1);
            string updated = sb.ToString();

            // Check the result says what was meant, and nothing went missing along the way.
            if (ParseFile(updated, new List<string>()).Count != existing.Count + added.Count) return null;
            return updated;
        }

        /// <summary>
        /// The ids already offered, or null where there is no record yet. A file where every
        /// line is blank or a comment is an empty record, not no record at all.
        /// </summary>
        private static HashSet<string> ReadOffered()
        {
            string path = OfferedPath();
            if (!File.Exists(path)) return null;
            // Case is ignored here, so a hand-edited line in different case still counts as
            // offered.
            var offered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Lines starting with '#' are the header that WriteOffered writes. Skipping them
                // lets the file be read back as it was written.
                if (line.Length > 0 && !line.StartsWith("#")) offered.Add(line);
            }
            return offered;
        }

        private static void WriteOffered(HashSet<string> offered)
        {
            var lines = new List<string>
            {
                "# Built-in achievements Skald has already offered achievements.json.",
                "# New built-ins in later versions are added to it automatically; anything",
                "# listed here is never added again, so one you deleted stays deleted.",
                "# Remove a line (and reload) to have that one added back.",
            };
            // Ids are sorted so the file is stable between runs, which makes hand edits and diffs
            // easy to follow.
            lines.AddRange(offered.OrderBy(id => id, StringComparer.OrdinalIgnoreCase));
            File.WriteAllLines(OfferedPath(), lines.ToArray());
        }
    }
}
