/*
 * Declares the mod's achievements by attribute, each naming a server class that decides when to
 * grant. All identifiers start with "Evrotor", so SafeGrant treats them as its own. A postfix on
 * AchievementManager.SortAchievements strips the identifiers SkillLocks reports as inactive from
 * the manager's static collections. Another postfix hands the Captain airstrike's projectile
 * prefab to FenrisLocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using RoR2;
using RoR2.Achievements;
using UnityEngine;

namespace ChallengingUnlocks
{
    /// <summary>
    /// Each attribute gives the identifier, a reward name of the form "Skins.Evrotor." plus the
    /// identifier, no prerequisite, and the server class that runs the check.
    /// </summary>
    [RoR2.RegisterAchievement("EvrotorNoirChef", "Skins.Evrotor.EvrotorNoirChef", null, 5U, typeof(NoirServer))]
    public class NoirChef : ServerTrackedAchievement { }

    [RoR2.RegisterAchievement("EvrotorNoirVoidfiend", "Skins.Evrotor.EvrotorNoirVoidfiend", null, 5U, typeof(NoirServer))]
    public class NoirVoidfiend : ServerTrackedAchievement { }

    [RoR2.RegisterAchievement("EvrotorNoirMerc", "Skins.Evrotor.EvrotorNoirMerc", null, 5U, typeof(NoirServer))]
    public class NoirMerc : ServerTrackedAchievement { }

    [RoR2.RegisterAchievement("EvrotorNoirLoader", "Skins.Evrotor.EvrotorNoirLoader", null, 5U, typeof(NoirServer))]
    public class NoirLoader : ServerTrackedAchievement { }

    /// <summary>
    /// SkillServer grants only if this identifier is a key in SkillLocks.ById.
    /// </summary>
    [RoR2.RegisterAchievement("EvrotorSkHeavyBullets", "Skins.Evrotor.EvrotorSkHeavyBullets", null, 5U, typeof(SkillServer))]
    public class SkHeavyBulletsAchievement : ServerTrackedAchievement { }

    /// <summary>
    /// JudgementServer grants only if this identifier is a key in Plugin.JudgementBodies.
    /// </summary>
    [RoR2.RegisterAchievement("EvrotorJudgementArtificer", "Skins.Evrotor.EvrotorJudgementArtificer", null, 5U, typeof(JudgementServer))]
    public class JudgementArtificer : JudgementAchievement { }

    [RoR2.RegisterAchievement("EvrotorSkCrossingStorms", "Skins.Evrotor.EvrotorSkCrossingStorms", null, 5U, typeof(SkillServer))]
    public class SkCrossingStormsAchievement : ServerTrackedAchievement { }

    /// <summary>
    /// The identifier must match what DotflareServer checks for, or this achievement is never
    /// granted.
    /// </summary>
    [RoR2.RegisterAchievement("EvrotorDfSnowmando", "Skins.Evrotor.EvrotorDfSnowmando", null, 5U, typeof(DotflareServer))]
    public class DfSnowmandoAchievement : ServerTrackedAchievement { }

    [RoR2.RegisterAchievement("EvrotorNoirCommando", "Skins.Evrotor.EvrotorNoirCommando", null, 5U, typeof(NoirServer))]
    public class NoirCommando : ServerTrackedAchievement { }

    [RoR2.RegisterAchievement("EvrotorDfJollymancer", "Skins.Evrotor.EvrotorDfJollymancer", null, 5U, typeof(DotflareServer))]
    public class DfJollymancerAchievement : ServerTrackedAchievement { }

    [RoR2.RegisterAchievement("EvrotorExecutionerConsecration", "Skins.Evrotor.EvrotorExecutionerConsecration", null, 5U, typeof(ExtraServer))]
    public class ExeConsecrationAchievement : ServerTrackedAchievement { }

    [RoR2.RegisterAchievement("EvrotorSkDynamite", "Skins.Evrotor.EvrotorSkDynamite", null, 5U, typeof(SkillServer))]
    public class SkDynamiteAchievement : ServerTrackedAchievement { }

    /// <summary>
    /// The identifier must match what ShackledServer checks for, or this achievement is never
    /// granted.
    /// </summary>
    [RoR2.RegisterAchievement("EvrotorLunarVoidRex", "Skins.Evrotor.EvrotorLunarVoidRex", null, 5U, typeof(ShackledServer))]
    public class LunarVoidRexAchievement : ServerTrackedAchievement { }

    [RoR2.RegisterAchievement("EvrotorSkLitRocket", "Skins.Evrotor.EvrotorSkLitRocket", null, 5U, typeof(SkillServer))]
    public class SkLitRocketAchievement : ServerTrackedAchievement { }

    [RoR2.RegisterAchievement("EvrotorSkTectonic", "Skins.Evrotor.EvrotorSkTectonic", null, 5U, typeof(SkillServer))]
    public class SkTectonicAchievement : ServerTrackedAchievement { }

    [RoR2.RegisterAchievement("EvrotorSkStimulate", "Skins.Evrotor.EvrotorSkStimulate", null, 5U, typeof(SkillServer))]
    public class SkStimulateAchievement : ServerTrackedAchievement { }

    // Removes the skill unlocks of mods that aren't installed from the achievement manager's lists.
    [HarmonyPatch(typeof(AchievementManager), "SortAchievements")]
    internal static class HideUnusedAchievements
    {
        /// <summary>
        /// Runs after the manager has built and sorted its lists, so removals apply to the final
        /// collections.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                HashSet<string> inactive = SkillLocks.Inactive();
                // Returns before any reflection when nothing is inactive.
                if (inactive.Count == 0) return;

                Type manager = typeof(AchievementManager);
                FieldInfo defsField = AccessTools.Field(manager, "achievementDefs");
                FieldInfo namesField = AccessTools.Field(manager, "achievementNamesToDefs");
                FieldInfo idsField = AccessTools.Field(manager, "achievementIdentifiers");
                FieldInfo allField = AccessTools.Field(manager, "allAchievementDefs");

                var defs = defsField.GetValue(null) as AchievementDef[];
                if (defs == null) return;

                var kept = new List<AchievementDef>();
                // Drops null entries as well as inactive ones. For example, 20 defs with 3
                // inactive leave 17; if the count is unchanged, nothing needs rewriting.
                foreach (AchievementDef def in defs)
                    if (def != null && !inactive.Contains(def.identifier)) kept.Add(def);
                if (kept.Count == defs.Length) return;

                AchievementDef[] keptDefs = kept.ToArray();
                defsField.SetValue(null, keptDefs);
                // allAchievementDefs is replaced only when it is an array that is null or the very
                // same instance as the old achievementDefs. A separately built collection is left
                // as it was.
                if (allField != null && allField.FieldType == typeof(AchievementDef[]))
                {
                    object current = allField.GetValue(null);
                    if (current == null || current == defs) allField.SetValue(null, keptDefs);
                }

                var names = namesField == null ? null : namesField.GetValue(null) as Dictionary<string, AchievementDef>;
                if (names != null)
                    foreach (string id in inactive) names.Remove(id);

                var ids = idsField == null ? null : idsField.GetValue(null) as List<string>;
                // HashSet.Contains serves as the predicate, removing every inactive identifier in
                // one pass.
                if (ids != null) ids.RemoveAll(inactive.Contains);

                // Reports defs removed, for example 20 - 17 = 3.
                Plugin.Log.LogInfo("Hid " + (defs.Length - keptDefs.Length) + " skill unlock(s) for mods that aren't installed.");
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    // Notes the projectile prefab of the Captain's airstrike for FenrisLocks.
    [HarmonyPatch(typeof(EntityStates.Captain.Weapon.CallAirstrikeBase), "ModifyProjectile")]
    internal static class ProbePrefabPatch
    {
        /// <summary>
        /// __0 is the projectile info after ModifyProjectile has run; exceptions are swallowed so
        /// the airstrike is not affected.
        /// </summary>
        private static void Postfix(ref RoR2.Projectile.FireProjectileInfo __0)
        {
            try { FenrisLocks.NoteProbePrefab(__0.projectilePrefab); } catch { }
        }
    }
}
