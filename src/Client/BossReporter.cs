using System;
using HarmonyLib;
using UnityEngine;

namespace Skald.Client
{
    // Reports that a boss was put down. Character.OnDeath is where every way of killing one
    // ends up, and only the owner of the boss's view sends the report, so one death is reported once.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class BossReporter
    {
        private static void Prefix(Character __instance)
        {
            try
            {
                // Only bosses are reported, and nothing is sent until the server has acknowledged
                // this client.
                if (__instance == null || !__instance.IsBoss())
                {
                    return;
                }
                if (!ClientReporter.Acked || ZRoutedRpc.instance == null)
                {
                    return;
                }
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Exactly one peer owns a networked object, so checking ownership keeps each
                // client that sees the death from reporting it again.
                if (view == null || !view.IsOwner())
                {
                    return;
                }

                // -1 stands for "unknown" when the boss has no BaseAI to ask how long it has
                // lived.
                double since = -1;
                BaseAI ai = __instance.GetComponent<BaseAI>();
                if (ai != null)
                {
                    since = ai.GetTimeSinceSpawned().TotalSeconds;
                }
                Vector3 at = __instance.transform.position;
                // The field order is the wire format: the protocol version, then the internal name,
                // display name, seconds alive, x, y and z. The reader has to match it.
                ZPackage package = new ZPackage();
                package.Write(Net.Protocol.Version);
                package.Write(__instance.m_name ?? "");
                // The creature's display name, so a boss shows as "Eikthyr" rather than its
                // translation key.
                package.Write(__instance.GetHoverName() ?? "");
                package.Write(since);
                package.Write(at.x);
                package.Write(at.y);
                package.Write(at.z);
                ZRoutedRpc.instance.InvokeRoutedRPC(Net.Protocol.RpcBossDown, package);
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Could not report boss death: " + e.Message);
            }
        }
    }
}
