// Plain stand-in for what the mod loader's own build of Harmony adds to the patch library from
// NuGet: a Harmony instance undoing its own patches.
namespace HarmonyLib
{
    public static class HarmonyLoaderExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
