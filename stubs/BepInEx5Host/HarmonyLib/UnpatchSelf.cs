// Stand-in for the one member of HarmonyX, the Harmony that BepInEx 5 ships, that the plug-in
// calls and Lib.Harmony lacks; Lib.Harmony from NuGet does the patching. Not HarmonyX.
namespace HarmonyLib;

public static class HarmonyXMembers
{
    /// <summary>Removes every patch this Harmony instance applied, and no other.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
