using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Skald.Server
{
    /// <summary>
    /// Server-side coordinator: every entry point bails out until Start has run, and every handler
    /// that reads or writes records also waits for SkaldStore to load.
    /// </summary>
    internal static class ServerHub
    {
        // Authority lives on the server (the headless one in practice): it is the one that sees
        // everyone and never changes scenes, so its saves do not race anyone's.

        private static bool _active;
        private static float _graceRemaining;
        private static float _saveTimer;
        private static float _sampleTimer;
        private static float _recapTimer;
        // Weekly recap delivery state. The webhook is async and can take its time:
        // never record a recap as posted until Discord has actually accepted it
        private const long RecapRetrySeconds = 900;
        private static bool _recapInFlight;
        private static long _recapSentAt;
        private static long _recapRetryAt;
        /// <summary>
        /// Written by the webhook callback, which may run off the main thread; CollectRecap reads
        /// and clears it on the main thread, so the send flag and timestamps are only ever touched
        /// there.
        /// </summary>
        private static volatile int _recapArrived; // 0 pending, 1 ok, -1 failed; read on the main thread
        private const float SampleInterval = 5f;
        private const float AutoSaveInterval = 120f;
        private const float RecapCheckInterval = 60f;
        private const int MaxRecentDeaths = 200;
        // A player leaving a biome and coming back within this window is the same visit,
        // not a fresh discovery each time (boss portals were producing repeats)
        private const long ReenterSeconds = 300;
        private static AccessTools.FieldRef<ZNet, Splatform.Platform> _steamPlatform;

        /// <summary>
        /// Unlocks are still recorded while this is false; only the public announcement, its
        /// occasions and the Discord post are skipped, so progress made during the grace window is
        /// kept but never announced.
        /// </summary>
        public static bool AnnouncementsLive => _active && SkaldStore.Loaded && _graceRemaining <= 0f;

        public static void Start()
        {
            // A second Start would subscribe OnWorldSaveFinished twice and reset state
            // mid-session.
            if (_active) return;
            _active = true;
            _graceRemaining = SkaldConfig.StartupGraceSeconds.Value;
            _saveTimer = AutoSaveInterval;
            _sampleTimer = SampleInterval;
            _recapTimer = RecapCheckInterval;
            // A recap still on its way from an earlier session answers into nothing (see CheckRecap).
            _recapInFlight = false;
            _recapArrived = 0;
            // -1 marks "no previous sample", so the first sample credits zero world time instead
            // of the whole clock value.
            _lastWorldTime = -1;
            KnownPeers.Clear();
            HeldPeers.Clear();
            MismatchPeers.Clear();
            SessionPeers.Clear();
            RecentDeaths.Clear();
            Announcer.Reset();
            Raids.Reset();
            LiveStatus.Start();
            ZNet.WorldSaveFinished += OnWorldSaveFinished;
        }

        public static void Stop()
        {
            if (!_active) return;
            _active = false;
            // Unsubscribing before the store unloads keeps a late world save from writing into an
            // unloaded store.
            ZNet.WorldSaveFinished -= OnWorldSaveFinished;
            Throttle.Reset();
            Net.SenderGuard.Reset();
            Announcements.Reset();
            Boards.Reset();
            Pinned.Reset();
            try { LiveStatus.Stop(); }
            catch (Exception e) { SkaldPlugin.Log.LogWarning("Could not mark the Discord status offline: " + e.Message); }
            if (SkaldStore.Loaded)
            {
                // Marked seeded on shutdown so the next start treats the world as already known.
                SkaldStore.World.Seeded = true;
                SkaldStore.Save(force: true);
            }
            // Unload runs after the forced save; reversing them would lose everything since the
            // last autosave.
            SkaldStore.Unload();
            HealthLog.Reset();
            WorldCensus.Reset();
            Announcer.Reset();
        }

        /// <summary>
        /// Piggybacks on the game's own save, so Skald's file is written alongside the world and
        /// does not trail it by up to an autosave interval.
        /// </summary>
        private static void OnWorldSaveFinished()
        {
            SkaldStore.World.Seeded = true;
            SkaldStore.MarkDirty();
            SkaldStore.Save(force: false);
        }

        // Called every frame while the game is running. Cheap until something actually needs doing.
        public static void Tick(float dt)
        {
            if (!_active) return;

            if (!SkaldStore.Loaded)
            {
                // A failed load is not retried every frame; the store stays unloaded and nothing
                // further runs.
                if (SkaldStore.Failed) return;
                var result = SkaldStore.TryLoad();
                // Anything but a completed load returns and is tried again next frame; all work
                // below needs the loaded store.
                if (result != LoadResult.Loaded) return;
                OnStateLoaded();
            }

            // The grace countdown only starts once state is loaded, since OnStateLoaded resets it.
            if (_graceRemaining > 0f)
            {
                _graceRemaining -= dt;
                if (_graceRemaining <= 0f)
                {
                    SkaldStore.World.Seeded = true;
                    SkaldStore.MarkDirty();
                    SkaldPlugin.Log.LogInfo("Skald startup grace over; announcements live.");
                }
            }

            // Sampling is timer-driven rather than per frame; SamplePeers is given the fixed
            // interval, not the real elapsed time, so each sample credits exactly 5 seconds of
            // playtime.
            _sampleTimer -= dt;
            if (_sampleTimer <= 0f)
            {
                if (SkaldConfig.AchievementsEnabled.Value) SyncGlobalKeys();
                SamplePeers(SampleInterval);
                _sampleTimer = SampleInterval;
            }

            WorldCensus.Tick(dt);
            LiveStatus.Tick(dt);
            Announcements.Tick(dt);
            Boards.Tick(dt);

            // Collected every frame so a confirmed delivery is recorded promptly, while sending is
            // checked only once a minute.
            if (SkaldStore.Loaded) CollectRecap();
            _recapTimer -= dt;
            if (_recapTimer <= 0f)
            {
                _recapTimer = RecapCheckInterval;
                // CheckRecap may start a send; CollectRecap picks up its result on a later frame.
                CheckRecap();
            }

            _saveTimer -= dt;
            // Non-forced saves go through the store's own dirty check, so an idle world does not
            // rewrite the file every two minutes.
            if (_saveTimer <= 0f)
            {
                _saveTimer = AutoSaveInterval;
                SkaldStore.Save(force: false);
            }
        }

        private static void OnStateLoaded()
        {
            // Grace restarts from load time, not Start, so a slow load does not eat into it.
            _graceRemaining = SkaldConfig.StartupGraceSeconds.Value;
            // Zero makes the first sample run on the next tick.
            _sampleTimer = 0f;
            _lastWorldTime = -1;
            AchievementCatalog.Use(CatalogFile.Load());
            MessagesFile.Load();
            Announcements.Load();
            Guide.Write();
            WorldCensus.Reset();
            // Must follow loading the catalog, since it walks AchievementCatalog.All to find each
            // biome's first opener.
            BackfillFirstBiomes();
            // First run in an existing world: start the recap clock now, so the first recap
            // summarises the coming week instead of trying to cover the whole run.
            var now = Now();
            // Initialize returns true only when it changed the world, so the store is marked dirty
            // only then.
            if (Recap.Initialize(SkaldStore.World, SkaldStore.Players.Values, now))
                SkaldStore.MarkDirty();
            HealthLog.TryInit();
        }

        // Prefer the biome of the generator's sector at this position; fall back to the
        // generator's plain biome lookup when there is none.
        public static int PlayerBiome(WorldGenerator generator, Vector3 pos)
        {
            try
            {
                var sector = generator.GetBiomeSector(pos, false);
                if (sector != null && sector.BiomeType != null)
                    return (int)sector.BiomeType.Biome;
            }
            catch (Exception) { }
            // Also the path when the sector lookup throws.
            return (int)generator.GetBiome(pos);
        }

        private static void BiomeSeen(PlayerRecord rec, long peerUid, int biome)
        {
            var evt = new Occasion { Player = rec.Name, PeerUid = peerUid, Biome = BiomeName(biome) };
            // HashSet.Add returns false on a repeat, so first-biome fires once per character for
            // good.
            if (rec.Biomes.Add(biome))
            {
                SkaldStore.MarkDirty();
                Announcements.FireAll("firstbiome", evt, evt.Biome);
            }

            int prior;
            bool known = CurrentBiome.TryGetValue(peerUid, out prior);
            // Updated before the early returns so the next sample compares against this one.
            CurrentBiome[peerUid] = biome;
            // Staying put, and joining without a known prior spot, are neither travel
            if (prior == biome && known) return;

            bool announce = Announcements.Listening("biome");
            if (!known)
            {
                if (announce) SkaldPlugin.Log.LogInfo(rec.Name + " is in " + evt.Biome +
                    " (joined or spawned there, so not counted as walking in).");
                return;
            }

            Dictionary<int, long> visits;
            if (!Entered.TryGetValue(peerUid, out visits))
            {
                visits = new Dictionary<int, long>();
                Entered[peerUid] = visits;
            }
            var now = Now();
            // Example: leaving a biome and returning 200 seconds later is under the 300-second
            // window, so it is logged but not announced; at 301 seconds it counts again.
            bool bounce = visits.TryGetValue(biome, out var last) && now - last < ReenterSeconds;
            // The entry time is refreshed even on a bounce, so repeated bouncing keeps extending
            // the window.
            visits[biome] = now;
            if (announce) SkaldPlugin.Log.LogInfo(rec.Name + " walked from " + BiomeName(prior) +
                " into " + evt.Biome + (bounce ? ", but was there under " + (ReenterSeconds / 60) + " minutes ago, so it doesn't count." : "."));
            if (!bounce) Announcements.FireAll("biome", evt, evt.Biome);
        }

        public static void CountKill(PlayerRecord rec, string gameName)
        {
            string name = Guide.Short(gameName);
            // A name that cleans to nothing would become an empty key, so it is dropped.
            if (name.Length == 0) return;
            // Caps distinct creature kinds at 300; kinds already counted keep rising past the cap,
            // new ones are ignored.
            if (!rec.Kills.TryGetValue(name, out var have) && rec.Kills.Count >= 300) return;
            rec.Kills[name] = have + 1;
            SkaldStore.MarkDirty();
        }

        public static string BiomeName(int biome)
        {
            // An int cast to an enum never throws; an undefined value prints as its number through
            // ToString.
            try { return ((Heightmap.Biome)biome).ToString(); }
            catch (Exception) { return biome.ToString(); }
        }

        // A biome is open to everyone from the moment anyone reaches it, and the first unlock
        // comes in batches — so who opened it has to be looked up, not remembered in the order
        // the test found it. Fill whatever was never recorded, earliest unlock wins ties.
        private static void BackfillFirstBiomes()
        {
            foreach (Achievement a in AchievementCatalog.All)
            {
                // Entries already present are never overwritten; only gaps are filled.
                if (a.BiomeId == 0 || SkaldStore.World.FirstBiome.ContainsKey(a.BiomeId)) continue;
                PlayerRecord first = SkaldStore.Players.Values
                    .Where(p => p.Unlocked.Contains(a.Id))
                    .OrderBy(p => p.UnlockTimes.TryGetValue(a.Id, out var t) ? t : long.MaxValue)
                    .FirstOrDefault();
                if (first == null) continue;
                SkaldStore.World.FirstBiome[a.BiomeId] = first.Name;
                SkaldStore.MarkDirty();
            }
        }

        // ---- Sampling ---------------------------------------------------------------------

        private static double _lastWorldTime = -1;
        // Upper bound on credited streak time per sample = the day length in use right now
        public static double DayLength()
        {
            try
            {
                var env = EnvMan.instance;
                // Zero or negative day lengths are ignored, so the cap below never becomes zero.
                if (env != null && env.m_dayLengthSec > 0) return env.m_dayLengthSec;
            }
            catch (Exception) { }
            return 1800.0; // EnvMan's default, used before the client has received the env setup
        }

        // Skald peers we have already tied to a character, so we log that once, not every 5 seconds
        private static readonly HashSet<long> KnownPeers = new HashSet<long>();
        // Skald peers whose character had not spawned when we asked, so we held their stats
        private static readonly HashSet<long> HeldPeers = new HashSet<long>();
        // Peers whose reported player ID disagreed with their character's, reported once each
        private static readonly HashSet<long> MismatchPeers = new HashSet<long>();
        // Peers already greeted on this connection
        private static readonly HashSet<long> SessionPeers = new HashSet<long>();

        // Recent player deaths, kept in memory so DeathsNear can answer without a file read
        private sealed class DeathSpot
        {
            public long Time;
            public string Name;
            public Vector3 Pos;
        }
        private static readonly List<DeathSpot> RecentDeaths = new List<DeathSpot>();

        // Where each speaking player currently is, by biome
        private static readonly Dictionary<long, int> CurrentBiome = new Dictionary<long, int>();

        // When each peer entered each biome, so walking in, out and back in is one visit, not several
        private static readonly Dictionary<long, Dictionary<int, long>> Entered =
            new Dictionary<long, Dictionary<int, long>>();

        private static void SamplePeers(float elapsed)
        {
            var znet = ZNet.instance;
            if (znet == null) return;

            List<ZNetPeer> peers;
            try { peers = znet.GetConnectedPeers(); } catch (Exception) { return; }
            if (peers == null) return;

            // How much world time passed since the last sample, so measured play stays within
            // one day's length per real second however fast the world runs
            var dayLength = DayLength();
            var worldTime = znet.GetTimeSeconds();
            // Clamped to [0, day length]: a clock that went back gives 0, and a big jump (e.g.
            // after sleeping) credits at most one day; with 1800-second days, a 5000-second jump
            // counts as 1800.
            var worldElapsed = _lastWorldTime >= 0
                ? Math.Min(Math.Max(0.0, worldTime - _lastWorldTime), dayLength)
                : 0.0;
            _lastWorldTime = worldTime;

            var now = Now();
            var worldGenerator = WorldGenerator.instance;
            // Everyone connected right now, by their network id: anything held
            // below that is on nobody's account is cleaned out by the end of the loop
            var connected = new HashSet<long>();
            foreach (var peer in peers)
            {
                // Peers still handshaking are left out of the connected set and so are cleared
                // from the tracking sets below.
                if (peer == null || !peer.IsReady()) continue;
                connected.Add(peer.m_uid);

                // The record id is the character's playerID, never the peer UID, because clients
                // differ in what they report. No character yet:
                // skip this peer this pass; their record simply starts the moment they spawn.
                var charId = ResolveCharacterId(peer);
                if (charId == 0) continue;

                // GetOrCreate is keyed by the character id; the peer name is only the name used
                // when a record is created.
                var rec = SkaldStore.GetOrCreate(charId, SafeText.Clean(peer.m_playerName, 40));
                // OnArrived runs before LastSeen is set so it can still see how long the player
                // was away; reversing these would make every arrival look like a return after zero
                // time.
                if (SessionPeers.Add(peer.m_uid)) OnArrived(rec, peer.m_uid, now);
                rec.LastSeen = now;
                // Playtime is credited in whole sample intervals, so up to 5 seconds of a session
                // can be missed at either end.
                rec.PlaytimeSeconds += elapsed;
                SkaldStore.MarkDirty();

                if (SkaldConfig.StreaksEnabled.Value)
                {
                    var burst = Streaks.Advance(rec, worldElapsed, dayLength);
                    if (burst != null && AnnouncementsLive) Announcer.Public(burst);
                }

                if (worldGenerator != null && peer.m_refPos.sqrMagnitude > 1f)
                {
                    // A position at the origin is a player still loading, so it is skipped
                    try
                    {
                        var biome = PlayerBiome(worldGenerator, peer.m_refPos);
                        if (biome != 0) BiomeSeen(rec, peer.m_uid, biome);
                    }
                    catch (Exception) { /* world not ready yet; skip this sample */ }
                }

                if (SkaldConfig.AchievementsEnabled.Value) Evaluate(rec, peer.m_uid);
            }

            // All per-connection memory is pruned to who is here now; a reconnecting player is
            // greeted, logged and tracked as new.
            Announcer.Retain(connected);
            // Arrivals are only ever announced once per connection
            SessionPeers.RemoveWhere(uid => !connected.Contains(uid));
            // Tracking is logged again on the next connection
            KnownPeers.RemoveWhere(uid => !connected.Contains(uid));
            // A position we can no longer be sure of is not a position
            foreach (var gone in CurrentBiome.Keys.Where(uid => !connected.Contains(uid)).ToList())
            {
                CurrentBiome.Remove(gone);
                Entered.Remove(gone);
            }
            // So each waiting for a spawn does not hold its connection's storage forever
            HeldPeers.RemoveWhere(uid => !connected.Contains(uid));
            MismatchPeers.RemoveWhere(uid => !connected.Contains(uid));
            Net.SenderGuard.Forget(connected);
        }

        // Someone arrived. What they see depends on whether the world remembered them.
        private static void OnArrived(PlayerRecord rec, long peerUid, long now)
        {
            // Returns.Check runs only while announcements are live; during the grace window
            // returning players get no welcome.
            if (SkaldConfig.ReturnMessages.Value && AnnouncementsLive)
            {
                string welcome = Returns.Check(rec, now, SkaldConfig.ReturnAfterDays.Value);
                if (welcome != null) Announcer.Public(welcome);
            }

            // Join occasions; a first-ever visit has its own
            Announcements.FireAll(
                rec.LastSeen <= 0 ? "firstjoin" : "join",
                Occasion.For(rec.Name, peerUid), null);

            if (!SkaldConfig.WhileYouWereAway.Value) return;
            if (rec.LastSeen <= 0) return; // first ever visit: nothing has been missed yet
            // Example: with CatchupMinHours at 12, a player gone for 11 hours gets nothing; 13
            // hours gets the catch-up privately.
            if (now - rec.LastSeen < SkaldConfig.CatchupMinHours.Value * 3600f) return;

            var lines = Catchup.Build(rec, SkaldStore.World, SkaldStore.Players.Values,
                                      rec.LastSeen, now, DayLength());
            foreach (var line in lines) Announcer.Private(peerUid, line);
        }

        // ---- RPC handlers -----------------------------------------------------------------

        public static void OnPanelRequest(long sender, ZPackage pkg)
        {
            if (!_active || !SkaldStore.Loaded) return;
            // At most one panel request per half second per sender.
            if (!Throttle.Allow(sender, "panel", 0.5f)) return;
            try
            {
                // The leading int is the protocol version; any other version is dropped without a
                // reply.
                if (pkg.ReadInt() != Net.Protocol.Version) return;
                var sections = Panel.Build(RecordForSender(sender), DayLength(), IsAdminSender(sender));
                var reply = new ZPackage();
                reply.Write(Net.Protocol.Version);
                reply.Write(sections.Count);
                foreach (var s in sections) { reply.Write(s.Topic); reply.Write(s.Body); }
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Net.Protocol.RpcPanelData, reply);
            }
            catch (Exception e) { SkaldPlugin.Log.LogError("Could not build the Skald panel: " + e.Message); }
        }

        // The !world answer: the latest census against the one from a week ago, or a request
        // for a fresh count when none exists yet.
        public static List<string> WorldReport()
        {
            if (WorldCensus.Latest == null)
            {
                WorldCensus.RequestNow();
                return new List<string> { "Counting the world now. Ask again in a moment." };
            }
            var baseline = HealthLog.Ready
                ? HealthLog.CensusAt(Now() - 7 * 24 * 3600L) : null;
            return WorldCensus.Report(WorldCensus.Latest, baseline, "this week");
        }

        public static void OnHello(long sender, ZPackage pkg)
        {
            if (!_active) return;
            if (!Throttle.Allow(sender, "hello", 2f)) return;
            try
            {
                var protocol = pkg.ReadInt();
                var version = pkg.ReadString();
                // The client-reported id is read only to move past it; identity comes from the
                // session.
                pkg.ReadLong();
                var name = SafeText.Clean(pkg.ReadString(), 40);
                // The version check comes after the whole hello has been read, so the rejection
                // log can name the sender.
                if (protocol != Net.Protocol.Version)
                {
                    SkaldPlugin.Log.LogWarning("Rejecting Skald handshake from " + name + ": protocol v" +
                        protocol + ", server speaks v" + Net.Protocol.Version +
                        ". They need the same Skald version as the server.");
                    return;
                }
                // Marked only after the protocol matches; a mismatched client gets no ack.
                Announcer.MarkModded(sender);
                var ack = new ZPackage();
                ack.Write(Net.Protocol.Version);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Net.Protocol.RpcAck, ack);
                SkaldPlugin.Log.LogInfo("Skald handshake with " + name + " (mod " + version + ").");
            }
            catch (Exception e) { SkaldPlugin.Log.LogError("Bad Skald hello: " + e.Message); }
        }

        public static void OnReport(long sender, ZPackage pkg)
        {
            if (!_active) return;
            if (!SkaldConfig.AchievementsEnabled.Value) return;
            if (!SkaldStore.Loaded) return;
            if (!Throttle.Allow(sender, "report", 2f)) return;
            try
            {
                if (pkg.ReadInt() != Net.Protocol.Version) return;
                var claimedId = pkg.ReadLong();
                var name = pkg.ReadString();
                int n = pkg.ReadInt();
                // More entries than the game has stat types means a malformed report, so the whole
                // report is dropped.
                if (n < 0 || n > PlayerStatTypeCount()) return;

                var playerId = ResolvePlayerId(sender, claimedId);
                if (playerId == 0) return;   // no character to tie the stats to

                // Name from the session, not the report: a client can name itself anything
                var peerName = ResolvePeerName(sender);
                if (string.IsNullOrEmpty(peerName)) peerName = SafeText.Clean(name, 40);
                var rec = SkaldStore.GetOrCreate(playerId, peerName);

                // First report from this player: whatever the game has counted so far
                // happened before the mod or its server existed, so record it as the
                // starting point instead of announcing it.
                bool baseline = !rec.Baselined && n > 0;
                int statTypeCount = PlayerStatTypeCount();
                for (int i = 0; i < n; i++)
                {
                    int idx = pkg.ReadInt();
                    float val = pkg.ReadSingle();
                    // Bad indexes and non-finite values are skipped one by one rather than failing
                    // the report.
                    if (idx < 0 || idx >= statTypeCount) continue;
                    if (float.IsNaN(val) || float.IsInfinity(val)) continue;
                    // Totals are overwritten, not added: clients send cumulative counts.
                    rec.Totals[idx] = val;
                    if (baseline) rec.Baseline[idx] = val;
                }

                // Optional trailing field: map exploration percent (older clients omit it).
                // Takes the highest ever seen.
                if (pkg.GetPos() < pkg.Size())
                {
                    float explored = pkg.ReadSingle();
                    if (!float.IsNaN(explored) && explored >= 0f && explored <= 100f
                        && explored > rec.ExploredPercent)
                        rec.ExploredPercent = explored;
                }

                SkaldStore.MarkDirty();
                if (baseline)
                {
                    rec.Baselined = true;
                    SkaldPlugin.Log.LogInfo("Baselined " + peerName + " at " + n + " stat(s); achievements count progress from here.");
                    // Saved straight away so a crash cannot lose the baseline and let old progress
                    // be announced later.
                    SkaldStore.Save(force: false);
                }
                Evaluate(rec, sender);
            }
            catch (Exception e) { SkaldPlugin.Log.LogError("Bad Skald report: " + e.Message); }
        }

        // ---- Death announcements and nemeses ---------------------------------------------

        public static void OnDeath(long sender, ZPackage pkg)
        {
            if (!_active) return;
            if (!SkaldConfig.DeathAnnouncements.Value) return;
            // One death per sender every 10 seconds; extras are dropped, not queued.
            if (!Throttle.Allow(sender, "death", 10f)) return;
            try
            {
                if (pkg.ReadInt() != Net.Protocol.Version) return;
                int hitType = pkg.ReadInt();
                var killerName = SafeText.Clean(pkg.ReadString(), 40);
                var killerKey = SafeText.Clean(pkg.ReadString(), 60);

                // Name from the session rather than the report
                var name = ResolvePeerName(sender);
                if (string.IsNullOrEmpty(name)) return;

                var cause = HitData.HitType.Undefined;
                // HitType is byte-backed; the range check keeps the cast from wrapping, e.g. 257
                // would otherwise become 1.
                if (hitType >= 0 && hitType <= byte.MaxValue && Enum.IsDefined(typeof(HitData.HitType), (byte)hitType))
                    cause = (HitData.HitType)(byte)hitType;

                // For a player kill, key the grudge by who the victim says did it.
                if (cause == HitData.HitType.PlayerHit && killerName.Length > 0)
                    killerKey = Nemesis.PlayerKey(killerName);

                var now = Now();
                var message = DeathMessages.Pick(cause, name, killerName, killerKey);
                var notes = new List<string>();

                // Without loaded state the death is still announced but not counted.
                var rec = SkaldStore.Loaded ? RecordForSender(sender) : null;
                if (rec != null)
                {
                    rec.DeathCount++;
                    rec.DeathsByCause.TryGetValue((int)cause, out var causeTotal);
                    rec.DeathsByCause[(int)cause] = causeTotal + 1;
                    SkaldStore.World.AddDeath(new DeathEvent
                    {
                        Time = now, PlayerId = rec.PlayerId,
                        HitType = (int)cause, KillerKey = killerKey, KillerName = killerName
                    });

                    if (SkaldConfig.StreaksEnabled.Value)
                    {
                        // Ending the streak happens even when the broken length is too short to
                        // mention.
                        int broken = Streaks.End(rec, DayLength());
                        if (broken >= SkaldConfig.StreakEndMentionDays.Value)
                            message += " That ends a " + broken + "-day streak.";
                    }

                    if (SkaldConfig.NemesisEnabled.Value)
                    {
                        // The victim's feat, and the killer's only when the killer is another
                        // player on this server.
                        string victimFeat = Nemesis.OnDeath(rec, killerKey, killerName,
                                                            SkaldConfig.NemesisThreshold.Value);
                        if (victimFeat != null) notes.Add(victimFeat);
                        if (cause == HitData.HitType.PlayerHit)
                        {
                            PlayerRecord killer = FindExact(killerName);
                            // A self-kill must not credit the victim as their own killer.
                            if (killer != null && !ReferenceEquals(killer, rec))
                            {
                                string killerFeat = Nemesis.OnKill(killer, Nemesis.PlayerKey(name), name);
                                if (killerFeat != null) notes.Add(killerFeat);
                            }
                        }
                    }
                    SkaldStore.MarkDirty();
                    SkaldStore.Save(force: false);
                }
                Boards.DeathsChanged();

                Announcements.FireAll("death",
                                      new Occasion { Player = name, PeerUid = sender, Killer = killerName }, null);

                // Remember where from, so DeathsNear can say who else died around a spot.
                RecentDeaths.Add(new DeathSpot { Time = now, Name = name, Pos = PositionOf(sender) });
                // Oldest first: beyond 200 entries the earliest death is dropped.
                if (RecentDeaths.Count > MaxRecentDeaths) RecentDeaths.RemoveAt(0);

                Announcer.Public(message);
                foreach (string note in notes) Announcer.Public(note);
                if (SkaldConfig.DeathsToDiscord.Value)
                {
                    DiscordNotifier.Alert(AlertLevel.Info, "Death", message);
                    foreach (string note in notes) DiscordNotifier.Alert(AlertLevel.Info, "Grudge", note);
                }
            }
            catch (Exception e) { SkaldPlugin.Log.LogError("Bad Skald death report: " + e.Message); }
        }

        public static void OnKill(long sender, ZPackage pkg)
        {
            if (!_active || !SkaldStore.Loaded) return;
            // Kills use a burst allowance rather than a fixed gap, since several can land
            // together.
            if (!Throttle.Burst(sender, "kill", 20, 4)) return;
            try
            {
                if (pkg.ReadInt() != Net.Protocol.Version) return;
                var gameName = SafeText.Clean(pkg.ReadString(), 60);
                var name = SafeText.Clean(pkg.ReadString(), 40);

                var rec = RecordForSender(sender);
                if (rec == null) return;

                CountKill(rec, gameName);
                if (SkaldConfig.AchievementsEnabled.Value) Evaluate(rec, sender);

                if (!SkaldConfig.NemesisEnabled.Value) return;

                var note = Nemesis.OnKill(rec, gameName, name);
                // Only a kill that produced a grudge note forces a save; plain counts wait for the
                // autosave.
                if (note == null) return;
                SkaldStore.Save(force: false);
                Announcer.Public(note);
            }
            catch (Exception e) { SkaldPlugin.Log.LogError("Bad Skald kill report: " + e.Message); }
        }

        // ---- Globals and any missed events -----------------------------------------------

        // The world's global keys are polled each sample; any new one is recorded and the
        // world achievements are checked again.
        private static void SyncGlobalKeys()
        {
            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null) return;
            List<string> keys;
            try { keys = zoneSystem.GetGlobalKeys(); } catch (Exception) { return; }
            if (keys == null) return;
            foreach (string key in keys)
                OnGlobalKey(key);
        }

        public static void OnGlobalKey(string key)
        {
            if (!_active) return;
            if (!SkaldConfig.AchievementsEnabled.Value) return;
            if (string.IsNullOrEmpty(key)) return;
            if (!SkaldStore.Loaded) return;

            // A key already recorded stops here, so polling every sample does not re-evaluate
            // world achievements.
            if (!SkaldStore.World.GlobalKeys.Add(key)) return;
            SkaldStore.MarkDirty();
            EvaluateWorld();
        }

        private static void Evaluate(PlayerRecord rec, long peerUid)
        {
            bool any = false;
            var now = Now();
            foreach (var a in AchievementCatalog.All)
            {
                if (a.Scope != AchievementScope.Player) continue;
                // Unlocks are permanent; a passed test is never re-checked or re-announced.
                if (rec.Unlocked.Contains(a.Id)) continue;

                bool hit;
                try { hit = a.PlayerTest(rec); }
                catch (Exception) { continue; }
                if (!hit) continue;

                rec.Unlocked.Add(a.Id);
                rec.UnlockTimes[a.Id] = now;
                SkaldStore.MarkDirty();
                any = true;

                bool firstOpener = false;
                if (a.BiomeId != 0 && !SkaldStore.World.FirstBiome.ContainsKey(a.BiomeId))
                {
                    // The first opener is recorded even during the grace window, but the
                    // first-to-reach mention only goes with a live announcement.
                    SkaldStore.World.FirstBiome[a.BiomeId] = rec.Name;
                    firstOpener = SkaldConfig.FirstToReach.Value;
                }

                if (!AnnouncementsLive) continue;
                Announcer.PlayerUnlock(rec.Name, a, firstOpener);
                // Occasions for this achievement are keyed by its id
                Announcements.FireAll("achievement",
                                      new Occasion { Player = rec.Name, PeerUid = peerUid, Detail = a.Title }, a.Id);
                DiscordNotifier.Achievement(rec.Name, a);
            }

            // One save per evaluation, however many unlocks it produced.
            if (any) SkaldStore.Save(force: false);
        }

        private static void EvaluateWorld()
        {
            var world = SkaldStore.World;
            bool any = false;
            var now = Now();
            foreach (var a in AchievementCatalog.All)
            {
                if (a.Scope != AchievementScope.World) continue;
                if (world.Unlocked.Contains(a.Id)) continue;

                bool hit;
                try { hit = a.WorldTest(world); }
                catch (Exception) { continue; }
                if (!hit) continue;

                world.Unlocked.Add(a.Id);
                world.UnlockTimes[a.Id] = now;
                SkaldStore.MarkDirty();
                any = true;

                if (!AnnouncementsLive) continue;
                Announcer.WorldUnlock(a);
                DiscordNotifier.Achievement(null, a);
            }

            if (any) SkaldStore.Save(force: false);
        }

        // ---- Weekly recap -----------------------------------------------------------------

        private static void CheckRecap()
        {
            if (!SkaldConfig.WeeklyRecap.Value) return;
            if (!SkaldStore.Loaded) return;

            var world = SkaldStore.World;
            // Due-ness uses local wall-clock time, while stored stamps are UTC seconds.
            if (!Recap.IsDue(world.LastRecap, DateTime.Now, SkaldConfig.RecapDay.Value, SkaldConfig.RecapHour.Value))
                return;

            var now = Now();
            if (!DiscordNotifier.Configured)
            {
                // Nothing to post to, so there is nothing to miss later either
                Recap.MarkPosted(world, SkaldStore.Players.Values, now);
                SkaldStore.MarkDirty();
                SkaldStore.Save(force: true);
                return;
            }
            // Wait for the previous recap's answer, and for the retry gap after a failure
            if (_recapInFlight || now < _recapRetryAt) return;

            _recapInFlight = true;
            // The send time, not the confirmation time, becomes LastRecap, so events during the
            // wait count toward next week.
            _recapSentAt = now;
            string message = BuildRecap(world.LastRecap, now, false);
            // An answer that comes after this world's store was unloaded is not this world's.
            DiscordNotifier.Alert(AlertLevel.Info, "Weekly recap", message,
                ok => { if (world == SkaldStore.World) _recapArrived = ok ? 1 : -1; });
        }

        // Advance LastRecap only on confirmed delivery; a failed post is tried again after a gap
        // instead of silently dropping the whole week.
        private static void CollectRecap()
        {
            int arrived = _recapArrived;
            if (arrived == 0) return;
            _recapArrived = 0;
            _recapInFlight = false;

            if (arrived > 0)
            {
                // A success is marked posted only here, after Discord confirmed it.
                Recap.MarkPosted(SkaldStore.World, SkaldStore.Players.Values, _recapSentAt);
                SkaldStore.MarkDirty();
                SkaldStore.Save(force: true);
                SkaldPlugin.Log.LogInfo("Posted the weekly recap.");
            }
            else
            {
                // Example: a failure at time T means CheckRecap, running each minute, resends at
                // T+900 or just after.
                _recapRetryAt = Now() + RecapRetrySeconds;
                SkaldPlugin.Log.LogWarning("The weekly recap didn't reach Discord. Trying again in " +
                    (RecapRetrySeconds / 60) + " minutes.");
            }
        }

        // Preview is allowed to look at an unfinished week; it does not move anything either way
        public static List<string> RecapPreview()
        {
            var now = Now();
            // With no recap yet, the preview covers the past 7 days.
            var since = SkaldStore.World.LastRecap > 0 ? SkaldStore.World.LastRecap : now - 7 * 24 * 3600L;
            string message = BuildRecap(since, now, preview: true);
            var reply = new List<string>();
            if (DiscordNotifier.Configured)
            {
                // The preview does not wait for the webhook's answer and changes no recap state.
                DiscordNotifier.Alert(AlertLevel.Info, "Weekly recap (preview)", message);
                reply.Add("Posted this week's recap so far to Discord. Here it is:");
            }
            else reply.Add("No Discord webhook is set, so here is the recap so far:");
            foreach (string line in message.Split('\n'))
            {
                // Markdown bold markers are stripped for in-game lines; blank lines are dropped.
                string clean = line.Replace("**", "").Trim();
                if (clean.Length > 0) reply.Add(clean);
            }
            return reply;
        }

        private static string BuildRecap(long since, long now, bool preview)
        {
            HealthSummary health = HealthLog.Ready
                ? HealthLog.Summarize(since, SkaldConfig.ObjectAlertCount.Value,
                                      Watchdog.LastZdos, Watchdog.LastProcessMb)
                : null;
            var message = Recap.Build(SkaldStore.World, SkaldStore.Players.Values, health,
                                      since, now, DayLength(),
                                      SkaldConfig.ObjectAlertCount.Value,
                                      SkaldConfig.MemoryWarnMb.Value, preview);
            if (WorldCensus.Latest != null)
            {
                // The census at the start of the period is the baseline; without the log the
                // report has nothing to compare against.
                var then = HealthLog.Ready ? HealthLog.CensusAt(since) : null;
                var report = WorldCensus.Report(WorldCensus.Latest, then, "this week");
                message = message + "\n\n**What the world is made of**\n" + string.Join("\n", report);
            }
            return message;
        }

        // ---- Admin ------------------------------------------------------------------------

        // Map a network sender to the persistent character record on this server.
        public static PlayerRecord RecordForSender(long sender)
        {
            var znet = ZNet.instance;
            if (znet == null || !SkaldStore.Loaded) return null;
            // A known peer with no spawned character yields null rather than a placeholder record.
            var peer = znet.GetPeer(sender);
            if (peer != null)
            {
                var charId = ResolveCharacterId(peer);
                if (charId != 0) return SkaldStore.GetOrCreate(charId, SafeText.Clean(peer.m_playerName, 40));
                return null;
            }
            // Single-player: the "server" is the local client itself
            if (!znet.IsDedicated() && Player.m_localPlayer != null)
            {
                var charId = Player.m_localPlayer.GetPlayerID();
                if (charId != 0)
                    return SkaldStore.GetOrCreate(charId, SafeText.Clean(Player.m_localPlayer.GetPlayerName(), 40));
                return null;
            }
            return null;
        }

        public static bool IsAdminSender(long sender)
        {
            var znet = ZNet.instance;
            if (znet == null) return false;
            var peer = znet.GetPeer(sender);
            // On a dedicated server an unknown sender is never admin.
            if (peer == null) return !znet.IsDedicated(); // single-player local: the host is us
            // Anything that throws while reading the host name counts as not admin.
            try { return peer.m_socket != null && znet.IsAdmin(peer.m_socket.GetHostName()); }
            catch (Exception) { return false; }
        }

        // Called once when a !recap request is refused, to put the *cause* in the log:
        // the ID the game holds for the sender next to the list it is being compared
        // against (see AdminHelp for why this exists at all)
        public static List<string> AdminDiagnosis(long sender)
        {
            var znet = ZNet.instance;
            var peer = znet != null ? znet.GetPeer(sender) : null;
            // With no peer or socket the refusal is logged nowhere and the caller gets an empty
            // list.
            if (peer == null || peer.m_socket == null) return new List<string>();

            string held;
            try { held = peer.m_socket.GetHostName(); }
            catch (Exception) { return new List<string>(); }

            IList<string> list = null;
            try { list = znet.GetAdminList(); } catch (Exception) { }

            // Plain file name used in the message if the save path cannot be found.
            string path = "adminlist.txt";
            try { path = Utils.GetSaveDataPath(FileHelpers.FileSource.Local) + "/adminlist.txt"; }
            catch (Exception) { }

            string parsed = CanonicalAdminId(held);
            AdminListProblem problem = AdminHelp.Diagnose(held, parsed, list);
            SkaldPlugin.Log.LogWarning("Refused !recap for " + peer.m_playerName + ": connection ID '" + held +
                "' is not in " + path + " (" + (list != null ? list.Count : 0) +
                " entries loaded). Diagnosis: " + problem + ".");
            return AdminHelp.Explain(held, parsed, problem);
        }

        // How the game canonicalises a connection ID when it loads adminlist.txt. An ID that
        // does not parse is taken as one on the Steam platform; anything that throws gives null.
        private static string CanonicalAdminId(string hostName)
        {
            try
            {
                if (!Splatform.PlatformUserID.TryParse(hostName, out var id))
                {
                    // The field accessor is built once and cached.
                    if (_steamPlatform == null)
                        _steamPlatform = AccessTools.FieldRefAccess<ZNet, Splatform.Platform>("m_steamPlatform");
                    id = new Splatform.PlatformUserID(_steamPlatform(ZNet.instance), hostName);
                }
                string text = id.ToString();
                return string.IsNullOrEmpty(text) ? null : text;
            }
            catch (Exception) { return null; }
        }

        // Deaths recorded near a point since the given time, one entry per name with a count
        // when someone died there more than once.
        public static List<string> DeathsNear(Vector3 pos, float radius, long sinceUnix)
        {
            float r2 = radius * radius;
            return RecentDeaths
                .Where(d => d.Time >= sinceUnix && (d.Pos - pos).sqrMagnitude <= r2)
                .GroupBy(d => d.Name)
                .Select(g => g.Count() > 1 ? g.Key + " x" + g.Count() : g.Key)
                .ToList();
        }

        // The connected player standing nearest a position; in single-player, the local player
        public static string NearestPlayerName(Vector3 pos)
        {
            var znet = ZNet.instance;
            if (znet == null) return null;
            string best = null;
            float bestDist = float.MaxValue;
            foreach (ZNetPeer peer in znet.GetConnectedPeers())
            {
                // Peers at the origin are still loading and are skipped.
                if (peer == null || peer.m_refPos.sqrMagnitude < 1f) continue;
                float d = (peer.m_refPos - pos).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = SafeText.Clean(peer.m_playerName, 40); }
            }
            // The local player is the fallback only when no peer qualified.
            if (best == null && !znet.IsDedicated() && Player.m_localPlayer != null)
                best = SafeText.Clean(Player.m_localPlayer.GetPlayerName(), 40);
            return best;
        }

        // Where a sender is: their peer's reference position; single-player is the local player.
        private static Vector3 PositionOf(long sender)
        {
            var znet = ZNet.instance;
            var peer = znet != null ? znet.GetPeer(sender) : null;
            if (peer != null) return peer.m_refPos;
            // Without a peer or local player the death is filed at the origin.
            return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        }

        // Exact character-name lookup for the grudge system: a victim naming their killer must
        // be matched exactly, since a near-miss would plant a grudge in a stranger's record.
        private static PlayerRecord FindExact(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var rec in SkaldStore.Players.Values)
                if (string.Equals(rec.Name, name, StringComparison.OrdinalIgnoreCase)) return rec;
            return null;
        }

        // ---- Identity ---------------------------------------------------------------------

        // The character's player id (saved in its ZDO), falling back to the peer-level player id.
        private static long ResolveCharacterId(ZNetPeer peer)
        {
            long charId = 0;
            var zdoMan = ZDOMan.instance;
            if (zdoMan != null && peer.m_characterID != ZDOID.None)
            {
                var zdo = zdoMan.GetZDO(peer.m_characterID);
                // The character's own id is preferred over the peer's because it stays with the
                // character.
                if (zdo != null) charId = zdo.GetLong(ZDOVars.s_playerID, 0L);
            }
            if (charId == 0) charId = peer.m_playerID;

            // The tracking line is logged once per connection; KnownPeers is pruned on disconnect.
            if (charId != 0 && KnownPeers.Add(peer.m_uid))
                SkaldPlugin.Log.LogInfo("Tracking " + peer.m_playerName + " as character " + charId + ".");

            return charId;
        }

        // Report ids are untrusted: clients differ in what they send. Trust only the
        // character id the server already holds for the sender.
        private static long ResolvePlayerId(long sender, long claimedId)
        {
            var znet = ZNet.instance;
            if (znet == null) return 0;
            var peer = znet.GetPeer(sender);

            // Single-player: the sender is the local client itself
            if (peer == null)
            {
                // In single player the claimed id is taken as given, since there is no peer to
                // check it against.
                if (!znet.IsDedicated()) return claimedId;
                return 0;
            }

            long charId = ResolveCharacterId(peer);
            if (charId == 0)
            {
                // The hold is logged once per sender; the report itself is dropped and comes again
                // later.
                if (HeldPeers.Add(sender))
                    SkaldPlugin.Log.LogWarning("Holding stats from " + peer.m_playerName +
                        " until their character has spawned.");
                return 0;
            }
            // A claimed id of 0 is treated as "not sent" and is not reported as a mismatch.
            if (claimedId != 0 && claimedId != charId && MismatchPeers.Add(sender))
                SkaldPlugin.Log.LogWarning("Note: " + peer.m_playerName + " reported ID " + claimedId +
                    " but their character carries " + charId +
                    "; using the character's so all their progress stays on one profile.");
            return charId;
        }

        private static string ResolvePeerName(long peerId)
        {
            var znet = ZNet.instance;
            if (znet == null) return null;
            var peer = znet.GetPeer(peerId);
            if (peer != null && !string.IsNullOrEmpty(peer.m_playerName))
                return SafeText.Clean(peer.m_playerName, 40);
            // Single-player fallback: the local client is the sender
            if (!znet.IsDedicated() && Player.m_localPlayer != null)
                return SafeText.Clean(Player.m_localPlayer.GetPlayerName(), 40);
            return null;
        }

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static int _statCount = -1;
        private static int PlayerStatTypeCount()
        {
            // The enum's size is fixed for the process, so it is computed once and cached.
            if (_statCount < 0) _statCount = Enum.GetValues(typeof(PlayerStatType)).Length;
            return _statCount;
        }
    }
}
