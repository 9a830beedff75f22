/*
 * A Harmony postfix on UserProfile.ApplyDeltaStatSheet forwards each profile and its delta sheet
 * to a static event. Each achievement instance subscribes only while its Captain body requirement
 * holds, and it ignores deltas for other profiles.
 */
using System;
using HarmonyLib;
using RoR2;
using RoR2.Achievements;
using RoR2.Stats;

namespace ChallengingUnlocks
{
    // Granted when a stat delta applied to the player's profile, while playing Captain, includes a kill of the SuperRoboBallBoss.
    [RegisterAchievement("EvrotorSteelConvictionCaptain", "Skins.Evrotor.EvrotorSteelConvictionCaptain", "CompleteMainEnding", 5, null)]
    public class SteelCaptainAchievement : BaseAchievement
    {
        internal static event Action<UserProfile, StatSheet> OnStatDelta;
        internal static void RaiseDelta(UserProfile p, StatSheet d) { OnStatDelta?.Invoke(p, d); }

        protected override BodyIndex LookUpRequiredBodyIndex() { return BodyCatalog.FindBodyIndex("CaptainBody"); }

        /// <summary>
        /// Subscribing here and removing the handler when the requirement breaks means deltas
        /// applied while playing another survivor are never seen.
        /// </summary>
        protected override void OnBodyRequirementMet() { base.OnBodyRequirementMet(); OnStatDelta += Handle; }
        protected override void OnBodyRequirementBroken() { OnStatDelta -= Handle; base.OnBodyRequirementBroken(); }

        private void Handle(UserProfile profile, StatSheet delta)
        {
            try
            {
                if (profile != base.userProfile || delta == null) return;
                // If no kill stat exists for that body name, kill is null and nothing is granted.
                StatDef kill = PerBodyStatDef.killsAgainst.FindStatDef("SuperRoboBallBossBody");
                if (kill != null && delta.GetStatValueAsDouble(kill) > 0) Grant();
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    [HarmonyPatch(typeof(UserProfile), "ApplyDeltaStatSheet")]
    internal static class StatDeltaPatch
    {
        private static void Postfix(UserProfile __instance, StatSheet __0)
        {
            // __0 binds the patched method's first argument by position; the catch keeps a failing
            // handler from interrupting the game's stat update.
            try { SteelCaptainAchievement.RaiseDelta(__instance, __0); } catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }
}
