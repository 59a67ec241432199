using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Skald.Server
{
    // What the world actually contains. Shortly after startup and then on the hours the
    // admin sets, this walks every object the server holds: how many are build pieces, how
    // many are containers, how many creatures, how many of each prefab. It reads the object
    // data, not the loaded scene.
    //
    // The register is walked in chunks between frames, so the tick it starts on doesn't
    // hitch and the report is never read mid-walk.
    internal static class WorldCensus
    {
        /// <summary>
        /// The register is walked at most this many objects per tick. For example, 10,000 objects
        /// take three ticks of 4,000, 4,000 and 2,000, and the census finishes on the third.
        /// </summary>
        private const int ChunkSize = 4000;
        private const int TopPrefabs = 6;

        // Where things are is a grid of this many metres a side. The hotspots are these
        // cells added up, so the size decides what counts as a settlement rather than a
        // single structure on a hill.
        private const float CellSize = 64f;

        // How many busy areas the report names, and the quietest area worth naming at
        // all. The threshold is what keeps an empty server from inventing them.
        private const int MaxHotspots = 3;
        private const int HotspotMinimum = 1500;

        /// <summary>
        /// Cells are keyed by CellKey of their grid coordinates. The dictionary exists only while a
        /// scan runs and is null otherwise.
        /// </summary>
        private static Dictionary<long, Cell> _cells;

        /// <summary>
        /// These caches are keyed by prefab hash and kept across scans, so each prefab is looked up
        /// and classified only once. Reset clears them.
        /// </summary>
        private static readonly Dictionary<int, string> CategoryByHash =
            new Dictionary<int, string>();

        // A building piece nobody built was placed by the world, so it is counted as what
        // it would be without its piece component. Remembered per prefab.
        private static readonly Dictionary<int, string> WildCategoryByHash =
            new Dictionary<int, string>();
        private static readonly Dictionary<int, string> NameByHash =
            new Dictionary<int, string>();

        /// <summary>
        /// Built once on the first Begin and reused after that, because it reads the manager's
        /// private object dictionary by name.
        /// </summary>
        private static AccessTools.FieldRef<ZDOMan,
            Dictionary<ZDOID, ZDO>> _objectsById;

        public static CensusSnapshot Latest { get; private set; }

        /// <summary>
        /// A copy of the objects taken at Begin. Objects created later are not counted in this
        /// scan, and removed ones are still walked. Running is true exactly while this is non-null.
        /// </summary>
        private static ZDO[] _scan;
        private static int _index;
        private static Dictionary<int, int> _counts;
        private static Dictionary<string, int> _categories;
        /// <summary>
        /// Seconds left until the next census is due. It counts down only while no scan is running.
        /// </summary>
        private static float _timer;

        // How long to wait before looking again for someone online.
        private const float WaitForPlayers = 60f;
        /// <summary>
        /// Makes sure the "waiting for players" message is logged once per wait rather than every
        /// minute.
        /// </summary>
        private static bool _waiting;

        public static bool Running => _scan != null;

        public static void Reset()
        {
            _scan = null;
            _counts = null;
            _categories = null;
            _cells = null;
            _index = 0;
            // This puts the first census about a minute after startup rather than a full interval
            // later.
            _timer = WaitForPlayers;
            _waiting = false;
            Latest = null;
            CategoryByHash.Clear();
            NameByHash.Clear();
        }

        public static void Tick(float dt)
        {
            if (!SkaldConfig.WorldCensus.Value)
            {
                return;
            }

            if (_scan != null)
            {
                if (!AnyoneOnline())
                {
                    // Nobody is there to see it, so the scan is dropped and left to the
                    // schedule.
                    Abort();
                    // After an abort for lack of players, the census returns about a minute after
                    // someone comes online instead of waiting a full interval.
                    _timer = WaitForPlayers;
                    SkaldPlugin.Log.LogInfo(
                        "World census stopped: nobody is online. It runs again once someone is.");
                    return;
                }
                try
                {
                    Step();
                }
                catch (Exception e)
                {
                    SkaldPlugin.Log.LogWarning(
                        "World census failed (" + e.Message + "); dropping it. The next one runs on schedule.");
                    // This path leaves _timer as Begin's caller set it, so the next attempt comes
                    // after the full interval.
                    Abort();
                }
                return;
            }

            _timer -= dt;
            if (_timer > 0f)
            {
                return;
            }

            if (!AnyoneOnline())
            {
                if (!_waiting)
                {
                    _waiting = true;
                    SkaldPlugin.Log.LogInfo(
                        "World census is due, and waits until someone is online.");
                }
                _timer = WaitForPlayers;
                return;
            }

            _waiting = false;
            // The timer is set before Begin, so a Begin that fails still waits a full interval.
            // The interval has a floor of 0.25 hours (900 s); 2 hours gives 7,200 s.
            _timer = Math.Max(0.25f, SkaldConfig.CensusIntervalHours.Value) * 3600f;
            Begin();
        }

        // A connection counted, or the host standing in the world counted.
        public static bool AnyoneOnline()
        {
            try
            {
                var net = ZNet.instance;
                if (net == null)
                {
                    return false;
                }
                // A network object that throws part-way through shutdown counts as nobody online.
                return net.GetPeerConnections() > 0 || SkaldRuntime.HasLocalPlayer;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // For the admin commands and the benchmark, which want a number now and shouldn't
        // have to wait for the schedule. A scan already running is allowed to finish.
        public static void RequestNow()
        {
            // This leaves the schedule's timer alone, so a requested scan does not push back the
            // scheduled one.
            if (_scan == null)
            {
                Begin();
            }
        }

        private static void Begin()
        {
            var zdoMan = ZDOMan.instance;
            if (zdoMan == null)
            {
                return;
            }

            try
            {
                if (_objectsById == null)
                {
                    _objectsById =
                        AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>(
                            "m_objectsByID");
                }
                var byId = _objectsById(zdoMan);
                if (byId == null)
                {
                    return;
                }
                // Walking a copied array means changes to the live dictionary between ticks cannot
                // break the enumeration.
                _scan = new ZDO[byId.Count];
                byId.Values.CopyTo(_scan, 0);
                _index = 0;
                _counts = new Dictionary<int, int>();
                _categories = new Dictionary<string, int>();
                _cells = new Dictionary<long, Cell>();
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Could not start the world census: " + e.Message);
                _scan = null;
            }
        }

        private static void Step()
        {
            var end = Math.Min(_index + ChunkSize, _scan.Length);
            for (; _index < end; _index++)
            {
                var zdo = _scan[_index];
                if (zdo == null)
                {
                    continue;
                }

                int hash;
                try
                {
                    hash = zdo.GetPrefab();
                }
                catch (Exception)
                {
                    continue;
                }

                // The prefab is counted before it is classified, so an object whose classification
                // throws still adds to the total.
                int previous;
                _counts.TryGetValue(hash, out previous);
                _counts[hash] = previous + 1;

                try
                {
                    var category = CategoryFor(zdo, hash);
                    int previousCategory;
                    _categories.TryGetValue(category, out previousCategory);
                    _categories[category] = previousCategory + 1;

                    Place(zdo, hash, category);
                }
                catch (Exception)
                {
                    // A prefab that misbehaves when asked is no reason to drop the count.
                }
            }

            // The report is built in the same tick as the last chunk.
            if (_index >= _scan.Length)
            {
                Finish();
            }
        }

        private static void Abort()
        {
            _scan = null;
            _counts = null;
            _categories = null;
            _cells = null;
            _index = 0;
        }

        private static long CellKey(int x, int z)
        {
            // x goes in the high 32 bits and z in the low 32. Casting z to uint stops a negative z
            // from sign-extending over x. For example, x=1 and z=-1 give 0x1_FFFFFFFF.
            return ((long)x << 32) ^ (uint)z;
        }

        private static void Place(ZDO zdo, int hash, string category)
        {
            var position = zdo.GetPosition();
            // Flooring puts negative positions in negative cells. For example, -10 m lands in cell
            // -1 rather than 0, and 100 m lands in cell 1.
            var x = Mathf.FloorToInt(position.x / CellSize);
            var z = Mathf.FloorToInt(position.z / CellSize);
            var key = CellKey(x, z);

            Cell cell;
            if (!_cells.TryGetValue(key, out cell))
            {
                cell = new Cell { X = x, Z = z };
                _cells[key] = cell;
            }
            cell.Count++;
            // These sums feed the hotspot's centre of mass. Each cell sums real positions, not
            // cell centres.
            cell.SumX += position.x;
            cell.SumZ += position.z;

            int counted;
            cell.Categories.TryGetValue(category, out counted);
            cell.Categories[category] = counted + 1;

            // Only build pieces and containers have a creator worth counting.
            if (category != "building pieces" && category != "containers")
            {
                return;
            }

            // A creator of 0 means nobody built it, so it adds to no one's tally.
            var creator = zdo.GetLong(ZDOVars.s_creator, 0L);
            if (creator == 0L)
            {
                return;
            }
            int made;
            cell.Creators.TryGetValue(creator, out made);
            cell.Creators[creator] = made + 1;
        }

        // The busiest cells, counting each one together with the eight around it so a
        // settlement that straddles a line is weighed as one place rather than two
        // fragments. Each is then taken whole, with its centre of mass and what it is made
        // of, and its neighbours are struck off the list so the second and third are
        // somewhere else rather than the same hill again.
        private static List<Hotspot> FindHotspots(Dictionary<long, Cell> cells)
        {
            var hotspots = new List<Hotspot>();
            if (cells == null || cells.Count == 0)
            {
                return hotspots;
            }

            // The caller's cells are copied so that claiming cells here does not empty the scan's
            // own table.
            var unclaimed = new Dictionary<long, Cell>(cells);
            while (hotspots.Count < MaxHotspots && unclaimed.Count > 0)
            {
                Cell seed = null;
                // Starting at -1 ensures some cell is always picked. On a tie the first cell
                // enumerated keeps the seed, because the comparison is strict.
                var seedWeight = -1;
                foreach (var cell in unclaimed.Values)
                {
                    var weight = 0;
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        for (var dz = -1; dz <= 1; dz++)
                        {
                            Cell near;
                            if (unclaimed.TryGetValue(CellKey(cell.X + dx, cell.Z + dz), out near))
                            {
                                weight += near.Count;
                            }
                        }
                    }
                    if (weight > seedWeight)
                    {
                        seedWeight = weight;
                        seed = cell;
                    }
                }

                // The seed and its neighbours, taken off the list.
                var home = new List<Cell>();
                // The seed always comes from unclaimed, so home is never empty.
                for (var dx = -1; dx <= 1; dx++)
                {
                    for (var dz = -1; dz <= 1; dz++)
                    {
                        long key = CellKey(seed.X + dx, seed.Z + dz);
                        Cell neighbour;
                        if (unclaimed.TryGetValue(key, out neighbour))
                        {
                            home.Add(neighbour);
                            unclaimed.Remove(key);
                        }
                    }
                }

                var size = home.Sum(c => c.Count);
                // The size of home equals the seed's weight, and weights can only fall as cells
                // are claimed. Once one area is too small, every later one is too, so the loop
                // stops.
                if (size < HotspotMinimum)
                {
                    break;
                }

                var categories = new Dictionary<string, int>();
                var creators = new Dictionary<long, int>();
                double sumX = 0, sumZ = 0;
                foreach (var cell in home)
                {
                    sumX += cell.SumX;
                    sumZ += cell.SumZ;
                    Merge(categories, cell.Categories);
                    Merge(creators, cell.Creators);
                }

                // Every counted cell holds at least one category, so First never sees an empty
                // set.
                var biggest = categories.OrderByDescending(k => k.Value).First();
                hotspots.Add(new Hotspot
                {
                    X = (float)(sumX / size),
                    Z = (float)(sumZ / size),
                    Count = size,
                    Category = biggest.Key,
                    CategoryCount = biggest.Value,
                    Builder = BuilderName(creators)
                });
            }

            return hotspots;
        }

        private static void Merge<T>(Dictionary<T, int> into, Dictionary<T, int> from)
        {
            foreach (var pair in from)
            {
                int existing;
                into.TryGetValue(pair.Key, out existing);
                into[pair.Key] = existing + pair.Value;
            }
        }

        // The account behind most of what is standing in a hotspot, which is the name a
        // player recognises. Only someone known to the store is named, so the creator is
        // not guessed at when there is no record of them.
        private static string BuilderName(Dictionary<long, int> creators)
        {
            if (creators.Count == 0)
            {
                return null;
            }
            // When two creators tie, the first one enumerated is named.
            var creator = creators.OrderByDescending(k => k.Value).First().Key;

            PlayerRecord record;
            if (!SkaldStore.Loaded || !SkaldStore.Players.TryGetValue(creator, out record))
            {
                return null;
            }
            return string.IsNullOrEmpty(record.Name) ? null : record.Name;
        }

        private static void Finish()
        {
            // The time is recorded in Unix seconds, UTC.
            var snapshot = new CensusSnapshot
            {
                Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            foreach (var pair in _categories)
            {
                snapshot.Categories[pair.Key] = pair.Value;
            }
            foreach (var pair in _counts)
            {
                snapshot.Total += pair.Value;
                // Different hashes that resolve to the same name, such as several with no prefab
                // ("unknown"), are added together under that name.
                var name = NameFor(pair.Key);
                int previous;
                snapshot.Prefabs.TryGetValue(name, out previous);
                snapshot.Prefabs[name] = previous + pair.Value;
            }

            try
            {
                snapshot.Hotspots.AddRange(FindHotspots(_cells));
            }
            catch (Exception e)
            {
                // Where things are is the one thing here that is interpretation on top of a
                // count, so it is the part to lose rather than the whole scan.
                SkaldPlugin.Log.LogWarning("Could not work out the world's busiest areas: " + e.Message);
            }
            // Latest is replaced only with a complete snapshot, so readers never see a
            // half-finished count.
            Latest = snapshot;
            _scan = null;
            _counts = null;
            _categories = null;
            _cells = null;
            // These run after Latest is set, so anything they read already sees the new snapshot.
            HealthLog.RecordCensus(snapshot);
            Boards.WorldChanged();
            SkaldPlugin.Log.LogInfo(
                "World census: " + snapshot.Total + " objects across " +
                snapshot.Categories.Count + " categories.");
        }

        // One line for the messages rather than the whole breakdown, which belongs on a
        // panel and not in somebody's game log.
        public static string Summary(int top)
        {
            var snapshot = Latest;
            if (snapshot == null || snapshot.Categories.Count == 0)
            {
                return null;
            }

            // With three parts the result reads "a (1), b (2) and c (3)". The comma-joined head is
            // followed by " and " and the last part.
            var parts = snapshot.Categories.OrderByDescending(k => k.Value).Take(top)
                .Select(k => k.Key + " (" + N(k.Value) + ")").ToList();
            if (parts.Count == 1)
            {
                return parts[0];
            }
            return string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1];
        }

        // The whole report: the latest count, and the change against an earlier one when
        // there is one to compare against.
        public static List<string> Report(CensusSnapshot now, Dictionary<string, int> before, string beforeLabel)
        {
            var lines = new List<string>();
            if (now == null)
            {
                lines.Add("No world census yet. One runs shortly after the server starts.");
                return lines;
            }

            lines.Add("World objects: " + N(now.Total));
            foreach (var pair in now.Categories.OrderByDescending(k => k.Value))
            {
                var line = "  " + pair.Key + " " + N(pair.Value);
                int previous;
                // A category missing from the earlier count gets no change shown, and a category
                // that has since disappeared is not listed at all.
                if (before != null && before.TryGetValue(pair.Key, out previous))
                {
                    var difference = pair.Value - previous;
                    if (difference != 0)
                    {
                        // The sign is written separately and the number formatted from its
                        // absolute value, so -1,200 reads "-1,200" and not "--1,200".
                        line += " (" + (difference > 0 ? "+" : "-") + N(Math.Abs(difference)) + " " + beforeLabel + ")";
                    }
                }
                lines.Add(line);
            }

            var most = now.Prefabs.OrderByDescending(k => k.Value).Take(TopPrefabs)
                .Select(k => k.Key + " " + N(k.Value)).ToList();
            if (most.Count > 0)
            {
                lines.Add("Most common: " + string.Join(" · ", most));
            }

            if (now.Hotspots.Count > 0)
            {
                lines.Add("");
                lines.Add("Busiest areas:");
                for (var i = 0; i < now.Hotspots.Count; i++)
                {
                    lines.Add("  " + (i + 1) + ". " + now.Hotspots[i].Describe());
                }
            }

            return lines;
        }

        private static string CategoryFor(int hash)
        {
            string found;
            if (CategoryByHash.TryGetValue(hash, out found))
            {
                return found;
            }
            var go = Prefab(hash);
            var category = Classify(go, false);
            CategoryByHash[hash] = category;
            // Only building pieces get an alternative reading as placed by the world. For every
            // other prefab, null means there is none.
            WildCategoryByHash[hash] = category == "building pieces"
                ? Classify(go, true) : null;
            return category;
        }

        private static string CategoryFor(ZDO zdo, int hash)
        {
            var category = CategoryFor(hash);
            string wild;
            if (!WildCategoryByHash.TryGetValue(hash, out wild) || wild == null)
            {
                return category;
            }

            // No creator means the world placed it, not a player.
            return zdo.GetLong(ZDOVars.s_creator, 0L) == 0L ? wild : category;
        }

        private static string NameFor(int hash)
        {
            string found;
            if (NameByHash.TryGetValue(hash, out found))
            {
                return found;
            }
            var go = Prefab(hash);
            // Prefabs the scene does not know are all named "unknown".
            var name = go != null ? go.name : "unknown";
            NameByHash[hash] = name;
            return name;
        }

        private static GameObject Prefab(int hash)
        {
            var scene = ZNetScene.instance;
            if (scene == null)
            {
                return null;
            }
            try
            {
                return scene.GetPrefab(hash);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The ordering is the whole classification for anything with more than one
        // component on it: the first match wins.
        private static string Classify(GameObject go, bool ignorePiece)
        {
            if (go == null)
            {
                return "unrecognised";
            }
            // Players carry Character too, so they must be caught before creatures. Dropped items
            // and gravestones must likewise be caught before the broader checks.
            if (go.GetComponent<Player>() != null)
            {
                return "players";
            }
            if (go.GetComponent<TombStone>() != null)
            {
                return "gravestones";
            }
            if (go.GetComponent<ItemDrop>() != null)
            {
                return "dropped items";
            }
            if (go.GetComponent<Container>() != null)
            {
                return "containers";
            }
            // When the piece is ignored, a piece with none of the later components ends up as
            // "building pieces" after all.
            if (!ignorePiece && go.GetComponent<Piece>() != null)
            {
                return "building pieces";
            }
            if (go.GetComponent<Character>() != null)
            {
                return "creatures";
            }
            if (go.GetComponent<Pickable>() != null)
            {
                return "pickables";
            }
            if (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null)
            {
                return "trees";
            }
            if (go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null)
            {
                return "rocks and ore";
            }
            if (go.GetComponent<Destructible>() != null)
            {
                return "destructibles";
            }
            return ignorePiece ? "building pieces" : "other";
        }

        internal static string N(long v)
        {
            // The invariant culture keeps the output the same on every server, for example 12345
            // becomes "12,345".
            return v.ToString("N0", CultureInfo.InvariantCulture);
        }

        private sealed class Cell
        {
            public int X;
            public int Z;
            public int Count;
            public double SumX;
            public double SumZ;
            public readonly Dictionary<string, int> Categories = new Dictionary<string, int>();
            public readonly Dictionary<long, int> Creators = new Dictionary<long, int>();
        }
    }
}
