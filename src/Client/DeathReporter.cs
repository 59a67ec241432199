using System;
using HarmonyLib;
using UnityEngine;

namespace Skald.Client
{
    /// <summary>
    /// Reports this client's own death, so the server can show it to people here.
    ///
    /// A client reports only "I died, and this killed me"; the server decides what to show.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class DeathReporter
    {
        // Character keeps its last hit as a private field with no public accessor.
        internal static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        private static void Prefix(Player __instance)
        {
            try
            {
                // OnDeath also runs for other players' characters on this client; only the local
                // death is reported.
                if (__instance == null || __instance != Player.m_localPlayer) return;   // local player only
                if (!SkaldConfig.DeathAnnouncements.Value) return;
                // Before the handshake is acknowledged the server may not have Skald at all.
                if (!ClientReporter.Acked) return;     // no server to receive it yet
                if (ZRoutedRpc.instance == null) return;

                HitData.HitType type = HitData.HitType.Undefined;
                // A missing killer is sent as an empty string; writing a null would throw.
                string name = null;
                string key = null;
                // The last hit can be null, for example on a death without a recorded hit; the
                // type then stays Undefined.
                var hit = LastHit(__instance);
                if (hit != null)
                {
                    type = hit.m_hitType;
                    ResolveKiller(hit, out name, out key);
                }

                var pkg = new ZPackage();
                pkg.Write(Net.Protocol.Version);
                pkg.Write((int)type);
                pkg.Write(name ?? "");
                pkg.Write(key ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(Net.Protocol.RpcDeath, pkg);
            }
            catch (Exception e) { SkaldPlugin.Log.LogWarning("Could not report death: " + e.Message); }
        }

        // Resolves the attacker's own instance for a display name and key. Anything missing
        // leaves both null, and the report carries the hit type alone.
        private static void ResolveKiller(HitData hit, out string name, out string key)
        {
            name = null;
            key = null;
            // An attacker with no network id, such as environmental damage, leaves name and key
            // null.
            if (hit.m_attacker == ZDOID.None) return;
            var scene = ZNetScene.instance;
            if (scene == null) return;
            // The attacker may already be gone or out of range on this client, in which case no
            // killer is named.
            var go = scene.FindInstance(hit.m_attacker);
            if (go == null) return;
            var attacker = go.GetComponent<Character>();
            if (attacker == null) return;

            name = attacker.GetHoverName();
            var player = attacker as Player;
            // Players are keyed by their name, creatures by their name token.
            key = player != null ? "player:" + player.GetPlayerName() : attacker.m_name;
        }
    }
}
