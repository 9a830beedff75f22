using System;
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks
{
    // Locks the Fenris skill variants behind their achievements and grants those achievements from qualifying kills.
    internal static class FenrisLocks
    {
        /// <summary>
        /// Static and shared: every installed FenrisServer receives every grant and filters by
        /// identifier and master.
        /// </summary>
        internal static event Action<string, CharacterMaster> OnGrant;

        /// <summary>
        /// A throwing subscriber is logged, and subscribers after it in the invocation list are not
        /// called for that grant.
        /// </summary>
        private static void Grant(string id, CharacterMaster m) { try { OnGrant?.Invoke(id, m); } catch (Exception e) { Plugin.Log.LogError(e); } }

        /// <summary>
        /// Only variants whose activation state lies in a namespace starting with FenrisSkills are
        /// touched, then filtered further by match.
        /// </summary>
        private static void Lock(string bodyName, Func<Type, bool> match, string id)
        {
            GameObject body = BodyCatalog.FindBodyPrefab(bodyName);
            if (body == null) return;
            foreach (GenericSkill gs in body.GetComponents<GenericSkill>())
            {
                SkillFamily fam = gs.skillFamily;
                if (fam == null || fam.variants == null) continue;
                for (int i = 0; i < fam.variants.Length; i++)
                {
                    SkillDef def = fam.variants[i].skillDef;
                    if (def == null) continue;
                    Type t = def.activationState.stateType;
                    if (t == null || t.Namespace == null || !t.Namespace.StartsWith("FenrisSkills") || !match(t)) continue;
                    // A missing id throws here, which Attach logs, and the locks after it are not
                    // applied.
                    UnlockableDef u = Plugin.Unlockables[id];
                    // When several variants match, they share one unlockable, so the last match's
                    // name token and icon are the ones kept.
                    u.nameToken = def.skillNameToken;
                    fam.variants[i].unlockableDef = u;
                    if (def.icon != null)
                    {
                        u.achievementIcon = def.icon;
                        AchievementDef ach = AchievementManager.GetAchievementDef(id);
                        if (ach != null) ach.SetAchievedIcon(def.icon);
                    }
                    Plugin.Log.LogInfo("Locked skill " + def.skillName + " on " + bodyName + ".");
                }
            }
        }

        internal static void Attach()
        {
            try
            {
                // Every Fenris variant on Captain goes behind the one Captain achievement.
                Lock("CaptainBody", t => true, "EvrotorFenrisCaptainAtlas");
                Lock("RailgunnerBody", t => t.Name == "FireMineExplosive", "EvrotorFenrisRailKinetic");
                // The two Railgunner filters split the variants: FireMineExplosive is Kinetic, and
                // every other Fenris variant is Pyro.
                Lock("RailgunnerBody", t => t.Name != "FireMineExplosive", "EvrotorFenrisRailPyro");
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        private static readonly HashSet<string> probePrefabs = new HashSet<string>();

        internal static void NoteProbePrefab(GameObject prefab)
        {
            if (prefab != null) probePrefabs.Add(prefab.name);
        }

        internal static void Init()
        {
            GlobalEventManager.onDeathProcServer += report => {
                try
                {
                    if (!NetworkServer.active || report == null || report.attackerMaster == null || report.victimBody == null) return;
                    CharacterMaster attacker = report.attackerMaster;
                    // This check runs before the boss filter and tests the inflictor, not the
                    // attacker's body; FenrisServer checks the body.
                    if (report.victimBody.name.StartsWith("BrotherHurtBody") && report.damageInfo != null && report.damageInfo.inflictor != null)
                    {
                        string infl = report.damageInfo.inflictor.name;
                        bool strike = infl.Contains("Airstrike");
                        // Spawned copies carry the prefab name plus a suffix such as "(Clone)",
                        // hence StartsWith rather than equality.
                        foreach (string pre in probePrefabs) if (infl.StartsWith(pre)) strike = true;
                        if (strike) Grant("EvrotorFenrisCaptainAtlas", attacker);
                    }
                    if (!report.victimIsBoss) return;
                    CharacterBody v = report.victimBody;
                    // Either burn buff counts; the DLC1 one is skipped when its def is null. Pyro
                    // and Kinetic are tested separately, so one kill can grant both.
                    if (v.HasBuff(RoR2Content.Buffs.OnFire) || (DLC1Content.Buffs.StrongerBurn != null && v.HasBuff(DLC1Content.Buffs.StrongerBurn)))
                        Grant("EvrotorFenrisRailPyro", attacker);
                    CharacterBody a = report.attackerBody;
                    // The attacker must be airborne at the moment of the kill.
                    if (a != null && a.characterMotor != null && !a.characterMotor.isGrounded)
                        Grant("EvrotorFenrisRailKinetic", attacker);
                }
                catch (Exception e) { Plugin.Log.LogError(e); }
            };
        }
    }

    [RegisterAchievement("EvrotorFenrisCaptainAtlas", "Skins.Evrotor.EvrotorFenrisCaptainAtlas", "CompleteMainEnding", 5, typeof(FenrisServer))]
    public class CaptainAtlasAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorFenrisRailKinetic", "Skins.Evrotor.EvrotorFenrisRailKinetic", null, 5, typeof(FenrisServer))]
    public class RailKineticAchievement : ServerTrackedAchievement { }
}
