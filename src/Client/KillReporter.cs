using System;
using HarmonyLib;

namespace Skald.Client
{
    // Reports each creature the local player kills, so the server can count kills per kind and
    // settle grudges. Only the player whose hit it was reports it, so one kill is counted once.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class KillReporter
    {
        private static void Prefix(Character __instance)
        {
            try
            {
                // Players dying are deaths, reported by their own game, not kills.
                if (__instance == null || __instance is Player) return;
                Player me = Player.m_localPlayer;
                if (me == null || !ClientReporter.Acked || ZRoutedRpc.instance == null) return;
                HitData hit = DeathReporter.LastHit(__instance);
                if (hit == null || hit.m_attacker == ZDOID.None || hit.m_attacker != me.GetZDOID()) return;

                // The same layout the server's kill handler reads: version, name token, display name.
                ZPackage package = new ZPackage();
                package.Write(Net.Protocol.Version);
                package.Write(__instance.m_name ?? "");
                package.Write(__instance.GetHoverName() ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(Net.Protocol.RpcKill, package);
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Could not report a kill: " + e.Message);
            }
        }
    }
}
