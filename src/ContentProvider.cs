/*
 * Builds the mod's content and runtime hooks. ContentProvider gives the game a content pack
 * holding the unlockables in Plugin.Unlockables and the Concentrated buff. LanguagePatch rewrites
 * localized strings after the game resolves them, and Players reports which survivor a network
 * user is playing. The achievement classes tie unlockables to achievements, and two of them are
 * tracked through server-side types. The revive hooks keep the body prefab from before the revive
 * and, on the server, report revives to Plugin.RaiseSeedRevive, which SeedPatches also calls when
 * a timed component is about to fire.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API.Networking;
using R2API.Utils;
using RoR2;
using RoR2.Achievements;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks
{

    class ContentProvider : IContentPackProvider
    {
        /// <summary>
        /// Filled once during static loading and copied out afterwards, so Plugin.Unlockables and
        /// FocusedStrikeTweaks.Concentrated must be ready before loading starts.
        /// </summary>
        readonly ContentPack pack = new ContentPack();
        public string identifier => Plugin.Guid;

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // Takes a snapshot of the dictionary's values at load time, so unlockables added to
            // Plugin.Unlockables later are not in the pack.
            pack.unlockableDefs.Add(new List<UnlockableDef>(Plugin.Unlockables.Values).ToArray());
            pack.buffDefs.Add(new[] { FocusedStrikeTweaks.Concentrated });
            args.ReportProgress(1f);
            yield break;
        }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Relies on LoadStaticContentAsync having already filled the pack.
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }

    [HarmonyPatch(typeof(Language), nameof(Language.GetLocalizedStringByToken))]
    static class LanguagePatch
    {
        internal static readonly Dictionary<string, string> ValueRenames = new Dictionary<string, string>();
        
        internal static readonly Dictionary<string, string> Renames = new Dictionary<string, string>
        {
        	{ "DOTFLARE_SKIN_MAGE_CELTIEL_-_HOOD_NAME", "Lunar Zealot" },
			{ "FROSTY_ANGRIER_SKIN_SKINDEF_NAME", "Bondrewd" },
        };
        
        /// <summary>
        /// Runs after the game's lookup, and __0 is the requested token. Fixed token renames are
        /// checked first, then renames keyed by the resolved text. The mod's own Tokens fill in
        /// only when the lookup failed, which shows as null or the token echoed back. For example,
        /// "FROSTY_ANGRIER_SKIN_SKINDEF_NAME" becomes "Bondrewd" in every language.
        /// </summary>
        static void Postfix(string __0, ref string __result)
        {
            if (__0 == null) return;
            if (Renames.TryGetValue(__0, out var renamed)) { __result = renamed; return; }
            if (__result != null && ValueRenames.TryGetValue(__result, out var overRenamed)) { __result = overRenamed; return; }
            if (__result == null || __result == __0)
                if (Plugin.Tokens.TryGetValue(__0, out var t)) __result = t;
        }
    }

    internal static class Players
    {
        /// <summary>
        /// Returns false for a null user or an unknown body name. A live body decides the answer;
        /// without one, such as while dead or before spawning, the user's body preference is
        /// compared instead.
        /// </summary>
        internal static bool PlaysAs(NetworkUser user, string bodyName)
        {
            if (user == null) return false;
            var idx = BodyCatalog.FindBodyIndex(bodyName);
            if (idx == BodyIndex.None) return false;
            var body = user.GetCurrentBody();
            if (body != null) return body.bodyIndex == idx;
            return user.bodyIndexPreference == idx;
        }
    }

    [RegisterAchievement("EvrotorMechaFiendDecompile", "Skins.Evrotor.EvrotorMechaFiendDecompile", "CompleteVoidEnding", 5)]
    public class MechaFiendAchievement : BasePerSurvivorDecompileAchievement
    {
        protected override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex("VoidSurvivorBody");
        }
    }

    [RegisterAchievement("EvrotorZenithFalseSon", "Skins.Evrotor.EvrotorZenithFalseSon", "UnlockFalseSon", 5, typeof(JudgementServer))]
    public class ZenithAchievement : ServerTrackedAchievement { }

    /// <summary>
    /// Server tracking is switched on after the base install and off before the base uninstall, so
    /// it stays inside the achievement's lifetime. The server-side type comes from each subclass's
    /// RegisterAchievement attribute.
    /// </summary>
    public abstract class ServerTrackedAchievement : BaseAchievement
    {
        public override void OnInstall() { base.OnInstall(); SetServerTracked(true); }
        public override void OnUninstall() { SetServerTracked(false); base.OnUninstall(); }
    }

    [RegisterAchievement("EvrotorBiomassFalseSon", "Skins.Evrotor.EvrotorBiomassFalseSon", "UnlockFalseSon", 5, typeof(BiomassServer))]
    public class BiomassAchievement : ServerTrackedAchievement { }

    static class SeedPatches
    {
        /// <summary>
        /// Reads the private age and delayDuration fields by reflection and sets __state when the
        /// next fixed step will pass the delay. For example, age 1.99 plus a 0.02 step exceeds a
        /// delay of 2.0. Any failed read leaves __state false, so the postfix does nothing.
        /// </summary>
        internal static void LockPrefix(MonoBehaviour __instance, out bool __state)
        {
            __state = false;
            try
            {
                var t = Traverse.Create(__instance);
                float age = t.Field("age").GetValue<float>();
                float delay = t.Field("delayDuration").GetValue<float>();
                __state = age + Time.fixedDeltaTime > delay;
            }
            catch { }
        }
        internal static void LockPostfix(MonoBehaviour __instance, bool __state)
        {
            // Acts only on the server, and only when the master still has a body after the
            // original method has run.
            if (!__state || !NetworkServer.active) return;
            try
            {
                var master = __instance.GetComponent<CharacterMaster>();
                if (master != null && master.hasBody) Plugin.RaiseSeedRevive(master);
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    /// <summary>
    /// The revive respawns the master from its body prefab. The prefab it had before the revive is
    /// kept, so body checks on the revived player still see the survivor who died. The attributes
    /// sit on the methods, so Awake's loop over patch classes leaves it to its own call.
    /// </summary>
    static class RevivedBodyKeep
    {
        [HarmonyPatch(typeof(CharacterMaster), "RespawnExtraLifeHealAndRevive"), HarmonyPrefix]
        static void Prefix(CharacterMaster __instance, out GameObject __state) { __state = __instance.bodyPrefab; }
        [HarmonyPatch(typeof(CharacterMaster), "RespawnExtraLifeHealAndRevive"), HarmonyPostfix]
        static void Postfix(CharacterMaster __instance, GameObject __state) { if (__state && __instance.bodyPrefab != __state) __instance.bodyPrefab = __state; }
    }

    [HarmonyPatch]
    static class SeedSelfPatchHost
    {
        [HarmonyPatch(typeof(CharacterMaster), "RespawnExtraLifeHealAndRevive")]
        [HarmonyPostfix]
        static void Postfix(CharacterMaster __instance)
        {
            // Exceptions are logged rather than rethrown, so a failing handler does not propagate
            // out of the patched revive.
            try { if (NetworkServer.active) Plugin.RaiseSeedRevive(__instance); }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }
}
