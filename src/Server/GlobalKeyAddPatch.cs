using HarmonyLib;

namespace Skald.Server
{
    // World milestones: the game records world progress as global keys, so every key
    // added on the server is passed on to the hub.
    [HarmonyPatch(typeof(ZoneSystem), "GlobalKeyAdd")]
    internal static class GlobalKeyAddPatch
    {
        private static void Postfix(string keyStr)
        {
            // This runs only on the server, so clients adding keys do not report milestones.
            if (!SkaldRuntime.IsServer)
                return;
            ServerHub.OnGlobalKey(keyStr);
        }
    }
}
