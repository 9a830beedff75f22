/*
 * Looks up an ActivateMerc(GameObject, GameObject) method by reflection and, only when it exists,
 * patches the states of two Mercenary skills from other mods, which it finds by scanning all
 * loaded types. Each prefix reads static GameObject fields of the state types and passes every
 * non-null one, along with the state machine's GameObject, to that method. The parry state's
 * OnEnter also swaps its static start effect for an Addressables prefab while it runs. Harmony's
 * __state carries the old value, and a finalizer puts it back. Install failures are logged at
 * debug level; prefix failures are swallowed so the skill states keep running.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

// Runs the effect replacer's Merc activation on the effects of the modded Mercenary skills.
namespace ChallengingUnlocks
{
    internal static class MercSkillColors
    {
        /// <summary>
        /// Stays null when the replacer type or its method is missing; Install then returns before
        /// any patch, so no prefix can reach an Invoke on it.
        /// </summary>
        private static MethodInfo activate;
        /// <summary>
        /// Static fields, read with GetValue(null); a null entry here is skipped by Activate, so a
        /// renamed field only drops that one effect.
        /// </summary>
        private static FieldInfo ripSwirl, ripHit;
        private static FieldInfo fsStart, fsImpact, fsSlash, evisHit;
        /// <summary>
        /// Loaded once at install, and WaitForCompletion blocks until the asset is ready.
        /// </summary>
        private static GameObject exposeConsume;

        internal static void Install(Harmony harmony)
        {
            try
            {
                Type effectReplacer = AccessTools.TypeByName("WolfoQoL_Client.Skins.EffectReplacer");
                activate = effectReplacer == null ? null
                    : AccessTools.Method(effectReplacer, "ActivateMerc", new[] { typeof(GameObject), typeof(GameObject) });
                if (activate == null) return;

                // Matched by simple name plus a namespace fragment, so no compile-time reference
                // to the other mod is needed.
                Type rip = FindType("BladeRollState", "Skillsmas");
                if (rip != null)
                {
                    ripSwirl = AccessTools.Field(rip, "swirlEffectPrefab");
                    ripHit = AccessTools.Field(rip, "hitEffectPrefab");
                    Patch(harmony, rip, "RiptidePrefix", "OnEnter", "FixedUpdate");
                }

                Type fs = FindType("FireParry", "SkillsReturns.SkillStates.Merc");
                if (fs != null)
                {
                    fsStart = AccessTools.Field(fs, "startEffect");
                    fsImpact = AccessTools.Field(fs, "impactEffect");
                    fsSlash = AccessTools.Field(fs, "slashEffect");
                    // A field of the game's own Evis state, passed along with the parry's effects.
                    evisHit = AccessTools.Field(typeof(EntityStates.Merc.Evis), "hitEffectPrefab");
                    // OnEnter gets the expose consume effect in place of its start effect; the original
                    // is put back by the finalizer.
                    exposeConsume = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercExposeConsumeEffect.prefab").WaitForCompletion();
                    Patch(harmony, fs, "ParryPrefix", "FixedUpdate", "FireAttack", "FireAttackServer");
                    MethodInfo enter = AccessTools.Method(fs, "OnEnter");
                    if (enter != null)
                        harmony.Patch(enter,
                            prefix: new HarmonyMethod(typeof(MercSkillColors), nameof(ParryEnterPrefix)),
                            finalizer: new HarmonyMethod(typeof(MercSkillColors), nameof(ParryEnterFinalizer)));
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Merc skill colours: " + e.Message); }
        }

        /// <summary>
        /// Returns the first loaded type whose Name equals name exactly and whose FullName contains
        /// hint, or null if none does. For example, a type
        /// "SkillsReturns.SkillStates.Merc.FireParry" matches ("FireParry",
        /// "SkillsReturns.SkillStates.Merc"). A null FullName is treated as "" so the check cannot
        /// throw.
        /// </summary>
        private static Type FindType(string name, string hint)
        {
            foreach (Type t in AccessTools.AllTypes())
                if (t.Name == name && (t.FullName ?? "").Contains(hint)) return t;
            return null;
        }

        /// <summary>
        /// Gives every listed method that exists on t the same prefix, named by string; an absent
        /// method is skipped without stopping the others.
        /// </summary>
        private static void Patch(Harmony harmony, Type t, string prefix, params string[] methods)
        {
            foreach (string m in methods)
            {
                MethodInfo target = AccessTools.Method(t, m);
                if (target != null)
                    harmony.Patch(target, prefix: new HarmonyMethod(typeof(MercSkillColors), prefix));
            }
        }

        private static void Activate(EntityStates.EntityState st, params FieldInfo[] fields)
        {
            // Unity's bool conversion treats a destroyed outer as false, so a state without a live
            // owner returns here before any effect is touched.
            GameObject root = st.outer ? st.outer.gameObject : null;
            if (!root) return;
            foreach (FieldInfo f in fields)
            {
                GameObject fx = f == null ? null : f.GetValue(null) as GameObject;
                // Non-GameObject or null field values are skipped.
                if (fx) activate.Invoke(null, new object[] { fx, root });
            }
        }

        private static void RiptidePrefix(EntityStates.EntityState __instance)
        {
            try { Activate(__instance, ripSwirl, ripHit); } catch { }
        }

        private static void ParryPrefix(EntityStates.EntityState __instance)
        {
            try { Activate(__instance, fsImpact, fsSlash, evisHit); } catch { }
        }

        /// <summary>
        /// __state is set to null first so the finalizer restores nothing when no swap took place.
        /// </summary>
        private static void ParryEnterPrefix(EntityStates.EntityState __instance, out object __state)
        {
            __state = null;
            try
            {
                Activate(__instance, fsImpact, fsSlash, evisHit);
                if (fsStart != null && exposeConsume)
                {
                    // The original is saved before overwriting; the field is static, so the swap
                    // affects every instance of the state until the finalizer runs.
                    __state = fsStart.GetValue(null);
                    fsStart.SetValue(null, exposeConsume);
                    // exposeConsume is not one of the fields Activate reads, so it is activated
                    // directly here.
                    activate.Invoke(null, new object[] { exposeConsume, __instance.outer.gameObject });
                }
            }
            catch { }
        }

        /// <summary>
        /// Harmony runs this after OnEnter whether or not it threw. Returning __exception unchanged
        /// rethrows the same exception, or none when it is null.
        /// </summary>
        private static Exception ParryEnterFinalizer(Exception __exception, object __state)
        {
            if (__state != null)
                try { fsStart.SetValue(null, __state); } catch { }
            return __exception;
        }
    }
}
