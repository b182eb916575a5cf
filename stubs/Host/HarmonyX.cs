// Hand-on of the two HarmonyX calls that Lib.Harmony lacks, onto Lib.Harmony's own API:
// harmony.PatchAll(Type) patches one annotated class; Harmony.UnpatchID(id) removes every
// patch made under that Harmony id.
using System;

namespace HarmonyLib
{
    public static class HarmonyXCalls
    {
        extension(Harmony harmony)
        {
            public void PatchAll(Type type) => harmony.CreateClassProcessor(type).Patch();

            public static void UnpatchID(string harmonyID) => new Harmony(harmonyID).UnpatchAll(harmonyID);
        }
    }
}
