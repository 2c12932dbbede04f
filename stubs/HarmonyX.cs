// Stand-in for the one member of HarmonyX (the Harmony that BepInEx ships) that the mod calls and
// that Lib.Harmony from NuGet lacks: UnpatchSelf removes only the patches made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
