using System;
using System.Linq;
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
    public class SkillServer : BaseServerAchievement
    {
        public override void OnInstall()
        {
            base.OnInstall();
            // Subscribe after base setup and unsubscribe before base teardown, so Handle only runs
            // while the tracker is installed.
            SkillLocks.OnGrant += Handle;
        }

        public override void OnUninstall()
        {
            SkillLocks.OnGrant -= Handle;
            base.OnUninstall();
        }

        private void Handle(string id, CharacterMaster master)
        {
            // Every installed tracker hears every grant, so each one acts only on its own
            // identifier and its own user's master.
            if (achievementDef == null || id != achievementDef.identifier
                || networkUser == null || networkUser.master != master) return;
            Entry e;
            if (SkillLocks.ById.TryGetValue(id, out e) && Util2.PlaysAs(networkUser, e.Body)) Grant();
        }
    }

    public class RiptideAchievementBase : BaseAchievement
    {
        const int Goal = 20;
        const float Grace = 0.75f; // seconds between a refill and its use
        int streak;
        int prevStock = -1;
        float readySince = -1f;

        protected override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex("MercBody");
        }

        protected override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            // Tick runs only while the required MercBody is in use. Breaking the requirement
            // unsubscribes it and clears the streak, so a streak never carries over between
            // bodies.
            RoR2Application.onFixedUpdate += Tick;
        }

        protected override void OnBodyRequirementBroken()
        {
            RoR2Application.onFixedUpdate -= Tick;
            streak = 0;
            prevStock = -1;
            readySince = -1f;
            base.OnBodyRequirementBroken();
        }

        void Tick()
        {
            try
            {
                var body = localUser != null ? localUser.cachedBody : null;
                var sk = body && body.skillLocator ? body.skillLocator.secondary : null;
                // Any secondary other than the default one (matched by token), or a dead body,
                // resets all tracking state.
                if (!sk || !sk.skillDef || sk.skillDef.skillNameToken != "MERC_SECONDARY_NAME"
                    || !body.healthComponent.alive) { streak = 0; prevStock = -1; readySince = -1f; return; }

                float now = Time.time;
                int stock = sk.stock;
                // prevStock >= 0 means the first tick after a reset only records the stock and
                // never counts a use. A drop of several charges within one tick counts as one
                // dash.
                if (prevStock >= 0 && stock < prevStock)
                {
                    bool chained = readySince >= 0f && (now - readySince) <= Grace;
                    streak = chained ? streak + 1 : 1;
                    if (streak >= Goal) Grant();
                    readySince = stock > 0 ? now : -1f;
                }
                else if (stock > 0 && readySince < 0f) readySince = now;

                // A charge left unused for longer than Grace breaks the chain.
                if (readySince >= 0f && stock > 0 && now - readySince > Grace) streak = 0;
                prevStock = stock;
            }
            catch { }
        }
    }

    // Deus Ex Machina parrying an attack by the final boss unlocks Focused Strike.
    [HarmonyPatch(typeof(HealthComponent), "ProcParry")]
    static class ParryHook
    {
        static void GrantLocally(string id, CharacterMaster master)
        {
            try
            {
                var def = AchievementManager.GetAchievementDef(id);
                if (def == null || !master)
                {
                    Plugin.Log.LogWarning("Focused Strike unlock: no achievement " + id);
                    return;
                }
                // Grant to the local users whose character parried.
                foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                {
                    if (user == null || user.currentNetworkUser == null
                        || user.currentNetworkUser.master != master) continue;
                    var manager = AchievementManager.GetUserAchievementManager(user);
                    if (manager == null) continue;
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

        static void Postfix(HealthComponent __instance, RoR2.DamageInfo __0)
        {
            try
            {
                // The postfix runs wherever ProcParry runs, but only the server grants.
                if (!NetworkServer.active) return;
                if (!__instance || !__instance.body) return;
                if (!SkillLocks.Installed("com.Forced_Reassembly.SkillsReturns")) return;
                CharacterBody attacker = (__0 != null && __0.attacker)
                    ? __0.attacker.GetComponent<CharacterBody>() : null;
                // Every parry is logged; only the final-boss check gates the grant.
                Plugin.Log.LogInfo("Deus Ex Machina parry by " + __instance.body.name
                    + " against " + (attacker ? attacker.name : "nothing")
                    + (attacker && SkillLocks.IsFinalBoss(attacker) ? " (final boss)" : ""));
                // Parries with no attacker body, such as environmental damage, never grant.
                if (!attacker || !SkillLocks.IsFinalBoss(attacker)) return;
                // This must match the identifier registered for SkFocusedStrikeAchievement. The
                // server tracker path and the local grant both run.
                SkillLocks.Grant("EvrotorSkFocusedStrike", __instance.body.master);
                GrantLocally("EvrotorSkFocusedStrike", __instance.body.master);
            }
            catch { }
        }
    }

    /// <summary>
    /// SkillServer.Handle compares this identifier with the id passed to SkillLocks grants, so it
    /// must match grant calls such as the one in ParryHook.
    /// </summary>
    [RegisterAchievement("EvrotorSkBurstFire", "Skins.Evrotor.EvrotorSkBurstFire", null, 5, typeof(SkillServer))]
    public class SkBurstFireAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkHeavyBullets", "Skins.Evrotor.EvrotorSkHeavyBullets", null, 5, typeof(SkillServer))]
    public class SkHeavyBulletsAchievement : ServerTrackedAchievement { }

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

    [RegisterAchievement("EvrotorSkDynamite", "Skins.Evrotor.EvrotorSkDynamite", null, 5, typeof(SkillServer))]
    public class SkDynamiteAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkCrate", "Skins.Evrotor.EvrotorSkCrate", null, 5, typeof(SkillServer))]
    public class SkCrateAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkUpdateMode", "Skins.Evrotor.EvrotorSkUpdateMode", null, 5, typeof(SkillServer))]
    public class SkUpdateModeAchievement : ServerTrackedAchievement { }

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

    [RegisterAchievement("EvrotorSkLitRocket", "Skins.Evrotor.EvrotorSkLitRocket", null, 5, typeof(SkillServer))]
    public class SkLitRocketAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkBoulder", "Skins.Evrotor.EvrotorSkBoulder", null, 5, typeof(SkillServer))]
    public class SkBoulderAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkNanoStream", "Skins.Evrotor.EvrotorSkNanoStream", null, 5, typeof(SkillServer))]
    public class SkNanoStreamAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkBrimstone", "Skins.Evrotor.EvrotorSkBrimstone", null, 5, typeof(SkillServer))]
    public class SkBrimstoneAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkThunderbolt", "Skins.Evrotor.EvrotorSkThunderbolt", null, 5, typeof(SkillServer))]
    public class SkThunderboltAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkTectonic", "Skins.Evrotor.EvrotorSkTectonic", null, 5, typeof(SkillServer))]
    public class SkTectonicAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkCumulonimbus", "Skins.Evrotor.EvrotorSkCumulonimbus", null, 5, typeof(SkillServer))]
    public class SkCumulonimbusAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkFlashFrost", "Skins.Evrotor.EvrotorSkFlashFrost", null, 5, typeof(SkillServer))]
    public class SkFlashFrostAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkSuperbolide", "Skins.Evrotor.EvrotorSkSuperbolide", null, 5, typeof(SkillServer))]
    public class SkSuperbolideAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkCrashingWave", "Skins.Evrotor.EvrotorSkCrashingWave", null, 5, typeof(SkillServer))]
    public class SkCrashingWaveAchievement : ServerTrackedAchievement { }

    /// <summary>
    /// This one has no server tracker; the client counts it in RiptideAchievementBase.
    /// </summary>
    [RegisterAchievement("EvrotorSkRiptide", "Skins.Evrotor.EvrotorSkRiptide", null, 5, null)]
    public class SkRiptideAchievement : RiptideAchievementBase { }

    [RegisterAchievement("EvrotorSkZandatsu", "Skins.Evrotor.EvrotorSkZandatsu", null, 5, typeof(SkillServer))]
    public class SkZandatsuAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkCrossingStorms", "Skins.Evrotor.EvrotorSkCrossingStorms", null, 5, typeof(SkillServer))]
    public class SkCrossingStormsAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkFocusedStrike", "Skins.Evrotor.EvrotorSkFocusedStrike", null, 5, typeof(SkillServer))]
    public class SkFocusedStrikeAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkUprooting", "Skins.Evrotor.EvrotorSkUprooting", null, 5, typeof(SkillServer))]
    public class SkUprootingAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkStimulate", "Skins.Evrotor.EvrotorSkStimulate", null, 5, typeof(SkillServer))]
    public class SkStimulateAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkOrganism", "Skins.Evrotor.EvrotorSkOrganism", null, 5, typeof(SkillServer))]
    public class SkOrganismAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkNeutropenia", "Skins.Evrotor.EvrotorSkNeutropenia", null, 5, typeof(SkillServer))]
    public class SkNeutropeniaAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkHelpingHand", "Skins.Evrotor.EvrotorSkHelpingHand", null, 5, typeof(SkillServer))]
    public class SkHelpingHandAchievement : ServerTrackedAchievement { }

    // Skill variants: remove a few, reorder a few, and swap in embedded icons.
    [HarmonyPatch(typeof(SkillCatalog), "SetSkillFamilies")]
    static class SkillTweaks
    {
        internal static readonly System.Collections.Generic.HashSet<string> Removed = new System.Collections.Generic.HashSet<string>
        {
            "HUNTRESS_SKILLSMAS_MANUALAIM_NAME",
            "CAPTAIN_SKILLSMAS_REUSEABLEBEACON_NAME",
            "BANDIT2_SKILLSMAS_CHAINKILLBUFF_NAME",
            "BANDIT2_SKILLSMAS_SUPERBLEEDBARRAGE_NAME",
            "LOADER_SKILLSMAS_QUICKGRAPPLE_NAME",
            "LOADER_SKILLSMAS_STOPBARRIERDECAY_NAME",
        };

        // Icons by skill name token, loaded from embedded resources.
        private static readonly System.Collections.Generic.Dictionary<string, string> Icons = new System.Collections.Generic.Dictionary<string, string>
        {
            {"MAGE_SKILLSMAS_PRIMARY_WATER_NAME", "WaterBolt.png"},
            {"MAGE_SKILLSMAS_SPECIAL_WATER_NAME", "CrashingWave.png"},
        };

        // Runs before the catalog populates itself from the families, so
        // removal here carries through.
        static void Prefix(SkillFamily[] newSkillFamilies)
        {
            try
            {
                if (newSkillFamilies == null) return;
                foreach (var family in newSkillFamilies)
                {
                    if (family == null || family.variants == null) continue;
                    var list = new System.Collections.Generic.List<SkillFamily.Variant>(family.variants);
                    // An out-of-range default index gives null here, which later maps the default
                    // to variant 0.
                    var def = family.defaultVariantIndex < (uint)list.Count ? list[(int)family.defaultVariantIndex].skillDef : null;
                    int removed = list.RemoveAll(v => v.skillDef != null && Removed.Contains(v.skillDef.skillNameToken));
                    // Move Rapid Fire With Reload ahead of Heavy Bullets, after the
                    // remove pass.
                    int rfwr = list.FindIndex(v => v.skillDef != null && v.skillDef.skillNameToken == "COMMANDO_SKILLSMAS_RAPIDFIREWITHRELOAD_NAME");
                    int hb = list.FindIndex(v => v.skillDef != null && v.skillDef.skillNameToken == "COMMANDO_SKILLSMAS_HEAVYBULLETS_NAME");
                    bool reordered = false;
                    // hb >= 0 together with rfwr > hb means both variants were found and Rapid
                    // Fire With Reload sits later. Because rfwr > hb, RemoveAt(rfwr) does not
                    // shift hb, so the insert lands exactly in Heavy Bullets' old slot.
                    if (rfwr > hb && hb >= 0)
                    {
                        var v = list[rfwr];
                        list.RemoveAt(rfwr);
                        list.Insert(hb, v);
                        reordered = true;
                    }
                    // Put the ice utility first.
                    int ice = list.FindIndex(v => v.skillDef != null && v.skillDef.skillNameToken == "MAGE_UTILITY_ICE_NAME");
                    // When ice is 0 it is already first, and when it is -1 it is absent; both
                    // cases are left alone.
                    if (ice > 0)
                    {
                        var v = list[ice];
                        list.RemoveAt(ice);
                        list.Insert(0, v);
                        reordered = true;
                    }
                    // Families that nothing changed keep their original variants array.
                    if (removed == 0 && !reordered) continue;
                    family.variants = list.ToArray();
                    // defaultVariantIndex is an index into the old array; map the
                    // recorded default's skillDef to its new position.
                    int newDefault = def != null ? list.FindIndex(v => v.skillDef == def) : 0;
                    // If the recorded default was removed, FindIndex returns -1 and the default
                    // falls back to 0. Example: variants [A, B, C] with default 1 (B); removing A
                    // gives [B, C] with default 0. Moving the ice utility to the front does not
                    // make it the default.
                    family.defaultVariantIndex = (uint)Math.Max(0, newDefault);
                    if (removed > 0) Plugin.Log.LogInfo("Removed " + removed + " skill(s) from " + family.name + ".");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
            }
        }

        /// <summary>
        /// This reads SkillCatalog.allSkillDefs, so it must run after the catalog is populated.
        /// </summary>
        internal static void SwapIcons()
        {
            foreach (var def in SkillCatalog.allSkillDefs)
            {
                string file;
                if (def == null || def.skillNameToken == null || !Icons.TryGetValue(def.skillNameToken, out file)) continue;
                var sprite = Load(file);
                if (sprite) def.icon = sprite;
            }
        }

        static Sprite Load(string file)
        {
            try
            {
                // The name must equal the manifest resource name exactly. A null stream leaves the
                // skill's existing icon unchanged.
                using (var s = typeof(SkillTweaks).Assembly.GetManifestResourceStream(file))
                {
                    if (s == null) return null;
                    var bytes = new byte[s.Length];
                    s.Read(bytes, 0, bytes.Length);
                    // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                    // image.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(tex, bytes)) return null;
                    // Clamp keeps the sprite edges from sampling the opposite side of the texture.
                    tex.wrapMode = TextureWrapMode.Clamp;
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't load icon " + file + ": " + e.Message);
                return null;
            }
        }
    }

    // Polar Vortex: a cold-element kill on the final boss counts, not just a
    // kill on a frozen target. Also rewrites the achievement's description.
    internal static class PolarVortexFix
    {
        internal const string OldDesc = "As Artificer, freeze and execute the King of Nothing.";
        internal const string NewDesc = "As Artificer, kill the final boss with an ice ability.";
        internal const string DescToken = "EVROTOR_POLARVORTEX_ACHIEVEMENT_DESCRIPTION";

        // Prefix stashes the arguments; the transpiler replaces the frozen test
        // with IceHit and the hardcoded body lookup with MatchBoss.
        [ThreadStatic] static DamageInfo current;
        /// <summary>
        /// The transpiled calls to IceHit and MatchBoss cannot see the patched method's arguments,
        /// so Prefix copies them here first. ThreadStatic keeps a call on one thread from reading
        /// another thread's values.
        /// </summary>
        [ThreadStatic] static HealthComponent victim;

        internal static void Install(Harmony harmony)
        {
            try
            {
                var t = AccessTools.TypeByName("ArtificerExtended.Unlocks.AbsoluteZeroUnlock");
                var m = t != null ? AccessTools.Method(t, "ExecuteMithrixCheck") : null;
                // If the other mod's method is missing, neither the patch nor the description
                // change is applied.
                if (m == null) return;
                harmony.Patch(m,
                    prefix: new HarmonyMethod(typeof(PolarVortexFix), "Prefix"),
                    transpiler: new HarmonyMethod(typeof(PolarVortexFix), "Transpiler"));

                // And the description shown in the achievement panel.
                LanguagePatch.ValueRenames[OldDesc] = NewDesc;
                Plugin.Tokens[DescToken] = NewDesc;
                // Any achievement whose identifier contains "AbsoluteZero", ignoring case, gets
                // the new description token.
                foreach (var def in AchievementManager.allAchievementDefs)
                    if (def != null && def.identifier != null && def.identifier.IndexOf("AbsoluteZero", StringComparison.OrdinalIgnoreCase) >= 0)
                        def.descriptionToken = DescToken;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Polar Vortex unlock change skipped: " + e.Message);
            }
        }

        static void Prefix(object[] __args)
        {
            // This assumes the patched method takes the HealthComponent second and the DamageInfo
            // third. A type that doesn't match leaves the field null, so IceHit returns false and
            // MatchBoss falls back to the catalog lookup.
            current = __args.Length > 2 ? __args[2] as DamageInfo : null;
            victim = __args.Length > 1 ? __args[1] as HealthComponent : null;
        }

        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> code)
        {
            var frozen = AccessTools.PropertyGetter(typeof(HealthComponent), "isInFrozenState");
            var ice = AccessTools.Method(typeof(PolarVortexFix), "IceHit");
            var find = AccessTools.Method(typeof(BodyCatalog), "FindBodyIndex", new Type[] { typeof(string) });
            var boss = AccessTools.Method(typeof(PolarVortexFix), "MatchBoss");
            foreach (var ci in code)
            {
                // Every call to the isInFrozenState getter becomes a static call to IceHit. The
                // HealthComponent the getter would have read is already on the stack and becomes
                // IceHit's argument, so the stack stays balanced whether the original used call or
                // callvirt. Every FindBodyIndex(string) call in the method is swapped for
                // MatchBoss, not just the first.
                if ((ci.opcode == System.Reflection.Emit.OpCodes.Callvirt || ci.opcode == System.Reflection.Emit.OpCodes.Call) && object.Equals(ci.operand, frozen))
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, ice);
                else if (ci.opcode == System.Reflection.Emit.OpCodes.Call && object.Equals(ci.operand, find))
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, boss);
                else
                    yield return ci;
            }
        }

        // The victim's body if it is the final boss; otherwise the original
        // catalog lookup.
        public static BodyIndex MatchBoss(string name)
        {
            var hc = victim;
            // Returning the victim's own index makes the original comparison against the looked-up
            // boss index succeed for any body that IsFinalBoss accepts.
            if (hc && hc.body && SkillLocks.IsFinalBoss(hc.body)) return hc.body.bodyIndex;
            return BodyCatalog.FindBodyIndex(name);
        }

        /// <summary>
        /// These are substrings of a lowercased name, so "freez" matches both "Freeze" and
        /// "Freezing".
        /// </summary>
        static readonly string[] IceWords = { "ice", "frost", "freez", "cryo", "snow", "icicle", "vortex", "glacial", "blizzard", "cold", "chill" };

        public static bool IceHit(HealthComponent hc)
        {
            var dmg = current;
            if (dmg == null) return false;
            if ((dmg.damageType.damageType & RoR2.DamageType.Freeze2s) != 0) return true;
            // Otherwise look for a cold word in the name of an inflictor other
            // than the attacker.
            var inflictor = dmg.inflictor;
            // The inflictor must be set and differ from the attacker. A hit whose inflictor is the
            // attacking body itself has no skill object whose name could be tested.
            if (inflictor && dmg.attacker && inflictor != dmg.attacker)
            {
                var n = inflictor.name.ToLowerInvariant();
                foreach (var w in IceWords) if (n.Contains(w)) return true;
            }
            return false;
        }
    }
}
