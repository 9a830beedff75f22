/*
 * Reworks a parry skill from another assembly, which it finds by type name through reflection.
 * Install overwrites the perfect-parry damage coefficient, swaps in a new description and a 10
 * second cooldown, and patches the firing state, the preparation state and damage handling. When
 * the parry fires, ParryResult on the server and Check on the authority both send a perfect parry
 * to Refund, except one whose window caught only own or ally damage: ParryResult advances that
 * skill's recharge by half its interval instead, and Check gives it no reset. Refund uses a weak
 * table keyed by state, so each state instance refunds at most once, and it counts against a
 * per-body reset limit. Per-body dictionaries hold the perfect-parry
 * streak that grants Concentrated, the reset counts, and the hit classification that is cleared
 * each new window. Concentrated is traded for the game's SureProc buff on the holder's next
 * qualifying hit, and it borrows that buff's icon and visuals.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using EntityStates;
using RoR2.Skills;
using UnityEngine.Networking;

namespace ChallengingUnlocks {
    internal static class FocusedStrikeTweaks {
        /// <summary>
        /// Created by the static initializer, so it exists before Install runs; while its buffIndex
        /// is None, ParryResult adds nothing and HasLook ignores it.
        /// </summary>
        internal static readonly BuffDef Concentrated = MakeBuff();
        /// <summary>
        /// Consecutive perfect parries per body; reaching 3 grants Concentrated and wraps the count
        /// back to 0.
        /// </summary>
        private static readonly Dictionary<CharacterBody, int> streak = new Dictionary<CharacterBody, int>();
        /// <summary>
        /// Keys are parry state instances that have already been handled by Refund; only their
        /// presence matters, and the weak table drops an entry once its state is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<object, object> refunded = new ConditionalWeakTable<object, object>();
        /// <summary>
        /// Set when the parry buff is up and an enemy hit arrives during the current window;
        /// cleared when a new window opens.
        /// </summary>
        private static readonly Dictionary<CharacterBody, bool> realHit = new Dictionary<CharacterBody, bool>();
        /// <summary>
        /// Set for the same window when the hit came from the body itself, an ally, or only an
        /// inflictor.
        /// </summary>
        private static readonly Dictionary<CharacterBody, bool> selfHit = new Dictionary<CharacterBody, bool>();

        /// <summary>
        /// Replaces the first 0.3 float constant found in FireAttackServer.
        /// </summary>
        const float ExtraImmunity = 0.65f;
        const float Cooldown = 10f;
        const float PerfectDamage = 20f;

        static Type prepType;
        /// <summary>
        /// Static parry buff field and per-state parry count field of the firing state, read by
        /// reflection; a count above zero is treated as a perfect parry.
        /// </summary>
        static FieldInfo buffF;
        static FieldInfo countF;
        /// <summary>
        /// The game's own guaranteed-proc buff, found by SetupConcentrated; it stays null if no
        /// match exists.
        /// </summary>
        static BuffDef sureProc;
        /// <summary>
        /// Cooldown resets granted during the current run of perfect parries, per body; a failed
        /// parry removes the entry.
        /// </summary>
        private static readonly Dictionary<CharacterBody, int> resets = new Dictionary<CharacterBody, int>();
        /// <summary>
        /// Cached effect prefab shown on each perfect parry, loaded on first use.
        /// </summary>
        static GameObject parryText;
        private const float SelfParryRefund = 0.5f;
        /// <summary>
        /// Resets allowed before one is skipped; ResetLimit adds one for each extra stock.
        /// </summary>
        const int BaseResets = 3;

        /// <summary>
        /// Builds the non-stacking Concentrated buff def; its icon is filled in later, and only if
        /// SureProc is found.
        /// </summary>
        static BuffDef MakeBuff() {
            BuffDef b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = "Concentrated";
            b.buffColor = new Color(0.33f, 0.66f, 1f);
            b.canStack = false;
            b.isDebuff = false;
            return b;
        }

        /// <summary>
        /// Nothing is patched unless both parry state types resolve; an exception stops the
        /// remaining steps and is logged at debug level, leaving any earlier patches in place.
        /// </summary>
        internal static void Install(Harmony harmony) {
            try {
                Type t = AccessTools.TypeByName("SkillsReturns.SkillStates.Merc.Parry.FireParry");
                prepType = AccessTools.TypeByName("SkillsReturns.SkillStates.Merc.Parry.PrepParry");
                if (t == null || prepType == null) return;
                // Runs the state's static constructor now, so its field initializers have already
                // run and cannot overwrite the coefficient set below.
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);

                FieldInfo perfectF = AccessTools.Field(t, "perfectDamageCoefficient");
                FieldInfo normalF = AccessTools.Field(t, "damageCoefficient");
                // Example: 20 becomes 2000% in the description built next.
                if (perfectF != null) perfectF.SetValue(null, PerfectDamage);
                if (perfectF != null && normalF != null)
                    Describe((float)normalF.GetValue(null), (float)perfectF.GetValue(null));

                // FireAttackServer gets both the immunity transpiler and the ParryResult postfix.
                MethodInfo fire = AccessTools.Method(t, "FireAttackServer");
                countF = AccessTools.Field(t, "parryCount");
                if (fire != null)
                    harmony.Patch(fire, postfix: new HarmonyMethod(typeof(FocusedStrikeTweaks), nameof(ParryResult)),
                                  transpiler: new HarmonyMethod(typeof(FocusedStrikeTweaks), nameof(LongerImmunity)));
                SetupConcentrated(harmony);
                buffF = AccessTools.Field(t, "parryBuff");
                MethodInfo fixedUpdate = AccessTools.Method(t, "FixedUpdate");
                MethodInfo onExit = AccessTools.Method(t, "OnExit");
                // Check runs after each FixedUpdate and before OnExit, so a refund is caught
                // either while the state lasts or as it ends.
                if (fixedUpdate != null) harmony.Patch(fixedUpdate, postfix: new HarmonyMethod(typeof(FocusedStrikeTweaks), nameof(Check)));
                if (onExit != null) harmony.Patch(onExit, prefix: new HarmonyMethod(typeof(FocusedStrikeTweaks), nameof(Check)));

                // The single-argument TakeDamage overload, so ClassifyHit sees each hit that lands
                // during a parry window.
                MethodInfo take = AccessTools.Method(typeof(HealthComponent), "TakeDamage", new[] { typeof(DamageInfo) });
                if (take != null)
                    harmony.Patch(take, prefix: new HarmonyMethod(typeof(FocusedStrikeTweaks), nameof(ClassifyHit)));
                // Each new parry window clears the hit classification for that body.
                MethodInfo prepOnEnter = AccessTools.Method(prepType, "OnEnter");
                if (prepOnEnter != null)
                    harmony.Patch(prepOnEnter, postfix: new HarmonyMethod(typeof(FocusedStrikeTweaks), nameof(NewWindow)));
            } catch (Exception e) {
                Plugin.Log.LogDebug("Focused Strike tweaks: " + e.Message);
            }
        }

        /// <summary>
        /// Registers the description token, then retargets each catalogued skill def whose name
        /// token matches; only defs already in SkillCatalog at this point are changed. Example:
        /// normal 3 and perfect 20 render as 300%-2000%.
        /// </summary>
        static void Describe(float normal, float perfect) {
            Plugin.Tokens["EVROTOR_FOCUSEDSTRIKE_DESCRIPTION"] =
                "Hold to sheathe your weapon. Release before an incoming strike to <style=cIsDamage>parry</style> enemy attacks for <style=cIsDamage>"
                + Mathf.RoundToInt(normal * 100f) + "%-" + Mathf.RoundToInt(perfect * 100f) + "% damage</style>. Perfect parries <style=cIsUtility>Expose</style> enemies, <style=cIsUtility>reset this skill's cooldown</style> and grant <style=cIsUtility>invulnerability</style>. Three perfect parries in a row grant <style=cIsUtility>Concentrated</style>, making your next skill hit a <style=cIsDamage>guaranteed proc</style>.";
            foreach (SkillDef def in SkillCatalog.allSkillDefs) {
                if (def && def.skillNameToken == "MERC_SECONDARY_SKILLSRETURNS_PARRY_NAME") {
                    def.skillDescriptionToken = "EVROTOR_FOCUSEDSTRIKE_DESCRIPTION";
                    Plugin.Log.LogInfo("Focused Strike cooldown " + def.baseRechargeInterval + "s -> " + Cooldown + "s");
                    def.baseRechargeInterval = Cooldown;
                }
            }
        }

        /// <summary>
        /// Scans the game assembly for the first type named Buffs with a public static BuffDef
        /// SureProc. Without it, Concentrated gets no icon and neither the visual nor the spending
        /// patches are applied, though ParryResult can still grant the buff.
        /// </summary>
        static void SetupConcentrated(Harmony harmony) {
            foreach (Type t in typeof(BuffDef).Assembly.GetTypes()) {
                if (t.Name != "Buffs") continue;
                FieldInfo f = t.GetField("SureProc", BindingFlags.Public | BindingFlags.Static);
                if (f == null || !(f.GetValue(null) is BuffDef)) continue;
                sureProc = (BuffDef)f.GetValue(null);
                break;
            }
            if (!sureProc) return;
            Concentrated.iconSprite = sureProc.iconSprite;
            // Methods that choose visuals by testing for SureProc; each one found is rewritten so
            // it also shows them for Concentrated.
            MethodInfo[] looks = new[] {
                AccessTools.Method(typeof(CharacterBody), "UpdateAllTemporaryVisualEffects"),
                AccessTools.Method(typeof(CharacterModel), "UpdateOverlays"),
                AccessTools.Method(typeof(CharacterModel), "UpdateOverlayStates") };
            foreach (MethodInfo look in looks)
                if (look != null) harmony.Patch(look, transpiler: new HarmonyMethod(typeof(FocusedStrikeTweaks), nameof(SureProcLook)));

            MethodInfo take = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            if (take != null)
                harmony.Patch(take, prefix: new HarmonyMethod(typeof(FocusedStrikeTweaks), nameof(SpendConcentrated)));
        }

        /// <summary>
        /// Swaps a HasBuff(BuffDef) call for HasLook only when it directly follows a load of a
        /// static field named SureProc. A static method taking (body, def) consumes the same stack
        /// as the instance call, so the opcode becomes Call. Other HasBuff calls are left alone.
        /// </summary>
        static IEnumerable<CodeInstruction> SureProcLook(IEnumerable<CodeInstruction> code) {
            MethodInfo hasBuff = AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.HasBuff),
                new[] { typeof(BuffDef) });
            MethodInfo mine = AccessTools.Method(typeof(FocusedStrikeTweaks), nameof(HasLook));
            bool afterSure = false;
            foreach (CodeInstruction i in code) {
                if (afterSure && (i.opcode == OpCodes.Callvirt || i.opcode == OpCodes.Call) && Equals(i.operand, hasBuff)) {
                    i.opcode = OpCodes.Call;
                    i.operand = mine;
                }
                // Set from the current instruction, so only the very next instruction can be
                // rewritten.
                afterSure = i.opcode == OpCodes.Ldsfld && i.operand is FieldInfo && ((FieldInfo)i.operand).Name == "SureProc";
                yield return i;
            }
        }
        /// <summary>
        /// Also true for a body holding Concentrated once that buff has a catalog index; a null
        /// body gives false.
        /// </summary>
        static bool HasLook(CharacterBody body, BuffDef def) {
            return body && (body.HasBuff(def) || Concentrated.buffIndex != BuffIndex.None && body.HasBuff(Concentrated));
        }

        // The parry just resolved. A perfect one refunds the cooldown, keeps track of the run,
        // and counts toward the proc.
        static void ParryResult(EntityState __instance) {
            try {
                // Server only; the refund also needs effective authority over the body here, and
                // otherwise Check on the authority side handles it.
                if (!NetworkServer.active || countF == null) return;
                CharacterBody body = __instance.outer ? __instance.outer.GetComponent<CharacterBody>() : null;
                if (!body) return;
                // A parry count above zero counts as perfect; anything else ends the current reset
                // run.
                if (Convert.ToInt32(countF.GetValue(__instance)) > 0) {
                    ShowParryText(body);
                    if (Util.HasEffectiveAuthority(body.gameObject)) {
                        if (OnlySelf(body)) ShortenSkill(body); else Refund(__instance, body);
                    }
                }
                else {
                    resets.Remove(body);
                }
                if (Concentrated.buffIndex == BuffIndex.None) return;
                int run;
                streak.TryGetValue(body, out run);
                // Example: a body at streak 2 parries perfectly, so run becomes 3, Concentrated is
                // added if absent and the streak returns to 0. A failed parry sets the streak to
                // 0.
                if (Convert.ToInt32(countF.GetValue(__instance)) <= 0) { streak[body] = 0; return; }
                run++;
                if (run >= 3) { if (!body.HasBuff(Concentrated)) body.AddBuff(Concentrated); run = 0; }
                streak[body] = run;
            }
            catch { }
        }

        static void ShowParryText(CharacterBody body) {
            try {
                // The prefab is looked up once: first from a static parryEffectPrefab field on
                // another state type, then by a blocking Addressables load. If both fail, the
                // lookup is retried on every call and nothing is shown.
                if (!parryText) {
                    FieldInfo pf = AccessTools.Field(AccessTools.TypeByName("EntityStates.Enforcer.ProtectAndServeDeactivate"),
                        "parryEffectPrefab");
                    if (pf != null) parryText = pf.GetValue(null) as GameObject;
                    if (!parryText) parryText = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/Parry/ParryEffect.prefab").WaitForCompletion();
                }
                if (parryText) {
                    // Placed at the body's core and facing its aim direction, or its forward
                    // direction when it has no input bank, then sent to clients.
                    EffectData data = new EffectData {
                        origin = body.corePosition,
                        rotation = Quaternion.LookRotation(body.inputBank ? body.inputBank.aimDirection : body.transform.forward)
                    };
                    data.SetNetworkedObjectReference(body.gameObject);
                    EffectManager.SpawnEffect(parryText, data, true);
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Parry text: " + e.Message); }
        }

        /// <summary>
        /// Prefix on TakeDamageProcess, so the swap happens before that hit is processed. The
        /// attacker must hold Concentrated and not SureProc, the low four bits of the damage source
        /// must not all be zero, and the proc chain must not already contain proc type 26; then one
        /// Concentrated becomes one SureProc.
        /// </summary>
        static void SpendConcentrated(DamageInfo damageInfo) {
            try {
                if (damageInfo == null || !damageInfo.attacker || !sureProc) return;
                CharacterBody ab = damageInfo.attacker.GetComponent<CharacterBody>();
                if (!ab || !ab.HasBuff(Concentrated) || ab.HasBuff(sureProc)) return;
                if (((int)damageInfo.damageType.damageSource & 0xF) == 0) return;
                if (damageInfo.procChainMask.HasProc((ProcType)26)) return;
                ab.RemoveBuff(Concentrated);
                ab.AddBuff(sureProc);
            }
            catch { }
        }

        // Raise the first 0.3 constant to 0.65.
        static IEnumerable<CodeInstruction> LongerImmunity(IEnumerable<CodeInstruction> code) {
            bool done = false;
            foreach (CodeInstruction i in code) {
                // The 0.001 tolerance matches the float literal; later 0.3 constants stay
                // unchanged, and a method without one passes through unchanged.
                if (!done && i.opcode == OpCodes.Ldc_R4 && Math.Abs((float)i.operand - 0.3f) < 0.001f) {
                    i.operand = ExtraImmunity;
                    done = true;
                }
                yield return i;
            }
        }

        /// <summary>
        /// Postfix on the preparation state's OnEnter, so the previous window's hit classification
        /// for this body is forgotten.
        /// </summary>
        static void NewWindow(EntityState __instance) {
            CharacterBody body = __instance.outer ? __instance.outer.GetComponent<CharacterBody>() : null;
            if (body) { realHit.Remove(body); selfHit.Remove(body); }
        }

        /// <summary>
        /// Counts only hits landing while the body holds the parry buff, and ignores a hit with
        /// neither attacker nor inflictor. An enemy hit needs an attacker that is another object on
        /// a different team, so self, ally and inflictor-only damage go to selfHit.
        /// </summary>
        static void ClassifyHit(HealthComponent __instance, DamageInfo damageInfo) {
            try {
                CharacterBody body = __instance ? __instance.body : null;
                BuffDef b = buffF != null ? buffF.GetValue(null) as BuffDef : null;
                if (!body || !b || damageInfo == null || !body.HasBuff(b)) return;
                if (damageInfo.attacker || damageInfo.inflictor) {
                    GameObject a = damageInfo.attacker;
                    bool enemy = a && a != body.gameObject && TeamComponent.GetObjectTeam(a) != body.teamComponent.teamIndex;
                    if (enemy) realHit[body] = true; else selfHit[body] = true;
                    Plugin.Log.LogDebug("Focused Strike parried " + (enemy ? "enemy hit from " + a.name
                        : "own/ally damage (" + (a ? a.name : (damageInfo.inflictor ? damageInfo.inflictor.name : "no source")) + ")"));
                }
            }
            catch { }
        }
        /// <summary>
        /// True when the window saw own or ally damage but no enemy hit; a body with no entries
        /// gives false.
        /// </summary>
        static bool OnlySelf(CharacterBody body) {
            bool self; selfHit.TryGetValue(body, out self);
            bool real; realHit.TryGetValue(body, out real);
            return self && !real;
        }
        /// <summary>
        /// For each skill slot that starts the preparation state and has stock below its maximum,
        /// advances the recharge by half the final interval; a 10 second interval advances by 5
        /// seconds.
        /// </summary>
        static void ShortenSkill(CharacterBody body) {
            foreach (GenericSkill g in body.GetComponents<GenericSkill>()) {
                SkillDef d = g ? g.skillDef : null;
                if (d && d.activationState.stateType == prepType && g.stock < g.maxStock)
                    g.RunRecharge(g.GetFinalRechargeInterval() * SelfParryRefund);
            }
        }

        /// <summary>
        /// Three plus one per stock beyond the first, taken from the first matching slot. Example:
        /// maxStock 2 gives 4, and no matching slot gives 3.
        /// </summary>
        static int ResetLimit(CharacterBody body) {
            int extra = 0;
            foreach (GenericSkill g in body.GetComponents<GenericSkill>()) {
                SkillDef d = g ? g.skillDef : null;
                if (d && d.activationState.stateType == prepType) { extra = Mathf.Max(0, g.maxStock - 1); break; }
            }
            return BaseResets + extra;
        }

        /// <summary>
        /// Marks the state first, so a second call for it from ParryResult or Check does nothing.
        /// Example with a limit of 3: perfect parries one to three reset the skill, the fourth
        /// resets nothing and zeroes the count, and the fifth resets again.
        /// </summary>
        static void Refund(EntityState state, CharacterBody body) {
            object done;
            if (refunded.TryGetValue(state, out done)) return;
            refunded.Add(state, null);
            int soFar;
            resets.TryGetValue(body, out soFar);
            if (soFar < ResetLimit(body)) { ResetSkill(body); resets[body] = soFar + 1; } else resets[body] = 0;
        }
        /// <summary>
        /// Reset is applied to each slot whose skill starts the preparation state.
        /// </summary>
        static void ResetSkill(CharacterBody body) {
            foreach (GenericSkill g in body.GetComponents<GenericSkill>()) {
                SkillDef d = g ? g.skillDef : null;
                if (d && d.activationState.stateType == prepType) g.Reset();
            }
        }
        /// <summary>
        /// Lets the authority, which may be a client, claim the refund that the server-only
        /// ParryResult cannot give it. Success means the parry buff has more than one stack, or a
        /// state of the declaring type has a positive parry count; the refunded table stops the
        /// check repeating every frame. A parry that caught only own or ally damage is not reset,
        /// and a failed one ends the authority's reset run, as ParryResult does on the server.
        /// </summary>
        static void Check(EntityState __instance) {
            try {
                EntityStateMachine esm = __instance.outer;
                CharacterBody body = esm ? esm.GetComponent<CharacterBody>() : null;
                object done;
                if (body && Util.HasEffectiveAuthority(body.gameObject) && !refunded.TryGetValue(__instance, out done)) {
                    BuffDef p = buffF != null ? buffF.GetValue(null) as BuffDef : null;
                    bool ok = p && body.GetBuffCount(p) > 1;
                    if (!ok && countF != null && countF.DeclaringType.IsInstanceOfType(__instance))
                        ok = Convert.ToInt32(countF.GetValue(__instance)) > 0;
                    if (!ok) resets.Remove(body);
                    else if (!OnlySelf(body)) Refund(__instance, body);
                }
            }
            catch { }
        }
    }
}
