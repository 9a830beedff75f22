/*
 * Harmony postfix that passes each body and its newly gained buff to CorruptTracker, swallowing
 * any exception.
 */
using HarmonyLib;
using RoR2;

namespace ChallengingUnlocks;

[HarmonyPatch(typeof(CharacterBody), "OnBuffFirstStackGained")]
internal static class CorruptGainPatch
{
    private static void Postfix(CharacterBody __instance, BuffDef __0)
    {
        try { CorruptTracker.Gained(__instance, __0); }
        catch { }
    }
}
