/*
 * Forwards each delta stat sheet applied to a user profile to SteelCaptainAchievement.
 */
using System;
using RoR2;
using RoR2.Stats;
using RoR2.Achievements;
namespace ChallengingUnlocks {
    [HarmonyLib.HarmonyPatch(typeof(UserProfile), "ApplyDeltaStatSheet")]
    static class StatDeltaPatch {
        static void Postfix(UserProfile __instance, StatSheet __0) { try { SteelCaptainAchievement.RaiseDelta(__instance, __0); } catch (Exception e) { Plugin.Log.LogError(e); } }
    }
}
