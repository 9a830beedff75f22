using System;
using System.Reflection;
using System.Reflection.Emit;
using EntityStates;
using EntityStates.Merc;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ChallengingUnlocks
{
    // Gives Riptide and Focused Strike the recoloured Merc effects by handing their effect
    // prefabs to WolfoQoL's ActivateMerc on the body using them.
    internal static class MercSkillColors
    {
        private static MethodInfo activate;
        private static FieldInfo ripSwirl;    // BladeRollState.swirlEffectPrefab
        private static FieldInfo ripHit;      // BladeRollState.hitEffectPrefab
        private static FieldInfo fsStart;     // FireParry.startEffect
        private static FieldInfo fsImpact;    // FireParry.impactEffect
        private static FieldInfo fsSlash;     // FireParry.slashEffect
        private static FieldInfo evisHit;     // Evis.hitEffectPrefab
        private static GameObject exposeConsume;   // only used for Focused Strike's start effect

        internal static void Install(Harmony harmony)
        {
            try
            {
                var effectReplacer = AccessTools.TypeByName("WolfoQoL_Client.Skins.EffectReplacer");
                activate = effectReplacer != null
                    ? AccessTools.Method(effectReplacer, "ActivateMerc",
                        new[] { typeof(GameObject), typeof(GameObject) })
                    : null;
                if (activate == null) return;   // WolfoQoL not installed, nothing to do

                var rip = FindType("BladeRollState", "Skillsmas");
                if (rip != null)
                {
                    ripSwirl = AccessTools.Field(rip, "swirlEffectPrefab");
                    ripHit = AccessTools.Field(rip, "hitEffectPrefab");
                    Patch(harmony, rip, nameof(RiptidePrefix), "OnEnter", "FixedUpdate");
                }

                var slash = FindType("FireParry", "SkillsReturns.SkillStates.Merc");
                if (slash != null)
                {
                    fsStart = AccessTools.Field(slash, "startEffect");
                    fsImpact = AccessTools.Field(slash, "impactEffect");
                    fsSlash = AccessTools.Field(slash, "slashEffect");
                    // This field belongs to the game's Evis state, not to FireParry.
                    evisHit = AccessTools.Field(typeof(Evis), "hitEffectPrefab");

                    // FireParry.startEffect is swapped for the expose consume effect only while
                    // OnEnter runs; the finalizer puts the original back.
                    exposeConsume = Addressables.LoadAssetAsync<GameObject>(
                        "RoR2/Base/Merc/MercExposeConsumeEffect.prefab").WaitForCompletion();

                    // OnEnter is left out here because it also needs the finalizer.
                    Patch(harmony, slash, nameof(ParryPrefix),
                        "FixedUpdate", "FireAttack", "FireAttackServer");

                    var onEnter = AccessTools.Method(slash, "OnEnter");
                    if (onEnter != null)
                    {
                        harmony.Patch(onEnter,
                            prefix: new HarmonyMethod(typeof(MercSkillColors), nameof(ParryEnterPrefix)),
                            finalizer: new HarmonyMethod(typeof(MercSkillColors), nameof(ParryEnterFinalizer)));
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Merc skill colours: " + e.Message);
            }
        }

        /// <summary>
        /// Several loaded types can share a short name, so the full name must also contain the
        /// hint. The first match in AllTypes order wins, and null means none matched.
        /// </summary>
        private static Type FindType(string name, string hint)
        {
            foreach (var t in AccessTools.AllTypes())
            {
                if (t.Name != name) continue;
                var full = t.FullName ?? "";
                if (full.Contains(hint)) return t;
            }
            return null;
        }

        /// <summary>
        /// Methods missing from the type are skipped, so one absent method does not stop the others
        /// from being patched.
        /// </summary>
        private static void Patch(Harmony harmony, Type t, string prefix, params string[] methods)
        {
            foreach (var m in methods)
            {
                var method = AccessTools.Method(t, m);
                if (method != null)
                {
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(MercSkillColors), prefix));
                }
            }
        }

        /// <summary>Hand the effects in the given fields to ActivateMerc for the state's body.</summary>
        private static void Activate(EntityState st, params FieldInfo[] fields)
        {
            // States not attached to a live state machine hand nothing over.
            var body = st.outer != null ? st.outer.gameObject : null;
            if (!body) return;

            foreach (var f in fields)
            {
                // The effect fields are static. Null fields and values that are not GameObjects
                // are skipped.
                var prefab = f != null ? f.GetValue(null) as GameObject : null;
                if (prefab) activate.Invoke(null, new object[] { prefab, body });
            }
        }

        // Riptide's swirl and hit effects, on entering the roll and on every frame of it.
        private static void RiptidePrefix(EntityState __instance)
        {
            // Any failure in the handoff is swallowed so the roll's own method still runs.
            try { Activate(__instance, ripSwirl, ripHit); } catch { }
        }

        // The counter attack's impact and slash effects, plus Eviscerate's hit effect.
        private static void ParryPrefix(EntityState __instance)
        {
            try { Activate(__instance, fsImpact, fsSlash, evisHit); } catch { }
        }

        // Same effects on entering FireParry, with its start effect swapped for the expose
        // consume effect until OnEnter returns.
        private static void ParryEnterPrefix(EntityState __instance, out object __state)
        {
            // Left null unless the swap happens, so the finalizer has nothing to put back.
            __state = null;
            try
            {
                Activate(__instance, fsImpact, fsSlash, evisHit);

                if (fsStart == null || !exposeConsume) return;
                // The original value is saved before the swap; the finalizer restores exactly
                // this.
                __state = fsStart.GetValue(null);
                fsStart.SetValue(null, exposeConsume);
                activate.Invoke(null, new object[] { exposeConsume, __instance.outer.gameObject });
            }
            catch { }
        }

        /// <summary>
        /// The finalizer runs whether or not OnEnter throws, so the start effect is restored either
        /// way. Returning __exception passes any exception on unchanged.
        /// </summary>
        private static Exception ParryEnterFinalizer(Exception __exception, object __state)
        {
            if (__state != null)
            {
                try { fsStart.SetValue(null, __state); } catch { }
            }
            return __exception;
        }
    }
}
