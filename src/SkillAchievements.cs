/*
 * Unlocks skill achievements for a Risk of Rain 2 mod. SkillServer trackers, one per achievement
 * class that names it, listen for SkillLocks.OnGrant and grant their own achievement when the
 * identifier, master and played body match. ParryHook runs after every HealthComponent.ProcParry
 * on the server and, when the parried attacker is the final boss, grants Focused Strike through
 * SkillLocks and directly to matching local users. PolarVortexFix patches a method of another mod:
 * its prefix stores that call's victim and DamageInfo in thread-static fields, which IceHit and
 * MatchBoss read later in the same call after the transpiler redirects two calls to them.
 * PolarVortexFix also swaps in a new description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Achievements;
using RoR2.Skills;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks
{
    /// <summary>
    /// Server-side tracker for every achievement below that passes typeof(SkillServer) to
    /// RegisterAchievement. While it is installed, it is subscribed to the static
    /// SkillLocks.OnGrant event.
    /// </summary>
    public class SkillServer : BaseServerAchievement
    {
        public override void OnInstall()
        {
            base.OnInstall();
            // The subscription is made after base.OnInstall has run, so the handler is only
            // attached to a tracker that has finished installing.
            SkillLocks.OnGrant += Handle;
        }

        public override void OnUninstall()
        {
            // The static event holds a reference to this instance. Without this removal, an
            // uninstalled tracker would keep receiving grants and stay alive.
            SkillLocks.OnGrant -= Handle;
            base.OnUninstall();
        }

        private void Handle(string id, CharacterMaster master)
        {
            // Every installed tracker receives every grant event. This line keeps only the tracker
            // whose achievement identifier equals id and whose network user controls the master
            // that earned it. For example, Grant("EvrotorSkPierce", m) passes only for the
            // EvrotorSkPierce tracker of the player who owns m.
            if (achievementDef == null || id != achievementDef.identifier
                || networkUser == null || networkUser.master != master) return;
            Entry e;
            // The id must also be a SkillLocks entry, and the player must be playing as that
            // entry's body. Unknown ids, or the wrong survivor, grant nothing.
            if (SkillLocks.ById.TryGetValue(id, out e) && Players.PlaysAs(networkUser, e.Body)) Grant();
        }
    }

    // Deus Ex Machina parrying an attack by the final boss unlocks Focused Strike.
    [HarmonyPatch(typeof(HealthComponent), "ProcParry")]
    static class ParryHook
    {
        /// <summary>
        /// Grants through each local user's own achievement manager, alongside the server-side
        /// SkillLocks.Grant. Any exception is logged instead of escaping into the parry postfix.
        /// </summary>
        static void GrantLocally(string id, CharacterMaster master)
        {
            try
            {
                var def = AchievementManager.GetAchievementDef(id);
                // !master uses Unity's bool conversion, so a destroyed master counts as missing
                // just like null.
                if (def == null || !master)
                {
                    Plugin.Log.LogWarning("Focused Strike unlock: no achievement " + id);
                    return;
                }
                // Grant to the local users whose character parried.
                foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                {
                    // Skips local users who have no network user or whose network user controls a
                    // different master.
                    if (user == null || user.currentNetworkUser == null
                        || user.currentNetworkUser.master != master) continue;
                    var manager = AchievementManager.GetUserAchievementManager(user);
                    if (manager == null) continue;
                    // This is a return, not a continue, so the whole loop ends as soon as a
                    // matching user already has the achievement.
                    if (user.userProfile != null && user.userProfile.HasAchievement(id)) return;
                    manager.GrantAchievement(def);
                    Plugin.Log.LogInfo("Focused Strike unlocked for " + (user.userProfile != null ? user.userProfile.name : null));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Focused Strike unlock failed: " + e);
            }
        }

        /// <summary>
        /// Harmony runs this after ProcParry, with __0 bound to its first argument, the DamageInfo
        /// of the parried hit. The empty catch keeps any error here from affecting the parry
        /// itself.
        /// </summary>
        static void Postfix(HealthComponent __instance, RoR2.DamageInfo __0)
        {
            try
            {
                // Only the server decides unlocks. Clients return at once.
                if (!NetworkServer.active) return;
                if (!__instance || !__instance.body) return;
                // Nothing happens unless SkillLocks reports the mod with this GUID as loaded.
                if (!SkillLocks.Installed("com.Forced_Reassembly.SkillsReturns")) return;
                // A missing or destroyed attacker leaves attacker null. The log line then prints
                // "nothing" and the check below returns.
                CharacterBody attacker = (__0 != null && __0.attacker)
                    ? __0.attacker.GetComponent<CharacterBody>() : null;
                // Every parry is logged; only the final-boss check gates the grant.
                Plugin.Log.LogInfo("Deus Ex Machina parry by " + __instance.body.name
                    + " against " + (attacker ? attacker.name : "nothing")
                    + (attacker && SkillLocks.IsFinalBoss(attacker) ? " (final boss)" : ""));
                if (!attacker || !SkillLocks.IsFinalBoss(attacker)) return;
                // The same id and parrying master go to SkillLocks.Grant first, and then to
                // GrantLocally for the local users.
                SkillLocks.Grant("EvrotorSkFocusedStrike", __instance.body.master);
                GrantLocally("EvrotorSkFocusedStrike", __instance.body.master);
            }
            catch { }
        }
    }

    /// <summary>
    /// Each registration names its achievement identifier, its unlockable, no prerequisite
    /// achievement, and SkillServer as the server tracker. This ties each one to the SkillLocks
    /// grant carrying that identifier.
    /// </summary>
    [RegisterAchievement("EvrotorSkBurstFire", "Skins.Evrotor.EvrotorSkBurstFire", null, 5, typeof(SkillServer))]
    public class SkBurstFireAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkPhaseBeam", "Skins.Evrotor.EvrotorSkPhaseBeam", null, 5, typeof(SkillServer))]
    public class SkPhaseBeamAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkLiftOff", "Skins.Evrotor.EvrotorSkLiftOff", null, 5, typeof(SkillServer))]
    public class SkLiftOffAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkCombatKnife", "Skins.Evrotor.EvrotorSkCombatKnife", null, 5, typeof(SkillServer))]
    public class SkCombatKnifeAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkPointBlank", "Skins.Evrotor.EvrotorSkPointBlank", null, 5, typeof(SkillServer))]
    public class SkPointBlankAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkTrackerGlaive", "Skins.Evrotor.EvrotorSkTrackerGlaive", null, 5, typeof(SkillServer))]
    public class SkTrackerGlaiveAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkPierce", "Skins.Evrotor.EvrotorSkPierce", null, 5, typeof(SkillServer))]
    public class SkPierceAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkSmokeMachine", "Skins.Evrotor.EvrotorSkSmokeMachine", null, 5, typeof(SkillServer))]
    public class SkSmokeMachineAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkFlashbang", "Skins.Evrotor.EvrotorSkFlashbang", null, 5, typeof(SkillServer))]
    public class SkFlashbangAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkCrate", "Skins.Evrotor.EvrotorSkCrate", null, 5, typeof(SkillServer))]
    public class SkCrateAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkEnergyShield", "Skins.Evrotor.EvrotorSkEnergyShield", null, 5, typeof(SkillServer))]
    public class SkEnergyShieldAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkMortars", "Skins.Evrotor.EvrotorSkMortars", null, 5, typeof(SkillServer))]
    public class SkMortarsAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkCryoBolt", "Skins.Evrotor.EvrotorSkCryoBolt", null, 5, typeof(SkillServer))]
    public class SkCryoBoltAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkGeodeBolt", "Skins.Evrotor.EvrotorSkGeodeBolt", null, 5, typeof(SkillServer))]
    public class SkGeodeBoltAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkWaterBolt", "Skins.Evrotor.EvrotorSkWaterBolt", null, 5, typeof(SkillServer))]
    public class SkWaterBoltAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkBoulder", "Skins.Evrotor.EvrotorSkBoulder", null, 5, typeof(SkillServer))]
    public class SkBoulderAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkNanoStream", "Skins.Evrotor.EvrotorSkNanoStream", null, 5, typeof(SkillServer))]
    public class SkNanoStreamAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkThunderbolt", "Skins.Evrotor.EvrotorSkThunderbolt", null, 5, typeof(SkillServer))]
    public class SkThunderboltAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkCumulonimbus", "Skins.Evrotor.EvrotorSkCumulonimbus", null, 5, typeof(SkillServer))]
    public class SkCumulonimbusAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkFlashFrost", "Skins.Evrotor.EvrotorSkFlashFrost", null, 5, typeof(SkillServer))]
    public class SkFlashFrostAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkSuperbolide", "Skins.Evrotor.EvrotorSkSuperbolide", null, 5, typeof(SkillServer))]
    public class SkSuperbolideAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkCrashingWave", "Skins.Evrotor.EvrotorSkCrashingWave", null, 5, typeof(SkillServer))]
    public class SkCrashingWaveAchievement : ServerTrackedAchievement { }

    /// <summary>
    /// Riptide passes no server tracker type and derives from RiptideAchievementBase, so
    /// SkillServer never grants it.
    /// </summary>
    [RegisterAchievement("EvrotorSkRiptide", "Skins.Evrotor.EvrotorSkRiptide", null, 5, null)]
    public class SkRiptideAchievement : RiptideAchievementBase { }

    [RegisterAchievement("EvrotorSkZandatsu", "Skins.Evrotor.EvrotorSkZandatsu", null, 5, typeof(SkillServer))]
    public class SkZandatsuAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkUprooting", "Skins.Evrotor.EvrotorSkUprooting", null, 5, typeof(SkillServer))]
    public class SkUprootingAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkHelpingHand", "Skins.Evrotor.EvrotorSkHelpingHand", null, 5, typeof(SkillServer))]
    public class SkHelpingHandAchievement : ServerTrackedAchievement { }

    // Polar Vortex: a cold-element kill on the final boss counts, not just a
    // kill on a frozen target. Also rewrites the achievement's description.
    internal static class PolarVortexFix
    {
        /// <summary>
        /// OldDesc is matched as literal text through LanguagePatch.ValueRenames. NewDesc is also
        /// registered under DescToken.
        /// </summary>
        internal const string OldDesc = "As Artificer, freeze and execute the King of Nothing.";
        internal const string NewDesc = "As Artificer, kill the final boss with an ice ability.";
        internal const string DescToken = "EVROTOR_POLARVORTEX_ACHIEVEMENT_DESCRIPTION";

        // Prefix stashes the arguments; the transpiler replaces the frozen test
        // with IceHit and the hardcoded body lookup with MatchBoss.
        [ThreadStatic] static DamageInfo current;
        /// <summary>
        /// Both fields are per thread. Prefix and the redirected calls run on the same thread
        /// during one call of the patched method, which is how the values reach IceHit and
        /// MatchBoss.
        /// </summary>
        [ThreadStatic] static HealthComponent victim;

        internal static void Install(Harmony harmony)
        {
            try
            {
                // The type is looked up by name. If the type or method is absent, Install returns
                // without patching and leaves the description unchanged.
                var t = AccessTools.TypeByName("ArtificerExtended.Unlocks.AbsoluteZeroUnlock");
                var m = t != null ? AccessTools.Method(t, "ExecuteMithrixCheck") : null;
                if (m == null) return;
                harmony.Patch(m,
                    prefix: new HarmonyMethod(typeof(PolarVortexFix), "Prefix"),
                    transpiler: new HarmonyMethod(typeof(PolarVortexFix), "Transpiler"));

                // And the description shown in the achievement panel.
                LanguagePatch.ValueRenames[OldDesc] = NewDesc;
                Plugin.Tokens[DescToken] = NewDesc;
                // Any def whose identifier contains "AbsoluteZero", ignoring case, is repointed.
                // If allAchievementDefs is still empty when Install runs, nothing is repointed.
                foreach (var def in AchievementManager.allAchievementDefs)
                    if (def != null && def.identifier != null && def.identifier.IndexOf("AbsoluteZero", StringComparison.OrdinalIgnoreCase) >= 0)
                        def.descriptionToken = DescToken;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Polar Vortex unlock change skipped: " + e.Message);
            }
        }

        /// <summary>
        /// __args mirrors the patched method's parameters. Index 1 is read as the victim and index
        /// 2 as the DamageInfo. The `as` casts give null on a type mismatch, and the length checks
        /// guard shorter lists.
        /// </summary>
        static void Prefix(object[] __args)
        {
            current = __args.Length > 2 ? __args[2] as DamageInfo : null;
            victim = __args.Length > 1 ? __args[1] as HealthComponent : null;
        }

        /// <summary>
        /// Calls are matched by operand equality. The isInFrozenState getter consumes a
        /// HealthComponent and returns bool, and IceHit takes a HealthComponent and returns bool,
        /// so swapping them leaves the stack balanced. FindBodyIndex(string) is static, so only
        /// Call is checked, and MatchBoss has the same signature.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var frozen = AccessTools.PropertyGetter(typeof(HealthComponent), "isInFrozenState");
            var ice = AccessTools.Method(typeof(PolarVortexFix), "IceHit");
            var find = AccessTools.Method(typeof(BodyCatalog), "FindBodyIndex", new Type[] { typeof(string) });
            var boss = AccessTools.Method(typeof(PolarVortexFix), "MatchBoss");
            foreach (var ci in code)
            {
                if ((ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call) && object.Equals(ci.operand, frozen))
                    yield return new CodeInstruction(OpCodes.Call, ice);
                else if (ci.opcode == OpCodes.Call && object.Equals(ci.operand, find))
                    yield return new CodeInstruction(OpCodes.Call, boss);
                else
                    yield return ci;
            }
        }

        // The victim's body if it is the final boss; otherwise the original
        // catalog lookup.
        public static BodyIndex MatchBoss(string name)
        {
            // If the victim is the final boss, its own bodyIndex is returned, so a later
            // comparison against this lookup matches the victim whatever name was asked for.
            // Otherwise the name lookup runs as before.
            var hc = victim;
            if (hc && hc.body && SkillLocks.IsFinalBoss(hc.body)) return hc.body.bodyIndex;
            return BodyCatalog.FindBodyIndex(name);
        }

        /// <summary>
        /// These are matched as substrings of the lowercased inflictor name. For example, "freez"
        /// covers both freeze and freezing.
        /// </summary>
        static readonly string[] IceWords = { "ice", "frost", "freez", "cryo", "snow", "icicle", "vortex", "glacial", "blizzard", "cold", "chill" };

        public static bool IceHit(HealthComponent hc)
        {
            // hc is the object the replaced getter was called on. The decision uses only the
            // DamageInfo stored by Prefix.
            var dmg = current;
            if (dmg == null) return false;
            // Damage carrying the Freeze2s flag counts without any name check.
            if ((dmg.damageType.damageType & RoR2.DamageType.Freeze2s) != 0) return true;
            // Otherwise look for a cold word in the name of an inflictor other
            // than the attacker.
            var inflictor = dmg.inflictor;
            // When the inflictor is the attacker itself, its name says nothing about which ability
            // hit, so it is not checked. The Unity bool checks also exclude destroyed objects. For
            // example, an inflictor named IcicleProjectile lowercases to icicleprojectile and
            // matches "icicle".
            if (inflictor && dmg.attacker && inflictor != dmg.attacker)
            {
                var n = inflictor.name.ToLowerInvariant();
                foreach (var w in IceWords) if (n.Contains(w)) return true;
            }
            return false;
        }
    }
}
