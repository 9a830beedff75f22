/*
 * Locks some of another add-on's skill variants on Captain and Railgunner behind achievements, and
 * reports on the host when a player earns one. Attach finds each matching variant on the body
 * prefab and gives it an UnlockableDef from Plugin.Unlockables. Init subscribes to the server
 * death event and checks each kill against three feats. FenrisLocks grants nothing itself: Grant
 * only raises OnGrant with the achievement id and the killer's master, and subscribers do the
 * rest.
 */
using BepInEx.Bootstrap;
using EntityStates;
using HarmonyLib;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Achievements;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks
{
    internal static class FenrisLocks
    {
        /// <summary>
        /// Receives an achievement id and the master who earned it; nothing happens unless
        /// something has subscribed.
        /// </summary>
        internal static event Action<string, CharacterMaster> OnGrant;

        /// <summary>
        /// Holds prefab names passed to NoteProbePrefab; they are compared as prefixes of a kill's
        /// inflictor name. Null prefabs are ignored, and duplicate names collapse in the set.
        /// </summary>
        private static readonly HashSet<string> probePrefabs = new HashSet<string>();

        internal static void NoteProbePrefab(GameObject prefab)
        {
            if (prefab != null) probePrefabs.Add(prefab.name);
        }

        private static void Grant(string id, CharacterMaster m)
        {
            Action<string, CharacterMaster> handler = OnGrant;
            // The handler is copied before the null check so an unsubscribe in between can't null
            // it. Exceptions are logged here so a failing subscriber doesn't stop the other grant
            // checks for the same kill.
            if (handler != null) try { handler(id, m); } catch (Exception e) { Plugin.Log.LogError(e); }
        }

        private static void Lock(string bodyName, Func<Type, bool> match, string id)
        {
            GameObject prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (prefab == null) return;
            foreach (GenericSkill slot in prefab.GetComponents<GenericSkill>())
            {
                SkillFamily family = slot.skillFamily;
                if (family == null || family.variants == null) continue;
                for (int i = 0; i < family.variants.Length; i++)
                {
                    SkillDef def = family.variants[i].skillDef;
                    if (def == null) continue;
                    Type t = def.activationState.stateType;
                    // Only variants whose activation state type lives in a namespace starting with
                    // FenrisSkills are touched, so the game's own variants and other add-ons'
                    // variants stay unlocked.
                    if (t == null || t.Namespace == null || !t.Namespace.StartsWith("FenrisSkills")) continue;
                    if (!match(t)) continue;

                    // Several matching variants share one UnlockableDef; its name token and icon
                    // are overwritten on each match, so the last matching variant supplies them.
                    UnlockableDef unlock = Plugin.Unlockables[id];
                    unlock.nameToken = def.skillNameToken;
                    family.variants[i].unlockableDef = unlock;
                    if (def.icon != null)
                    {
                        unlock.achievementIcon = def.icon;
                        AchievementManager.GetAchievementDef(id)?.SetAchievedIcon(def.icon);
                    }
                    Plugin.Log.LogInfo($"Locked skill {def.skillName} on {bodyName}.");
                }
            }
        }

        internal static void Attach()
        {
            try
            {
                Lock("CaptainBody", t => true, "EvrotorFenrisCaptainAtlas");
                // These two filters split every FenrisSkills variant on Railgunner:
                // FireMineExplosive gets the Kinetic unlock and each other variant gets the Pyro
                // unlock.
                Lock("RailgunnerBody", t => t.Name == "FireMineExplosive", "EvrotorFenrisRailKinetic");
                Lock("RailgunnerBody", t => t.Name != "FireMineExplosive", "EvrotorFenrisRailPyro");
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        internal static void Init()
        {
            GlobalEventManager.onDeathProcServer += report =>
            {
                try
                {
                    if (!NetworkServer.active || report == null || report.attackerMaster == null || report.victimBody == null) return;
                    CharacterMaster attacker = report.attackerMaster;

                    // Captain's feat: killing a body whose name starts with BrotherHurtBody with
                    // an inflictor named like an airstrike or like a noted probe prefab.
                    if (report.victimBody.name.StartsWith("BrotherHurtBody") && report.damageInfo != null && report.damageInfo.inflictor != null)
                    {
                        string inflictor = report.damageInfo.inflictor.name;
                        bool probe = inflictor.Contains("Airstrike");
                        // StartsWith lets spawned copies match, since Unity adds "(Clone)" to the
                        // names of instantiated objects.
                        foreach (string p in probePrefabs) { if (inflictor.StartsWith(p)) probe = true; }
                        if (probe) Grant("EvrotorFenrisCaptainAtlas", attacker);
                    }
                    // Both boss checks run independently, so one kill of a burning boss while
                    // airborne grants Pyro and Kinetic together.
                    if (report.victimIsBoss)
                    {
                        CharacterBody victim = report.victimBody;
                        if (victim.HasBuff(RoR2Content.Buffs.OnFire) || (DLC1Content.Buffs.StrongerBurn != null && victim.HasBuff(DLC1Content.Buffs.StrongerBurn))) Grant("EvrotorFenrisRailPyro", attacker);
                        CharacterBody body = report.attackerBody;
                        if (body != null && body.characterMotor != null && !body.characterMotor.isGrounded) Grant("EvrotorFenrisRailKinetic", attacker);
                    }
                }
                catch (Exception e) { Plugin.Log.LogError(e); }
            };
        }
    }
}
