using System.Collections.Generic;
using Skald.Client;
using Skald.Net;
using UnityEngine;

namespace Skald.Server
{
    /// <summary>
    /// Server-side half of Skald's player-facing notices.
    ///
    /// Notices go out as a routed RPC, and only to peers we know have Skald: sending an RPC the peer
    /// can't answer is harmless, but it's not free. Personal notices (an achievement for one player,
    /// a private message) go to the one peer; a host with a local player shows them itself.
    /// </summary>
    internal static class Announcer
    {
        /// <summary>Peers we've heard from over our own RPC. The only ones worth sending notices to.</summary>
        private static readonly HashSet<long> ModdedPeers = new HashSet<long>();

        public static void MarkModded(long peerUid)
        {
            // A listen host's own game says hello too, but Broadcast already shows it everything.
            if (peerUid == ZNet.GetUID()) return;
            ModdedPeers.Add(peerUid);
        }

        public static void Retain(HashSet<long> connected)
        {
            // Peers who have disconnected are dropped, so a later peer that reuses the id must
            // make itself known again.
            ModdedPeers.RemoveWhere(uid => !connected.Contains(uid));
        }

        public static void Reset()
        {
            ModdedPeers.Clear();
        }

        // --- Public ---

        /// <summary>Everyone, moderated by the Announcements section.</summary>
        public static void Public(string text)
        {
            SkaldPlugin.Log.LogInfo("Announce: " + text);
            // The notice is logged even when chat announcements are off, so the server log keeps a
            // record either way.
            if (!SkaldConfig.AnnounceInChat.Value)
            {
                return;
            }
            Broadcast(ShowStyle.Chat, text, null);
        }

        /// <summary>The every-player notice (an expedition returning).</summary>
        public static void Banner(string banner, string detail,
                                  double seconds = 0, bool? inChat = null)
        {
            SkaldPlugin.Log.LogInfo("Banner: " + banner + " | " + detail);
            if (!SkaldConfig.AnnounceInChat.Value)
            {
                return;
            }
            Broadcast(ShowStyle.Banner, banner, detail, seconds, inChat);
        }

        /// <summary>The same notice, to one player: their expedition returning.</summary>
        public static void PrivateBanner(long peerUid, string text,
                                         double seconds = 0, bool? inChat = null)
        {
            if (ZNet.instance == null)
            {
                return;
            }

            // With no peer for this id, the only place the notice can show is the host's own
            // player; on a dedicated server it goes nowhere.
            if (ZNet.instance.GetPeer(peerUid) == null)
            {
                if (SkaldRuntime.HasLocalPlayer)
                {
                    ClientDisplay.Show(ShowStyle.Banner, Label(), text, null,
                                       BannerSeconds(seconds), BannersInChat(inChat));
                }
                return;
            }
            Send(peerUid, ShowStyle.Banner, text, null, seconds, inChat);
        }

        /// <summary>One player, and nobody else.</summary>
        public static void Private(long peerUid, string text)
        {
            if (ZNet.instance == null)
            {
                return;
            }

            if (ZNet.instance.GetPeer(peerUid) == null)
            {
                // Only a listen host's own player is no peer; one who has left gets nothing.
                if (SkaldRuntime.HasLocalPlayer && peerUid == ZNet.GetUID())
                {
                    // This local fallback always takes Show's defaults, 4 seconds with a chat line,
                    // whatever the banner settings are.
                    ClientDisplay.Show(ShowStyle.Private, Label(), text, null);
                }
                return;
            }
            Send(peerUid, ShowStyle.Private, text, null);
        }

        // --- Achievements ---

        public static void PlayerUnlock(string playerName, Achievement achievement, bool firstToReach)
        {
            // A missing name still gives a readable line rather than one starting with an empty
            // name.
            string who = string.IsNullOrEmpty(playerName) ? "Someone" : playerName;
            string detail = firstToReach
                ? who + " is the first on the server to set foot in the " + achievement.BiomeName + "."
                : achievement.Description;

            Banner(who + " earned \"" + achievement.Title + "\"", detail);
        }

        public static void WorldUnlock(Achievement achievement)
        {
            Banner(achievement.Title, achievement.Description);
        }

        // --- Plumbing ---

        private static void Broadcast(ShowStyle style, string primary, string secondary,
                                      double seconds = 0, bool? inChat = null)
        {
            // Only peers that have spoken Skald's RPC are sent to; other players get nothing.
            foreach (var uid in ModdedPeers)
            {
                Send(uid, style, primary, secondary, seconds, inChat);
            }

            // And a Skald-equipped host sees it too.
            if (SkaldRuntime.HasLocalPlayer)
            {
                ClientDisplay.Show(style, Label(), primary, secondary, BannerSeconds(seconds), BannersInChat(inChat));
            }
        }

        private static void Send(long peerUid, ShowStyle style, string primary, string secondary,
                                 double seconds = 0, bool? inChat = null)
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }

            var pkg = new ZPackage();
            // The protocol version is what the receiving client checks first; the order of the
            // fields below must match what it reads.
            pkg.Write(Protocol.Version);
            pkg.Write((int)style);
            pkg.Write(Label());
            // Null strings go out as empty, because the package needs a value in every slot to
            // stay readable.
            pkg.Write(primary ?? "");
            pkg.Write(secondary ?? "");
            // Duration and the chat choice are fixed on the server, so every peer shows the same
            // banner for the same length of time.
            pkg.Write(BannerSeconds(seconds));
            pkg.Write(BannersInChat(inChat));

            rpc.InvokeRoutedRPC(peerUid, Protocol.RpcShow, pkg);
        }

        /// <summary>What the banner stays for: the caller's own time when it gave one, capped.</summary>
        private static float BannerSeconds(double own = 0)
        {
            if (own <= 0)
            {
                return SkaldConfig.BannerSeconds.Value;
            }
            // An explicit time is held between 2 and 30 seconds, so 45 becomes 30 and 1 becomes 2;
            // zero or less uses the configured default.
            return (float)System.Math.Min(30, System.Math.Max(2, own));
        }

        /// <summary>The banner's own say-so, defaulting to the section setting.</summary>
        private static bool BannersInChat(bool? asked = null)
        {
            return asked ?? SkaldConfig.BannersInChat.Value;
        }

        private static string Label()
        {
            return SafeText.Clean(SkaldConfig.AnnouncerName.Value, 24);
        }
    }
}
