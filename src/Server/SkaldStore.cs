/*
 * Keeps one world's records in memory and moves them to and from a JSON file. TryLoad is called
 * until it answers Loaded or Failed. It waits for a world name, reads the file if there is one,
 * and sets Loaded and the path that Save needs only on success. Changes go into World and Players
 * and are flagged through MarkDirty, which GetOrCreate calls itself. Save writes only when flagged
 * or forced. Write and Read mirror each other key for key, and Unload clears everything for the
 * next world.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Skald.Util;

namespace Skald.Server
{
    /// <summary>
    /// The world's records, in one file beside the world's own save, so they travel with the world
    /// when it is copied or restored.
    ///
    /// A file that is there but can't be read is never written over: everything that would change
    /// it waits on Loaded, and Failed stops the load being retried every frame.
    /// </summary>
    internal static class SkaldStore
    {
        /// <summary>
        /// Set by any change and cleared only by a load or by a Save that got through; a failed
        /// save leaves it set, so the next unforced Save tries again.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Null until a load succeeds, and Save does nothing while it is null.
        /// </summary>
        private static string _path;

        /// <summary>
        /// Loaded and Failed stay as they are until Unload, so TryLoad after either answers at once
        /// without touching the disk.
        /// </summary>
        public static bool Loaded { get; private set; }
        public static bool Failed { get; private set; }
        /// <summary>
        /// Replaced with a fresh record on every load and unload rather than emptied, so a caller
        /// that kept the old instance keeps changing one that is no longer saved.
        /// </summary>
        public static WorldRecord World { get; private set; } = new WorldRecord();
        /// <summary>
        /// The same dictionary lives for the whole run; it is cleared, never replaced.
        /// </summary>
        public static Dictionary<long, PlayerRecord> Players { get; } = new Dictionary<long, PlayerRecord>();

        /// <summary>The file for a world: worlds_local/&lt;world&gt;.skald.json in the game's save folder.</summary>
        public static string PathFor(string world)
        {
            return Path.Combine(Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds_local"), world + ".skald.json");
        }

        public static LoadResult TryLoad()
        {
            if (Loaded) return LoadResult.Loaded;
            if (Failed) return LoadResult.Failed;
            // Until the world has a name there is nowhere to read from.
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            // NotReady sets nothing, so the next call simply looks again.
            if (string.IsNullOrEmpty(world)) return LoadResult.NotReady;

            string path = PathFor(world);
            try
            {
                // Cleared first so records of a world loaded before never mix into this one; a
                // missing file leaves these empty and still counts as a good load.
                Players.Clear();
                World = new WorldRecord();
                if (File.Exists(path)) Read(Json.Parse(File.ReadAllText(path)));
            }
            catch (Exception e)
            {
                // Failed keeps Loaded false, and that is what stops Save from ever writing over
                // the unreadable file; the partly read records are dropped so nothing half-loaded
                // is used.
                Failed = true;
                Players.Clear();
                World = new WorldRecord();
                SkaldPlugin.Log.LogError("Could not read " + path + " (" + e.Message + "). Skald does nothing on this world until it is fixed or moved away, and never writes over it.");
                return LoadResult.Failed;
            }
            // The path is taken only here, after a good read, and a fresh load starts clean, so
            // nothing is written until something changes or a save is forced.
            _path = path;
            _dirty = false;
            Loaded = true;
            SkaldPlugin.Log.LogInfo("Skald's records for " + world + ": " + Players.Count + " player(s), from " + path + ".");
            return LoadResult.Loaded;
        }

        public static void Unload()
        {
            // Does not save: anything changed since the last Save is lost, so a caller that wants
            // it kept calls Save first. Clearing Failed lets the next TryLoad try the file again.
            Loaded = false;
            Failed = false;
            _dirty = false;
            _path = null;
            Players.Clear();
            World = new WorldRecord();
        }

        public static void MarkDirty()
        {
            _dirty = true;
        }

        /// <summary>A known record takes the newer name, so a renamed character is shown by the name in use.</summary>
        public static PlayerRecord GetOrCreate(long playerId, string name)
        {
            PlayerRecord rec;
            if (Players.TryGetValue(playerId, out rec))
            {
                // A null or empty name never overwrites a known one, and an unchanged name is not
                // a change, so neither marks the store dirty.
                if (!string.IsNullOrEmpty(name) && rec.Name != name)
                {
                    rec.Name = name;
                    MarkDirty();
                }
                return rec;
            }
            // A new player with no name gets an empty one, and adding the record is itself a
            // change to save.
            rec = new PlayerRecord { PlayerId = playerId, Name = name ?? "" };
            Players[playerId] = rec;
            MarkDirty();
            return rec;
        }

        public static PlayerRecord FindByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Only the searched name is trimmed, and case is ignored; if two records share a name,
            // the first met in the dictionary is returned.
            return Players.Values.FirstOrDefault(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Written beside the file and swapped in, so a save cut short leaves the last one whole.</summary>
        public static void Save(bool force)
        {
            // A store that never loaded writes nothing, and that includes one whose file failed to
            // read.
            if (!Loaded || _path == null) return;
            // force writes even when nothing is flagged.
            if (!force && !_dirty) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                string staged = _path + ".tmp";
                // The whole file goes to .tmp first, so if this throws the real file is untouched.
                File.WriteAllText(staged, Json.Write(Write(), 0) + "\n");
                // Replace swaps the staged file over an existing one without keeping a backup;
                // with no file yet it is just renamed into place.
                if (File.Exists(_path)) File.Replace(staged, _path, null);
                else File.Move(staged, _path);
                // Cleared only once the new file is in place.
                _dirty = false;
            }
            catch (Exception e)
            {
                // A failed save is logged, not thrown, and the flag stays set for the next
                // attempt.
                SkaldPlugin.Log.LogWarning("Could not save Skald's records to " + _path + ": " + e.Message);
            }
        }

        // ---- The file's shape ---------------------------------------------------------------

        private static JsonValue Write()
        {
            // Read must accept every key written here, so a field added to one side belongs on the
            // other too.
            var root = JsonValue.NewObject();
            var world = JsonValue.NewObject();
            world.Set("seeded", JsonValue.Of(World.Seeded));
            world.Set("unlocked", Strings(World.Unlocked));
            // Map turns dictionary keys into invariant text, so an int key 7 is written as "7" and
            // Read parses it back with Int.
            world.Set("unlockTimes", Map(World.UnlockTimes, v => JsonValue.Of(v)));
            world.Set("globalKeys", Strings(World.GlobalKeys));
            world.Set("firstBiome", Map(World.FirstBiome, v => JsonValue.Of(v)));
            var deaths = JsonValue.NewArray();
            foreach (var d in World.Deaths)
            {
                var o = JsonValue.NewObject();
                o.Set("time", JsonValue.Of(d.Time));
                // Like the player ids below, the dead player's id goes out as text.
                o.Set("player", JsonValue.Of(d.PlayerId.ToString(CultureInfo.InvariantCulture)));
                o.Set("hitType", JsonValue.Of(d.HitType));
                o.Set("killerKey", JsonValue.Of(d.KillerKey ?? ""));
                o.Set("killerName", JsonValue.Of(d.KillerName ?? ""));
                deaths.Add(o);
            }
            world.Set("deaths", deaths);
            world.Set("lastRecap", JsonValue.Of(World.LastRecap));
            world.Set("pinned", Map(World.Pinned, v => JsonValue.Of(v)));
            world.Set("pinnedHook", Map(World.PinnedHook, v => JsonValue.Of(v)));
            root.Set("world", world);

            var players = JsonValue.NewArray();
            foreach (var p in Players.Values)
            {
                var o = JsonValue.NewObject();
                // Ids are written as text: a double holds only 53 bits of a 64-bit id.
                o.Set("id", JsonValue.Of(p.PlayerId.ToString(CultureInfo.InvariantCulture)));
                o.Set("name", JsonValue.Of(p.Name ?? ""));
                o.Set("lastSeen", JsonValue.Of(p.LastSeen));
                o.Set("playtime", JsonValue.Of(p.PlaytimeSeconds));
                o.Set("explored", JsonValue.Of(p.ExploredPercent));
                o.Set("baselined", JsonValue.Of(p.Baselined));
                o.Set("totals", Map(p.Totals, v => JsonValue.Of(v)));
                o.Set("baseline", Map(p.Baseline, v => JsonValue.Of(v)));
                o.Set("unlocked", Strings(p.Unlocked));
                o.Set("unlockTimes", Map(p.UnlockTimes, v => JsonValue.Of(v)));
                // Biome numbers are written as strings because Read's Strings keeps only string
                // entries; biome 4 goes out as "4" and comes back through Int as 4, while a bare
                // number would be dropped.
                o.Set("biomes", Strings(p.Biomes.Select(b => b.ToString(CultureInfo.InvariantCulture))));
                o.Set("kills", Map(p.Kills, v => JsonValue.Of(v)));
                o.Set("deathCount", JsonValue.Of(p.DeathCount));
                o.Set("deathsByCause", Map(p.DeathsByCause, v => JsonValue.Of(v)));
                o.Set("killerDeaths", Map(p.KillerDeaths, v => JsonValue.Of(v)));
                o.Set("killerNames", Map(p.KillerNames, v => JsonValue.Of(v)));
                o.Set("nemeses", Strings(p.Nemeses));
                o.Set("nemesisCount", Map(p.NemesisCount, v => JsonValue.Of(v)));
                o.Set("streak", JsonValue.Of(p.StreakWorldSeconds));
                o.Set("bestStreak", JsonValue.Of(p.BestStreakWorldSeconds));
                o.Set("recapPlaytime", JsonValue.Of(p.RecapPlaytimeSeconds));
                players.Add(o);
            }
            root.Set("players", players);
            return root;
        }

        private static void Read(JsonValue root)
        {
            // Anything thrown here, including by Int or Long on a key or id that is not a whole
            // number, fails the whole load rather than skipping the bad entry.
            if (root.Type != JsonValue.Kind.Object) throw new JsonException("Expected an object with \"world\" and \"players\".");
            // A missing world section reads as an empty object, so each world field is read as
            // absent.
            var w = root.Get("world") ?? JsonValue.NewObject();
            World.Seeded = w.GetBool("seeded");
            World.Unlocked = new HashSet<string>(Strings(w.Get("unlocked")));
            World.UnlockTimes = Map(w.Get("unlockTimes"), k => k, v => (long)v.Number);
            World.GlobalKeys = new HashSet<string>(Strings(w.Get("globalKeys")));
            World.FirstBiome = Map(w.Get("firstBiome"), Int, v => v.String ?? "");
            // Deaths are added onto the list of the fresh World that TryLoad made just before.
            foreach (var d in Items(w.Get("deaths")))
            {
                World.Deaths.Add(new DeathEvent
                {
                    Time = (long)d.GetNumber("time"), PlayerId = Long(d.GetString("player", "0")),
                    HitType = (int)d.GetNumber("hitType"), KillerKey = d.GetString("killerKey", ""),
                    KillerName = d.GetString("killerName", ""),
                });
            }
            World.LastRecap = (long)w.GetNumber("lastRecap");
            World.Pinned = Map(w.Get("pinned"), k => k, v => v.String ?? "");
            World.PinnedHook = Map(w.Get("pinnedHook"), k => k, v => v.String ?? "");

            foreach (var o in Items(root.Get("players")))
            {
                // A missing id reads as "0" and gives 0, which the check below drops.
                var p = new PlayerRecord
                {
                    PlayerId = Long(o.GetString("id", "0")),
                    Name = o.GetString("name", ""),
                    LastSeen = (long)o.GetNumber("lastSeen"),
                    PlaytimeSeconds = o.GetNumber("playtime"),
                    ExploredPercent = (float)o.GetNumber("explored"),
                    Baselined = o.GetBool("baselined"),
                    Totals = Map(o.Get("totals"), Int, v => (float)v.Number),
                    Baseline = Map(o.Get("baseline"), Int, v => (float)v.Number),
                    Unlocked = new HashSet<string>(Strings(o.Get("unlocked"))),
                    UnlockTimes = Map(o.Get("unlockTimes"), k => k, v => (long)v.Number),
                    Biomes = new HashSet<int>(Strings(o.Get("biomes")).Select(Int)),
                    Kills = Map(o.Get("kills"), k => k, v => (int)v.Number),
                    DeathCount = (int)o.GetNumber("deathCount"),
                    DeathsByCause = Map(o.Get("deathsByCause"), Int, v => (int)v.Number),
                    KillerDeaths = Map(o.Get("killerDeaths"), k => k, v => (int)v.Number),
                    KillerNames = Map(o.Get("killerNames"), k => k, v => v.String ?? ""),
                    Nemeses = Strings(o.Get("nemeses")),
                    NemesisCount = Map(o.Get("nemesisCount"), k => k, v => (int)v.Number),
                    StreakWorldSeconds = o.GetNumber("streak"),
                    BestStreakWorldSeconds = o.GetNumber("bestStreak"),
                    RecapPlaytimeSeconds = o.GetNumber("recapPlaytime"),
                };
                // Records with id 0 are skipped, and if two entries share an id the later one
                // wins.
                if (p.PlayerId != 0) Players[p.PlayerId] = p;
            }
        }

        private static JsonValue Strings(IEnumerable<string> items)
        {
            var a = JsonValue.NewArray();
            foreach (var s in items) a.Add(JsonValue.Of(s));
            return a;
        }

        private static JsonValue Map<TKey, TValue>(Dictionary<TKey, TValue> map, Func<TValue, JsonValue> value)
        {
            var o = JsonValue.NewObject();
            // The invariant culture makes number keys come out the same whatever the machine's
            // locale.
            foreach (var pair in map) o.Set(Convert.ToString(pair.Key, CultureInfo.InvariantCulture), value(pair.Value));
            return o;
        }

        private static List<JsonValue> Items(JsonValue array)
        {
            // Anything but an array, including null for a missing key, reads as an empty list, so
            // an absent section loads as nothing instead of failing.
            return array != null && array.Type == JsonValue.Kind.Array ? array.Array : new List<JsonValue>();
        }

        private static List<string> Strings(JsonValue array)
        {
            // Entries that are not strings are silently left out.
            return Items(array).Where(v => v.Type == JsonValue.Kind.String).Select(v => v.String).ToList();
        }

        private static Dictionary<TKey, TValue> Map<TKey, TValue>(JsonValue obj, Func<string, TKey> key, Func<JsonValue, TValue> value)
        {
            var map = new Dictionary<TKey, TValue>();
            // A missing or non-object section gives an empty dictionary; a repeated key keeps its
            // last value.
            if (obj == null || obj.Type != JsonValue.Kind.Object) return map;
            foreach (var pair in obj.Object) map[key(pair.Key)] = value(pair.Value);
            return map;
        }

        /// <summary>
        /// Both throw on text that is not a whole number in range, which fails the load as
        /// described in Read.
        /// </summary>
        private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        private static long Long(string s) => long.Parse(s, CultureInfo.InvariantCulture);
    }
}
