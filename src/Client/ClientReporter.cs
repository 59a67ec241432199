/*
 * Reports the local player's lifetime stats and share of the world explored to the server, once
 * the server has answered a version handshake. Start arms the state. Tick, fed the frame delta,
 * sends hellos until OnAck accepts the server's reply, and after that sends a report on a
 * configured interval. Each report carries only the stats whose value moved since the last one
 * sent, tracked per stat in LastSent, plus the exploration figure when one is known; a report with
 * neither is skipped. Stop clears that memory and the exploration cache, so the next Start resends
 * every stat from scratch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Skald.Client
{
    /// <summary>
    /// Sends this player's own lifetime stat values and exploration to the server so it can
    /// evaluate trophies and show who reached what.
    ///
    /// Only values that changed since the last report are sent.
    /// </summary>
    internal static class ClientReporter
    {
        /// <summary>
        /// Keyed by the stat's integer value. Holds the value last written into a sent report, so
        /// an unchanged stat is left out of the next one.
        /// </summary>
        private static readonly Dictionary<int, float> LastSent = new Dictionary<int, float>();
        private static bool _active;
        private static bool _acked;
        private static int _helloAttempts;
        private static float _helloTimer;
        private static float _reportTimer;
        /// <summary>
        /// Hello timing: the first hello goes 3 seconds after ticking starts, and five more follow
        /// every 5 seconds, the sixth at 28 seconds. At 33 seconds the count is 6 and reporting
        /// switches off.
        /// </summary>
        private const int MaxHelloAttempts = 6;

        private static PlayerStatType[] _tracked;
        /// <summary>
        /// Starts at -1, so the first known exploration figure, being 0 or more, differs by at
        /// least the step and is sent.
        /// </summary>
        private static float _lastExplored = -1f;

        /// <summary>True once the server has acknowledged this client's handshake.</summary>
        public static bool Acked => _active && _acked;

        public static void Start()
        {
            _active = true;
            _acked = false;
            _helloAttempts = 0;
            _helloTimer = 3f;     // give the engine a moment to finish joining the world first
            _reportTimer = 0f;
            LastSent.Clear();
            // The stat list depends only on the enum, so it is built once and reused across
            // sessions.
            if (_tracked == null) _tracked = BuildTrackedStats();
        }

        public static void Stop()
        {
            _active = false;
            _acked = false;
            LastSent.Clear();
            _lastExplored = -1f;
            Exploration.Reset();
        }

        public static void Tick(float dt)
        {
            if (!_active) return;
            // No timer runs until a world, a local player and the routed RPC exist, so the
            // 3-second delay counts from when they all do.
            if (Game.instance == null || Player.m_localPlayer == null) return;
            if (ZRoutedRpc.instance == null) return;

            if (!_acked)
            {
                _helloTimer -= dt;
                if (_helloTimer <= 0f)
                {
                    if (_helloAttempts >= MaxHelloAttempts)
                    {
                        _active = false;   // a server without Skald: stop knocking
                        SkaldPlugin.Log.LogInfo("Server did not answer the Skald handshake; stat reporting off.");
                        return;
                    }
                    SendHello();
                    _helloAttempts++;
                    _helloTimer = 5f;
                }
                return;
            }

            _reportTimer -= dt;
            if (_reportTimer <= 0f)
            {
                // Rearmed before sending, so a tick that finds nothing changed still waits a full
                // interval before looking again.
                _reportTimer = SkaldConfig.ReportIntervalSeconds.Value;
                SendReport();
            }
        }

        public static void OnAck(long sender, ZPackage pkg)
        {
            // Once the handshake is over, later packets are ignored.
            if (_acked) return;
            if (!Net.SenderGuard.FromServer(sender)) return;
            int version = pkg.ReadInt();
            if (version != Net.Protocol.Version)
            {
                // Stop reporting rather than keep poking an incompatible server.
                _active = false;
                SkaldPlugin.Log.LogWarning("Skald protocol mismatch: server speaks v" + version + ", this client speaks v" + Net.Protocol.Version + ". Stat reporting off.");
                return;
            }
            _acked = true;
            // The first report follows 2 seconds after the ack rather than a full interval.
            _reportTimer = 2f;
            SkaldPlugin.Log.LogInfo("Server accepted the Skald handshake; reporting stats.");
        }

        private static void SendHello()
        {
            var profile = Game.instance.GetPlayerProfile();
            if (profile == null) return;
            var pkg = new ZPackage();
            pkg.Write(Net.Protocol.Version);
            // The hello layout is protocol version, plugin version, player ID, then name.
            pkg.Write(SkaldPlugin.PluginVersion);
            pkg.Write(profile.GetPlayerID());
            pkg.Write(profile.GetName() ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(Net.Protocol.RpcHello, pkg);
        }

        private static void SendReport()
        {
            var profile = Game.instance.GetPlayerProfile();
            if (profile == null) return;

            var changed = new List<KeyValuePair<int, float>>();
            if (StatReader.Available)
            {
                for (int i = 0; i < _tracked.Length; i++)
                {
                    var stat = _tracked[i];
                    float value = StatReader.Get(profile, stat);
                    // Zero and negative values are never sent, so a stat that has not started
                    // counting adds nothing to the packet.
                    if (value <= 0f) continue;
                    int key = (int)stat;
                    // Send only what changed since last time.
                    float last;
                    // With a tolerance of 0.0001, a stat going from 12 to 12.00005 is not resent,
                    // while 12 to 12.001 is.
                    if (!LastSent.TryGetValue(key, out last) || Math.Abs(last - value) >= 0.0001f)
                        changed.Add(new KeyValuePair<int, float>(key, value));
                }
            }

            // Exploration alone triggers a report only once it has moved by a hundredth of a percent.
            const float exploredStepPercent = 0.01f;
            float explored = Exploration.Percent();
            // Percent returns -1 when no map is readable; then no exploration figure is sent.
            bool sendExplored = explored >= 0f && Math.Abs(explored - _lastExplored) >= exploredStepPercent;

            if (changed.Count == 0 && !sendExplored) return;

            var pkg = new ZPackage();
            pkg.Write(Net.Protocol.Version);
            pkg.Write(profile.GetPlayerID());
            pkg.Write(profile.GetName() ?? "");
            // The count and its key-value pairs come before the optional exploration float. That
            // float is appended whenever the figure is known, even when it moved too little to
            // trigger a report by itself.
            pkg.Write(changed.Count);
            foreach (var kv in changed) { pkg.Write(kv.Key); pkg.Write(kv.Value); }

            if (explored >= 0f) { pkg.Write(explored); _lastExplored = explored; }

            ZRoutedRpc.instance.InvokeRoutedRPC(Net.Protocol.RpcReport, pkg);
            // LastSent is updated only after the send call returns.
            foreach (var kv in changed) LastSent[kv.Key] = kv.Value;
        }

        private static PlayerStatType[] BuildTrackedStats()
        {
            // Everything except the two stat-timer bookkeeping slots, which are not counters.
            var all = (PlayerStatType[])Enum.GetValues(typeof(PlayerStatType));
            var list = new List<PlayerStatType>(all.Length);
            foreach (var s in all)
            {
                // These two are excluded by value; every other member of the enum is tracked.
                if (s == PlayerStatType.TimeSinceDeath || s == PlayerStatType.LastTime) continue;
                list.Add(s);
            }
            return list.ToArray();
        }
    }
}
