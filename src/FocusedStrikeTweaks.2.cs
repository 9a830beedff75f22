/*
 * Adjusts a parry skill from another assembly, found by type name at runtime, using reflection and
 * Harmony patches. Install writes its static damage field, rewrites the description and cooldown,
 * then hooks the counter attack, its FixedUpdate and OnExit, HealthComponent.TakeDamage and the
 * wind-up state's OnEnter. Per-body dictionaries carry state between these hooks: NewWindow clears
 * the hit flags, ClassifyHit sets them while the parry buff is up, and ParryResult and Check read
 * them through OnlySelf to choose between a reset and a halved cooldown. ParryResult also counts
 * landed parries in streak, and SpendConcentrated later trades the resulting buff for the sure
 * proc buff.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ChallengingUnlocks
{
    // Tweaks to SkillsReturns' Focused Strike (the Merc parry):
    //  - Perfect parries use a higher damage coefficient, and the description shows the numbers.
    //  - The cooldown is 10s.
    //  - The invulnerability after the counter lasts 0.65s instead of 0.3s.
    //  - A parry that only caught your own or allied damage shortens this skill's cooldown by
    //    half instead of resetting it.
    //  - Three landed parries in a row grant the Concentrated buff, which is traded for the
    //    game's sure proc buff on your next skill hit.
    //  - A parry effect plays on you whenever a parry lands.
    internal static class FocusedStrikeTweaks
    {
        /// <summary>
        /// Written by LongerImmunity in place of the first 0.3 literal in FireAttackServer.
        /// </summary>
        private const float ExtraImmunity = 0.65f;
        private const float Cooldown = 10f;
        /// <summary>
        /// Stored into FireParry's static perfectDamageCoefficient; the description shows it times
        /// 100, so 20 reads as 2000%.
        /// </summary>
        private const float PerfectDamage = 20f;
        private const float SelfParryRefund = 0.5f;

        /// <summary>
        /// PrepParry's type; a GenericSkill counts as this skill when its activation state type
        /// equals it.
        /// </summary>
        private static Type prepType;

        // Hits are recorded per body by a HealthComponent.TakeDamage prefix while the parry buff
        // is up, and cleared when a new window starts. Check runs every frame of the counter and
        // once more on exit, resetting the cooldown at most once per state.
        private static readonly ConditionalWeakTable<object, object> refunded
            = new ConditionalWeakTable<object, object>();
        /// <summary>
        /// Consecutive landed parries per body; goes back to 0 on an empty window and after
        /// reaching three.
        /// </summary>
        private static readonly Dictionary<CharacterBody, int> streak = new Dictionary<CharacterBody, int>();
        /// <summary>
        /// Set when a hostile hit lands under the parry buff; stays true until NewWindow removes
        /// the entry.
        /// </summary>
        private static readonly Dictionary<CharacterBody, bool> realHit = new Dictionary<CharacterBody, bool>();
        /// <summary>
        /// Set when an own, allied or sourceless-attacker hit lands under the parry buff; cleared
        /// the same way.
        /// </summary>
        private static readonly Dictionary<CharacterBody, bool> selfHit = new Dictionary<CharacterBody, bool>();
        /// <summary>
        /// buffF is FireParry's static parryBuff, read on every use; countF is its per-instance
        /// parryCount, where a value above 0 means the parry landed.
        /// </summary>
        private static FieldInfo buffF, countF;

        // The game's SureProc buff; Concentrated is traded for it on the next skill hit.
        private static RoR2.BuffDef sureProc;
        private static GameObject parryText;
        /// <summary>
        /// Built by the static initializer, so it exists before Install runs; code that uses it
        /// first checks that its buffIndex is not None.
        /// </summary>
        internal static readonly BuffDef Concentrated = MakeBuff();

        /// <summary>
        /// canStack is false, so the body holds at most one stack at a time.
        /// </summary>
        private static BuffDef MakeBuff()
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = "Concentrated";
            buff.buffColor = new Color(0.33f, 0.66f, 1f);
            buff.canStack = false;
            buff.isDebuff = false;
            return buff;
        }

        /// <summary>
        /// If either type is missing, Install returns before any change; any exception stops the
        /// remaining steps and is logged at debug level only.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            try
            {
                var fire = AccessTools.TypeByName("SkillsReturns.SkillStates.Merc.Parry.FireParry");
                prepType = AccessTools.TypeByName("SkillsReturns.SkillStates.Merc.Parry.PrepParry");
                if (fire == null || prepType == null) return;

                // Forces FireParry's static initializer to run now, so it has already set its
                // fields and cannot overwrite the value written below.
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(fire.TypeHandle);
                var perfectField = AccessTools.Field(fire, "perfectDamageCoefficient");
                var normalField = AccessTools.Field(fire, "damageCoefficient");
                if (perfectField != null) perfectField.SetValue(null, PerfectDamage);
                if (perfectField != null && normalField != null)
                {
                    // Both values are read back after the write, so the description shows what the
                    // game will actually use.
                    Describe((float)normalField.GetValue(null), (float)perfectField.GetValue(null));
                }

                // The result of a parry is handled once the counter attack has been fired on
                // the server; the same method also gets the longer invulnerability.
                var attack = AccessTools.Method(fire, "FireAttackServer");
                countF = AccessTools.Field(fire, "parryCount");
                if (attack != null)
                {
                    harmony.Patch(attack,
                        postfix: new HarmonyMethod(typeof(FocusedStrikeTweaks),
                            nameof(ParryResult)),
                        transpiler: new HarmonyMethod(typeof(FocusedStrikeTweaks),
                            nameof(LongerImmunity)));
                }

                // Runs before the FixedUpdate, OnExit, TakeDamage and OnEnter patches, so an
                // exception thrown inside it means none of those are applied.
                SetupConcentrated(harmony);
                buffF = AccessTools.Field(fire, "parryBuff");
                var fixedUpdate = AccessTools.Method(fire, "FixedUpdate");
                var onExit = AccessTools.Method(fire, "OnExit");
                // Check runs after each FixedUpdate and, as a prefix, before OnExit's own code, so
                // it sees the buff count and parryCount before the state exits.
                if (fixedUpdate != null)
                    harmony.Patch(fixedUpdate, postfix: new HarmonyMethod(typeof(FocusedStrikeTweaks), nameof(Check)));
                if (onExit != null)
                    harmony.Patch(onExit, prefix: new HarmonyMethod(typeof(FocusedStrikeTweaks), nameof(Check)));

                // Self-damage detection: any hit taken under the parry buff whose attacker is
                // missing, you, or on your team counts as own/ally damage.
                var take = AccessTools.Method(typeof(RoR2.HealthComponent), "TakeDamage",
                    new[] { typeof(RoR2.DamageInfo) });
                if (take != null)
                    harmony.Patch(take, prefix: new HarmonyMethod(typeof(FocusedStrikeTweaks),
                        nameof(ClassifyHit)));

                // A new window resets this body's record, so each parry is judged on its own hits.
                var prepEnter = AccessTools.Method(prepType, "OnEnter");
                if (prepEnter != null)
                    harmony.Patch(prepEnter, postfix: new HarmonyMethod(typeof(FocusedStrikeTweaks),
                        nameof(NewWindow)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Focused Strike tweaks: " + e.Message);
            }
        }

        /// <summary>
        /// The assignment overwrites the entry on each call. Every skill def whose name token
        /// matches gets the new description token and the 10s cooldown, and the old cooldown is
        /// logged; if the catalog is still empty at call time, no def changes.
        /// </summary>
        private static void Describe(float normal, float perfect)
        {
            // A token of our own, so the stock description stays untouched.
            Plugin.Tokens["EVROTOR_FOCUSEDSTRIKE_DESCRIPTION"] =
                "Hold to sheathe your weapon. Release before an incoming strike to " +
                $"<style=cIsDamage>parry</style> enemy attacks for " +
                $"<style=cIsDamage>{Mathf.RoundToInt(normal * 100)}%-{Mathf.RoundToInt(perfect * 100)}% damage</style>. " +
                "Perfect parries <style=cIsUtility>Expose</style> enemies, " +
                "<style=cIsUtility>reset this skill's cooldown</style> " +
                "and grant <style=cIsUtility>invulnerability</style>. " +
                "Three perfect parries in a row grant <style=cIsUtility>Concentrated</style>, " +
                "making your next skill hit a <style=cIsDamage>guaranteed proc</style>.";

            foreach (var def in SkillCatalog.allSkillDefs)
            {
                if (!def || def.skillNameToken != "MERC_SECONDARY_SKILLSRETURNS_PARRY_NAME") continue;
                def.skillDescriptionToken = "EVROTOR_FOCUSEDSTRIKE_DESCRIPTION";

                Plugin.Log.LogInfo($"Focused Strike cooldown {def.baseRechargeInterval}s -> {Cooldown}s");
                def.baseRechargeInterval = Cooldown;
            }

        }

        /// <summary>
        /// Takes the first public static SureProc field on any type named Buffs in the game
        /// assembly. If none is found, Concentrated gets no icon and neither the visual nor the
        /// trade patches are installed.
        /// </summary>
        private static void SetupConcentrated(Harmony harmony)
        {
            foreach (var type in typeof(BuffDef).Assembly.GetTypes())
            {
                if (type.Name != "Buffs") continue;
                var field = type.GetField("SureProc", BindingFlags.Public | BindingFlags.Static);
                if (field != null && field.GetValue(null) is BuffDef def)
                {
                    sureProc = def;
                    break;
                }
            }
            if (!sureProc) return;

            Concentrated.iconSprite = sureProc.iconSprite;

            // Wherever the body's visuals check for SureProc, Concentrated counts as well.
            foreach (var method in new[]
            {
                AccessTools.Method(typeof(CharacterBody), "UpdateAllTemporaryVisualEffects"),
                AccessTools.Method(typeof(CharacterModel), "UpdateOverlays"),
                AccessTools.Method(typeof(CharacterModel), "UpdateOverlayStates"),
            })
            {
                if (method != null)
                    harmony.Patch(method, transpiler: new HarmonyMethod(
                        typeof(FocusedStrikeTweaks), nameof(SureProcLook)));
            }

            // Trade Concentrated for SureProc right before a skill hit is processed.
            var process = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            if (process != null)
                harmony.Patch(process, prefix: new HarmonyMethod(
                    typeof(FocusedStrikeTweaks), nameof(SpendConcentrated)));
        }

        /// <summary>
        /// Rewrites each HasBuff(BuffDef) call that comes directly after loading SureProc into a
        /// static call to HasLook. The stack still holds the body and the buff, so the arguments
        /// line up. For example, "ldsfld SureProc; callvirt HasBuff" becomes "ldsfld SureProc; call
        /// HasLook".
        /// </summary>
        private static IEnumerable<CodeInstruction> SureProcLook(
            IEnumerable<CodeInstruction> code)
        {
            var hasBuff = AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.HasBuff),
                new[] { typeof(BuffDef) });
            var mine = AccessTools.Method(typeof(FocusedStrikeTweaks), nameof(HasLook));
            bool afterSure = false;
            foreach (var ci in code)
            {
                if (afterSure && (ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call) &&
                    Equals(ci.operand, hasBuff))
                {
                    ci.opcode = OpCodes.Call;
                    ci.operand = mine;
                }
                // Recomputed for every instruction, so only the instruction that directly follows
                // the load can be replaced.
                afterSure = ci.opcode == OpCodes.Ldsfld && ci.operand is FieldInfo f &&
                            f.Name == "SureProc";
                yield return ci;
            }
        }

        /// <summary>
        /// True for the buff that was asked about or for Concentrated; a destroyed or null body
        /// gives false.
        /// </summary>
        private static bool HasLook(CharacterBody body, BuffDef def)
        {
            return body && (body.HasBuff(def) ||
                            (Concentrated.buffIndex != BuffIndex.None && body.HasBuff(Concentrated)));
        }

        /// <summary>
        /// A postfix on FireAttackServer that works only on the server. When parryCount is above 0,
        /// it shows the effect, and with authority it halves the cooldown for an own-damage-only
        /// parry or resets it otherwise. For streaks, three landed parries in a row go 1, 2, 3,
        /// then Concentrated is granted and the count drops back to 0.
        /// </summary>
        private static void ParryResult(EntityState __instance)
        {
            try
            {
                if (!UnityEngine.Networking.NetworkServer.active || countF == null) return;
                var body = __instance.outer ? __instance.outer.GetComponent<CharacterBody>() : null;
                if (!body) return;

                if (Convert.ToInt32(countF.GetValue(__instance)) > 0)
                {
                    ShowParryText(body);
                    // Skill stock is changed only where this instance has effective authority over
                    // the body.
                    if (RoR2.Util.HasEffectiveAuthority(body.gameObject))
                    {
                        if (OnlySelf(body))
                            ShortenSkill(body);
                        else
                            ResetSkill(body);
                    }
                }
                if (Concentrated.buffIndex == BuffIndex.None) return;

                // A body with no entry starts from 0.
                streak.TryGetValue(body, out int perfects);
                if (Convert.ToInt32(countF.GetValue(__instance)) <= 0)
                {
                    streak[body] = 0;   // an empty window (nothing hurt you) breaks the streak
                    return;
                }
                perfects++;
                if (perfects >= 3)
                {
                    // The streak resets even when the buff is already held, so a fourth landed
                    // parry does not grant a second one.
                    if (!body.HasBuff(Concentrated)) body.AddBuff(Concentrated);
                    perfects = 0;
                }
                streak[body] = perfects;
            }
            catch { }
        }

        // The parry effect plays on every parry that lands. Enforcer's parry effect is used when
        // that mod is loaded, looked up by name; otherwise the game's own parry effect.
        private static void ShowParryText(CharacterBody body)
        {
            try
            {
                // The prefab is cached in a static after the first successful lookup; the
                // Addressables fallback blocks until loaded.
                if (!parryText)
                {
                    var enf = AccessTools.TypeByName("EntityStates.Enforcer.ProtectAndServeDeactivate");
                    var field = AccessTools.Field(enf, "parryEffectPrefab");
                    if (field != null) parryText = field.GetValue(null) as GameObject;
                    if (!parryText)
                        parryText = Addressables.LoadAssetAsync<GameObject>(
                            "RoR2/DLC3/Parry/ParryEffect.prefab").WaitForCompletion();
                }
                if (!parryText) return;

                var data = new EffectData
                {
                    origin = body.corePosition,
                    rotation = Quaternion.LookRotation(body.inputBank
                        ? body.inputBank.aimDirection : body.transform.forward),
                };
                data.SetNetworkedObjectReference(body.gameObject);
                // The third argument transmits the effect to other clients, which matters because
                // ParryResult runs only on the server.
                EffectManager.SpawnEffect(parryText, data, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Parry text: " + e.Message);
            }
        }

        /// <summary>
        /// A prefix on TakeDamageProcess. It exits when there is no attacker body, no Concentrated,
        /// or the sure proc buff is already held, so one Concentrated is never spent twice. For
        /// example, a hit whose source is Primary spends it, while a hit whose source is
        /// NoneSpecified does not.
        /// </summary>
        private static void SpendConcentrated(RoR2.DamageInfo damageInfo)
        {
            try
            {
                if (damageInfo == null || !damageInfo.attacker || !sureProc) return;
                var attacker = damageInfo.attacker.GetComponent<CharacterBody>();
                if (!attacker || !attacker.HasBuff(Concentrated) || attacker.HasBuff(sureProc)) return;
                // Only hits from the four skill slots spend it.
                if ((damageInfo.damageType.damageSource &
                     (DamageSource.Primary | DamageSource.Secondary | DamageSource.Utility | DamageSource.Special))
                    == DamageSource.NoneSpecified) return;
                if (damageInfo.procChainMask.HasProc(ProcType.SoulDeath)) return;

                attacker.RemoveBuff(Concentrated);
                attacker.AddBuff(sureProc);
            }
            catch { }
        }

        // Replaces the first 0.3s constant in FireAttackServer (the invulnerability after the
        // counter) with a longer one.
        private static IEnumerable<CodeInstruction> LongerImmunity(
            IEnumerable<CodeInstruction> code)
        {
            // The done flag limits the change to the first matching constant; the 0.001 tolerance
            // absorbs float rounding. If no such constant exists, the method body is left
            // unchanged.
            bool done = false;
            foreach (var ci in code)
            {
                if (!done && ci.opcode == OpCodes.Ldc_R4 && Math.Abs((float)ci.operand - 0.3f) < 0.001f)
                {
                    ci.operand = ExtraImmunity;
                    done = true;
                }
                yield return ci;
            }
        }

        /// <summary>
        /// A postfix on PrepParry.OnEnter, so both flags are already cleared when the window opens.
        /// </summary>
        private static void NewWindow(EntityState __instance)
        {
            var body = __instance.outer ? __instance.outer.GetComponent<CharacterBody>() : null;
            if (body) { realHit.Remove(body); selfHit.Remove(body); }
        }

        /// <summary>
        /// Counts only hits taken while the body holds the parry buff. A hit with neither attacker
        /// nor inflictor is ignored. Hostile means an attacker exists, is not the body, and is on
        /// another team, so a hit with only an inflictor is counted as self damage.
        /// </summary>
        private static void ClassifyHit(RoR2.HealthComponent __instance, RoR2.DamageInfo damageInfo)
        {
            try
            {
                var body = __instance ? __instance.body : null;
                var buff = buffF != null ? buffF.GetValue(null) as BuffDef : null;
                if (!body || !buff || damageInfo == null || !body.HasBuff(buff)) return;
                if (!damageInfo.attacker && !damageInfo.inflictor) return;

                var attacker = damageInfo.attacker;
                bool hostile = attacker && attacker != body.gameObject &&
                               RoR2.TeamComponent.GetObjectTeam(attacker) != body.teamComponent.teamIndex;
                if (hostile)
                    realHit[body] = true;
                else
                    selfHit[body] = true;

                Plugin.Log.LogDebug("Focused Strike parried " +
                    (hostile ? "enemy hit from " + attacker.name
                              : "own/ally damage (" + (attacker ? attacker.name
                                  : damageInfo.inflictor ? damageInfo.inflictor.name : "no source") + ")"));
            }
            catch { }
        }

        /// <summary>
        /// Needs at least one self hit and no hostile hit. For example, one ally hit plus one enemy
        /// hit gives false, so the cooldown is reset, not halved.
        /// </summary>
        private static bool OnlySelf(CharacterBody body)
        {
            selfHit.TryGetValue(body, out bool self);
            realHit.TryGetValue(body, out bool real);
            return self && !real;
        }

        /// <summary>
        /// Skips skills already at full stock. Advancing the recharge by half the final interval
        /// cuts a 10s wait by 5s.
        /// </summary>
        private static void ShortenSkill(CharacterBody body)
        {
            foreach (var skill in body.GetComponents<RoR2.GenericSkill>())
            {
                var def = skill ? skill.skillDef : null;
                if (!def || def.activationState.stateType != prepType || skill.stock >= skill.maxStock) continue;
                var left = skill.GetFinalRechargeInterval() * 0.5f;
                skill.RunRecharge(left);
            }
        }

        /// <summary>
        /// Resets every matching skill regardless of its current stock.
        /// </summary>
        private static void ResetSkill(CharacterBody body)
        {
            foreach (var skill in body.GetComponents<RoR2.GenericSkill>())
            {
                var def = skill ? skill.skillDef : null;
                if (!def || def.activationState.stateType != prepType) continue;
                skill.Reset();
            }
        }

        /// <summary>
        /// Per state instance, resets the cooldown once a parry shows, either as more than one
        /// stack of the parry buff or as parryCount above 0. It returns on OnlySelf, so it never
        /// undoes a halving that ParryResult chose. The instance is recorded before the reset, and
        /// the weak table does not keep finished states alive.
        /// </summary>
        private static void Check(EntityState __instance)
        {
            try
            {
                var machine = __instance.outer;
                var body = machine ? machine.GetComponent<CharacterBody>() : null;
                if (!body || !RoR2.Util.HasEffectiveAuthority(body.gameObject)) return;
                if (refunded.TryGetValue(__instance, out _)) return;

                var buff = buffF != null ? buffF.GetValue(null) as BuffDef : null;
                bool parried = buff && body.GetBuffCount(buff) > 1;
                if (!parried && countF != null && countF.DeclaringType.IsInstanceOfType(__instance))
                    parried = Convert.ToInt32(countF.GetValue(__instance)) > 0;
                if (!parried || OnlySelf(body)) return;

                refunded.Add(__instance, null);
                ResetSkill(body);
            }
            catch { }
        }
    }
}
