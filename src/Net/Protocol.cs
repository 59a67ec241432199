using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Skald.Net
{
    internal static class Protocol
    {
        // Bumped whenever a message changes shape. Client and server are the same plugin,
        // so a mismatch only happens while an update is half-applied.
        public const int Version = 3;

        public const int MaxCommand = 1500;

        public const string RpcHello = "Skald_Hello";
        public const string RpcReport = "Skald_Report";
        public const string RpcDeath = "Skald_Death";
        public const string RpcKill = "Skald_Kill";
        public const string RpcBossDown = "Skald_BossDown";
        public const string RpcCommand = "Skald_Command";
        public const string RpcPanel = "Skald_Panel";
        public const string RpcAck = "Skald_Ack";
        public const string RpcShow = "Skald_Show";
        public const string RpcPanelData = "Skald_PanelData";

        // The handlers can be asked to register more than once when a world is reloaded
        // in the same session, so guard it.
        private static bool _registered;

        /// <summary>
        /// If the routed RPC object is not there yet, the call returns without setting the flag, so
        /// a later call can still register.
        /// </summary>
        public static void Register(bool isServer, bool hasLocalPlayer)
        {
            if (_registered)
            {
                return;
            }
            var rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }

            // "Server" and "LocalPlayer" are not exclusive: the host joins their own
            // server, and needs the server half handling their reports as much as
            // everyone else's. A headless server has no local player at all.
            if (isServer)
            {
                // Only the server half needs these messages, and the host needs them as well as
                // every other player.
                rpc.Register<ZPackage>(RpcHello, Skald.Server.ServerHub.OnHello);
                rpc.Register<ZPackage>(RpcReport, Skald.Server.ServerHub.OnReport);
                rpc.Register<ZPackage>(RpcDeath, Skald.Server.ServerHub.OnDeath);
                rpc.Register<ZPackage>(RpcKill, Skald.Server.ServerHub.OnKill);
                rpc.Register<ZPackage>(RpcBossDown, Skald.Server.BossFights.OnBossDown);
                rpc.Register<ZPackage>(RpcCommand, Skald.Server.Commands.OnCommand);
                rpc.Register<ZPackage>(RpcPanel, Skald.Server.ServerHub.OnPanelRequest);
            }

            if (hasLocalPlayer)
            {
                rpc.Register<ZPackage>(RpcAck, Skald.Client.ClientReporter.OnAck);
                rpc.Register<ZPackage>(RpcShow, Skald.Client.ClientDisplay.OnShow);
                rpc.Register<ZPackage>(RpcPanelData, Skald.Client.PanelClient.OnPanel);
            }

            // Set only after registration has run, so a failed attempt does not block a retry.
            _registered = true;
        }

        public static void Reset()
        {
            _registered = false;
        }
    }

    // A routed message carries the sender's id in its body, and a modified client can put
    // anyone's id there. Before one of Skald's own messages is handled on the server, the
    // claimed sender is checked against the peer the connection belongs to, and anything
    // claiming otherwise is dropped.
    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    internal static class SenderGuard
    {
        private static readonly HashSet<long> Warned = new HashSet<long>();

        private static HashSet<int> _hashes;

        private static HashSet<int> Hashes
        {
            get
            {
                if (_hashes != null)
                {
                    return _hashes;
                }
                _hashes = new HashSet<int>();
                foreach (var name in new[]
                {
                    Protocol.RpcHello, Protocol.RpcReport, Protocol.RpcDeath, Protocol.RpcKill,
                    Protocol.RpcBossDown, Protocol.RpcCommand, Protocol.RpcPanel,
                    Protocol.RpcAck, Protocol.RpcShow, Protocol.RpcPanelData
                })
                {
                    // These are hashed the way the game hashes RPC names, so they can be compared
                    // with the method id read from the package.
                    _hashes.Add(StringExtensionMethods.GetStableHashCode(name));
                }
                return _hashes;
            }
        }

        private static bool Prefix(ZRpc rpc, ZPackage pkg)
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer() || rpc == null || pkg == null)
            {
                // Clients and incomplete calls pass straight through. Only the server checks
                // senders.
                return true;
            }

            long sender;
            int method;
            // The header is only peeked at: the position is always restored, so the original
            // handler reads the package from its start.
            int start = pkg.GetPos();
            try
            {
                pkg.ReadLong();     // target
                sender = pkg.ReadLong();
                pkg.ReadLong();     // our UID
                pkg.ReadZDOID();    // the ZDO whose RPC this is, if any
                method = pkg.ReadInt();
            }
            catch (Exception)
            {
                return true;        // whatever it was is Valheim's to handle properly
            }
            finally
            {
                pkg.SetPos(start);
            }

            // Messages that are not Skald's are never inspected further or dropped here.
            if (!Hashes.Contains(method))
            {
                return true;
            }

            ZNetPeer peer = null;
            foreach (var candidate in net.GetPeers())
            {
                if (ReferenceEquals(candidate.m_rpc, rpc))
                {
                    peer = candidate;
                    break;
                }
            }
            // A connection that matches no known peer is treated as a mismatch, and its message is
            // dropped.
            if (peer != null && peer.m_uid == sender)
            {
                return true;
            }

            // One warning per connection, since this can be hit as fast as someone can send.
            var uid = peer != null ? peer.m_uid : 0L;
            if (Warned.Add(uid))
            {
                SkaldPlugin.Log.LogWarning(
                    "Dropped a Skald message from " + (peer != null ? peer.m_playerName : "an unknown connection") +
                    " claiming to come from someone else (" + sender + "). That takes a modified client; " +
                    "further attempts from them are dropped quietly.");
            }
            // Returning false skips the original handler, so the message is not routed or handled.
            return false;
        }

        public static void Reset()
        {
            Warned.Clear();
        }

        // Forgets the warnings for ids that are no longer connected, so someone who comes
        // back and tries again is warned about again.
        public static void Forget(ICollection<long> connected)
        {
            if (Warned.Count == 0)
            {
                return;
            }
            // A uid is forgotten only when it is non-zero and no longer connected.
            Warned.RemoveWhere((uid) => uid != 0 && !connected.Contains(uid));
        }

        // Whether a message came from the server.
        public static bool FromServer(long sender)
        {
            var net = ZNet.instance;
            if (net == null)
            {
                return false;
            }
            if (net.IsServer())
            {
                // On the server, the server's own uid identifies messages it sent to itself.
                return sender == ZNet.GetUID();
            }
            var peer = net.GetServerPeer();
            return peer != null && sender == peer.m_uid;
        }
    }
}
