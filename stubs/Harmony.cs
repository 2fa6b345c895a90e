// Stand-in for two members of the mod loader's Harmony build that Lib.Harmony lacks; both hand on
// to Lib.Harmony.
using System;

namespace HarmonyLib;

public static class HarmonyExtensions
{
    /// <summary>Applies the patches declared in one class.</summary>
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

    /// <summary>Removes every patch made under this instance's id.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
