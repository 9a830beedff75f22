/*
 * Runs after AchievementManager.SortAchievements and filters out every achievement whose
 * identifier is in the collection from SkillLocks.Inactive. It writes the shorter array back, also
 * replaces allAchievementDefs when that field held the same array or null, and removes the same
 * identifiers from the name dictionary and identifier list. Any exception is logged as an error.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RoR2;

namespace ChallengingUnlocks
{
    // Skill unlocks gated on another mod still get registered when that mod is not
    // installed, which is just clutter. Take them out of the achievement lists once
    // they have been sorted.
    [HarmonyPatch(typeof(AchievementManager), nameof(AchievementManager.SortAchievements))]
    internal static class HideUnusedAchievements
    {
        private static void Postfix()
        {
            try
            {
                var unused = SkillLocks.Inactive();
                if (unused.Count == 0) return;

                var type = typeof(AchievementManager);
                var defsField = AccessTools.Field(type, "achievementDefs");
                var byName = AccessTools.Field(type, "achievementNamesToDefs");
                var identifiers = AccessTools.Field(type, "achievementIdentifiers");
                var allField = AccessTools.Field(type, "allAchievementDefs");

                var current = defsField.GetValue(null) as AchievementDef[];
                if (current == null) return;

                var kept = new List<AchievementDef>();
                foreach (var def in current)
                {
                    // Null entries are dropped along with the inactive ones.
                    if (def != null && !unused.Contains(def.identifier)) kept.Add(def);
                }
                // Nothing was removed, so every field is left untouched.
                if (kept.Count == current.Length) return;

                var newDefs = kept.ToArray();
                defsField.SetValue(null, newDefs);

                if (allField != null && allField.FieldType == typeof(AchievementDef[]))
                {
                    var all = allField.GetValue(null);
                    // Replaced only when it aliases the old array or is null, so a different array
                    // held there is left as it is.
                    if (all == null ||
                        System.Object.ReferenceEquals(all, current)) allField.SetValue(null, newDefs);
                }

                if (byName != null &&
                    byName.GetValue(null) is Dictionary<string, AchievementDef> lookup)
                {
                    foreach (var id in unused) lookup.Remove(id);
                }

                if (identifiers != null &&
                    identifiers.GetValue(null) is List<string> all2)
                {
                    all2.RemoveAll(unused.Contains);
                }

                // For example, 40 definitions filtered down to 37 logs that 3 were hidden.
                Plugin.Log.LogInfo($"Hid {current.Length - newDefs.Length} skill unlock(s) for mods that aren't installed.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
            }
        }
    }
}
