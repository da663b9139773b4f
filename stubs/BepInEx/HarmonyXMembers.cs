// Stand-in for HarmonyX's extra members that Lib.Harmony lacks, handed on to Lib.Harmony's own.
using System;
using System.Collections.ObjectModel;

namespace HarmonyLib;

public static class HarmonyXMembers
{
    extension(Harmony harmony)
    {
        // Patches the one class's [HarmonyPatch] methods.
        public void PatchAll(Type type) => harmony.CreateClassProcessor(type).Patch();

        // Removes only this owner's patches.
        public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
    }

    extension(Patches patches)
    {
        // Lib.Harmony has no IL manipulators, so there are none.
        public ReadOnlyCollection<Patch> ILManipulators => ReadOnlyCollection<Patch>.Empty;
    }
}
