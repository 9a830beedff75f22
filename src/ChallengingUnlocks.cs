/*
 * Holds the achievement types, server-side Harmony hooks and client-side helpers behind the skin
 * and skill unlocks. GrantMessage carries a player's network id and an achievement id to clients,
 * where the matching local user is granted that achievement. Most achievement classes only bind an
 * id and unlock to a server tracker named in their attribute. DotflareDisable removes listed skins
 * before the skin catalog is built, and DotflareBoneFixer rewires bones when a listed mesh is
 * shown. RiptideAchievementBase counts chained Mercenary dashes on the client. CorruptLossPatch
 * passes lost buffs on to CorruptTracker.
 */
using HarmonyLib;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks
{
    /// <summary>
    /// Network message that tells a client to grant one achievement to one of its local users.
    /// </summary>
    internal class GrantMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId user;
        private string id;

        /// <summary>
        /// The empty constructor gives the receiving side an instance to fill in Deserialize.
        /// </summary>
        public GrantMessage() { }
        public GrantMessage(NetworkInstanceId user, string id) { this.user = user; this.id = id; }

        /// <summary>
        /// The write order, network id then string, must match the read order in Deserialize.
        /// </summary>
        public void Serialize(NetworkWriter writer) { writer.Write(user); writer.Write(id); }
        public void Deserialize(NetworkReader reader) { user = reader.ReadNetworkId(); id = reader.ReadString(); }

        public void OnReceived()
        {
            try
            {
                // More than one local user can be present, so each is checked against the network
                // id. A user whose id doesn't match is skipped, and an unknown achievement id
                // grants nothing.
                foreach (LocalUser local in LocalUserManager.readOnlyLocalUsersList)
                {
                    NetworkUser u = local.currentNetworkUser;
                    if (u == null || u.netId != user) continue;
                    AchievementDef def = AchievementManager.GetAchievementDef(id);
                    UserAchievementManager store = AchievementManager.GetUserAchievementManager(local);
                    if (def != null) store?.GrantAchievement(def);
                }
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    /// <summary>
    /// The last attribute argument names the server tracker type that watches for this achievement
    /// on the host.
    /// </summary>
    [RegisterAchievement("EvrotorSkOrganism", "Skins.Evrotor.EvrotorSkOrganism", null, 5u, typeof(SkillServer))]
    public class SkOrganismAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorNoirEngi", "Skins.Evrotor.EvrotorNoirEngi", null, 5u, typeof(NoirServer))]
    public class NoirEngi : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorNoirToolbot", "Skins.Evrotor.EvrotorNoirToolbot", null, 5u, typeof(NoirServer))]
    public class NoirToolbot : ServerTrackedAchievement { }

    [HarmonyPatch(typeof(SkinCatalog), "Init")]
    internal static class DotflareDisable
    {
        /// <summary>
        /// Skin name tokens to remove. A skin is matched only by its exact nameToken.
        /// </summary>
        internal static readonly HashSet<string> Tokens = new HashSet<string> {
            "DOTFLARE_SKIN_SREX_NAME", "DOTFLARE_SKIN_PCAP_NAME", "DOTFLARE_SKIN_SPLODR_NAME",
            "DOTFLARE_SKIN_PBANDIT_NAME", "DOTFLARE_SKIN_HBANDIT_NAME", "DOTFLARE_SKIN_NBANDIT_NAME",
            "DOTFLARE_SKIN_DACRID_NAME", "DOTFLARE_SKIN_FMAGE_NAME", "DOTFLARE_SKIN_BMAGE_NAME",
            "DOTFLARE_SKIN_SRAILER_NAME", "DOTFLARE_SKIN_WENGI_NAME", "DOTFLARE_SKIN_WTURRET_NAME", "DOTFLARE_SKIN_WWALKER_NAME" };
        /// <summary>
        /// Running total over every Strip call, including calls from Recheck, which never logs it.
        /// </summary>
        private static int removed;

        /// <summary>
        /// As a Harmony prefix this runs before SkinCatalog.Init, so removed skins are gone before
        /// the catalog reads the controllers' skin arrays.
        /// </summary>
        private static void Prefix()
        {
            try
            {
                foreach (GameObject body in BodyCatalog.allBodyPrefabs) Strip(body);
                // Survivor display prefabs carry their own ModelSkinController, so they are
                // stripped separately from the body prefabs.
                foreach (SurvivorDef def in SurvivorCatalog.allSurvivorDefs) { if (def && def.displayPrefab) Strip(def.displayPrefab); }
                if (removed > 0) Plugin.Log.LogInfo("Removed " + removed + " dotflare skin(s) that don't render properly in this version of the game.");
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        internal static void Recheck()
        {
            try { foreach (SurvivorDef d in SurvivorCatalog.allSurvivorDefs) { if (d && d.displayPrefab) Strip(d.displayPrefab); } }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        private static void Strip(GameObject root)
        {
            if (!root) return;
            // Passing true also reaches inactive children, which would otherwise keep their skins.
            foreach (ModelSkinController controller in root.GetComponentsInChildren<ModelSkinController>(true))
            {
                if (controller.skins == null) continue;
                List<SkinDef> keep = new List<SkinDef>();
                foreach (SkinDef s in controller.skins)
                {
                    // Null or destroyed entries fail the first check and are kept, so only live
                    // skins with a listed token are dropped.
                    if (s && s.nameToken != null && Tokens.Contains(s.nameToken)) { removed++; continue; }
                    keep.Add(s);
                }
                // The array is replaced only when something was removed, which leaves untouched
                // controllers with their original array.
                if (keep.Count != controller.skins.Length) controller.skins = keep.ToArray();
            }
        }
    }

    /// <summary>
    /// The meshes whose parts DotflareBoneFixer keeps updating offscreen, and the bone names each
    /// remapped mesh expects. Apply, run at load, puts the fixer on every mesh renderer of every
    /// body model and the diagnostic reporter on every model with skins.
    /// </summary>
    internal static class DotflareFix
    {
        internal static readonly HashSet<Mesh> Meshes = new HashSet<Mesh>();
        internal static readonly Dictionary<Mesh, string[]> BoneRemaps = new Dictionary<Mesh, string[]>();

        internal static void Apply()
        {
            foreach (GameObject body in BodyCatalog.allBodyPrefabs)
            {
                ModelLocator loc = body ? body.GetComponent<ModelLocator>() : null;
                Transform model = loc ? loc.modelTransform : null;
                if (!model) continue;
                if (model.GetComponent<ModelSkinController>() && !model.GetComponent<DotflareModelReporter>())
                    model.gameObject.AddComponent<DotflareModelReporter>();
                foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
                    if ((r is SkinnedMeshRenderer || r is MeshRenderer) && !r.GetComponent<DotflareBoneFixer>())
                        r.gameObject.AddComponent<DotflareBoneFixer>();
            }
        }
    }

    /// <summary>
    /// Per-renderer component that rebinds a skinned mesh's bones whenever its shared mesh becomes
    /// one listed in DotflareFix.BoneRemaps. It also keeps listed meshes updating while offscreen.
    /// </summary>
    internal class DotflareBoneFixer : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances, so each root/object/mesh combination is logged at most once
        /// while the game runs.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();

        private Renderer rend;
        private SkinnedMeshRenderer smr;
        private MeshFilter filter;
        /// <summary>
        /// The renderer's bones as they were before the first remap. Each remap is built from this
        /// list, not from an earlier remap.
        /// </summary>
        private Transform[] original;
        private bool offscreen;
        private Mesh applied;
        private bool first = true;
        private float recheckAt = -1f;
        private Mesh recheckMesh;

        private void Awake()
        {
            rend = GetComponent<Renderer>();
            smr = rend as SkinnedMeshRenderer;
            filter = GetComponent<MeshFilter>();
            // Remembers the renderer's own offscreen setting so it can be restored when a listed
            // mesh goes away.
            if (smr) offscreen = smr.updateWhenOffscreen;
        }

        private void LateUpdate()
        {
            if (!rend) return;
            // This check comes before the unchanged-mesh early return, so the delayed log still
            // fires while the mesh stays the same. It logs only if the same mesh is still in place
            // once the delay passes.
            if (recheckAt > 0 && Time.unscaledTime >= recheckAt)
            {
                recheckAt = -1f;
                if (recheckMesh && ((smr ? smr.sharedMesh : (filter ? filter.sharedMesh : null)) == recheckMesh)) LogState(recheckMesh, "after 3s");
            }
            Mesh mesh = smr ? smr.sharedMesh : (filter ? filter.sharedMesh : null);
            // Work happens only on the first frame and when the shared mesh changes, as when a
            // skin swap replaces the mesh.
            if (mesh == applied && !first) return;
            first = false;

            bool show = mesh && DotflareFix.Meshes.Contains(mesh);

            if (smr)
            {
                string[] names;
                if (mesh && DotflareFix.BoneRemaps.TryGetValue(mesh, out names))
                {
                    if (original == null) original = smr.bones;
                    Dictionary<string, Transform> available = new Dictionary<string, Transform>();
                    // The first bone seen with a given name wins, so duplicate names in the
                    // original list don't overwrite each other.
                    foreach (Transform b in original) { if (b && !available.ContainsKey(b.name)) available[b.name] = b; }
                    Transform[] remapped = new Transform[names.Length];
                    for (int i = 0; i < names.Length; i++)
                    {
                        Transform t;
                        available.TryGetValue(names[i] ?? "", out t);
                        // Missing names fall back to the first original bone, so the array always
                        // matches the remap's length. With names {"pelvis","tail"} and no "tail"
                        // bone, the result is {pelvis, original[0]}.
                        remapped[i] = t ? t : (original.Length > 0 ? original[0] : null);
                    }
                    smr.bones = remapped;
                }
                else if (original != null)
                {
                    // Leaving a remapped mesh restores the saved bones and clears the saved list,
                    // so a later remap captures the bones afresh.
                    smr.bones = original;
                    original = null;
                }
                // Listed meshes are forced to update offscreen; any other mesh gets back the value
                // saved in Awake.
                smr.updateWhenOffscreen = show ? true : offscreen;
            }
            applied = mesh;
            if (show && logged.Add(transform.root.name + "/" + name + "/" + mesh.name))
            {
                LogState(mesh, "applied");
                // Schedules a second log in three unscaled seconds to show whether the part stayed
                // active and enabled.
                recheckAt = Time.unscaledTime + 3f;
                recheckMesh = mesh;
            }
        }

        private void LogState(Mesh m, string when)
        {
            Material mat = rend.sharedMaterial;
            Plugin.Log.LogInfo("dotflare part " + transform.root.name + "/" + name + "/" + m.name + " (" + when + "): active=" + gameObject.activeInHierarchy
                + " enabled=" + rend.enabled + " material=" + (mat ? mat.name + " (" + (mat.shader ? mat.shader.name : "no shader") + ")" : "none")
                + (smr ? " bones=" + smr.bones.Length + "/" + m.bindposes.Length : ""));
        }
    }

    /// <summary>
    /// Client-side achievement for Mercenary: twenty dashes in a row, each started within 0.75
    /// seconds of a charge becoming ready.
    /// </summary>
    public class RiptideAchievementBase : RoR2.Achievements.BaseAchievement
    {
        private const int Goal = 20;
        private const float Grace = 0.75f;
        private int streak;
        private int prevStock = -1;
        private float readySince = -1f;

        protected override BodyIndex LookUpRequiredBodyIndex() => BodyCatalog.FindBodyIndex("MercBody");

        protected override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            // Tick runs on every fixed update only while the local user plays the required body;
            // it is removed again when that stops.
            RoR2Application.onFixedUpdate += Tick;
        }

        protected override void OnBodyRequirementBroken()
        {
            RoR2Application.onFixedUpdate -= Tick;
            ResetStreak();
            base.OnBodyRequirementBroken();
        }

        private void ResetStreak()
        {
            streak = 0;
            prevStock = -1;
            readySince = -1f;
        }

        private void Tick()
        {
            try
            {
                CharacterBody body = localUser != null ? localUser.cachedBody : null;
                GenericSkill dash = body && body.skillLocator ? body.skillLocator.secondary : null;
                // Switching off the default secondary, dying or losing the body resets the streak,
                // so a streak only counts within one continuous stretch.
                if (!dash || !dash.skillDef || dash.skillDef.skillNameToken != "MERC_SECONDARY_NAME" || !body.healthComponent.alive)
                {
                    ResetStreak();
                    return;
                }
                float now = Time.time;
                int stock = dash.stock;
                // A drop in stock counts as one dash. On the first tick prevStock is -1, so it
                // only records the stock.
                if (prevStock >= 0 && stock < prevStock)
                {
                    bool chained = readySince >= 0f && now - readySince <= Grace;
                    // Example: a charge ready at t=2.0 and a dash at t=2.5 is within 0.75, so the
                    // streak grows; a dash at t=2.9 restarts it at 1.
                    streak = chained ? streak + 1 : 1;
                    if (streak >= Goal) Grant();
                    // If charges remain, the next dash is timed from now; otherwise the timer
                    // waits for a recharge.
                    readySince = stock > 0 ? now : -1f;
                }
                else if (stock > 0 && readySince < 0f)
                {
                    readySince = now;
                }
                // A ready charge left unused for more than the grace period breaks the chain.
                if (readySince >= 0f && stock > 0 && now - readySince > Grace) streak = 0;
                prevStock = stock;
            }
            catch { }
        }
    }

    [RegisterAchievement("EvrotorDfShikari", "Skins.Evrotor.EvrotorDfShikari", null, 5u, typeof(DfShikariAchievement.KarmaServer))]
    public class DfShikariAchievement : RoR2.Achievements.BasePerSurvivorBeatBrotherMaxKarmaAchievement
    {
        protected override BodyIndex LookUpRequiredBodyIndex() => BodyCatalog.FindBodyIndex("HuntressBody");

        /// <summary>
        /// Gives the attribute a concrete server tracker type built on the base class's own server
        /// part.
        /// </summary>
        protected class KarmaServer : RoR2.Achievements.BasePerSurvivorBeatBrotherMaxKarmaAchievement.BasePerSurvivorBeatBrotherMaxKarmaServerAchievement { }
    }

    [HarmonyPatch(typeof(CharacterBody), "OnBuffFinalStackLost")]
    internal static class CorruptLossPatch
    {
        /// <summary>
        /// __0 is the buff whose last stack was lost. Exceptions are dropped silently so the game's
        /// buff removal carries on.
        /// </summary>
        private static void Postfix(CharacterBody __instance, BuffDef __0)
        {
            try { CorruptTracker.Lost(__instance, __0); } catch { }
        }
    }

    /// <summary>
    /// Server tracker that grants when this user's own master is revived by an extra life while
    /// playing FalseSonBody.
    /// </summary>
    public class BiomassServer : RoR2.Achievements.BaseServerAchievement
    {
        public override void OnInstall() { base.OnInstall(); Plugin.OnSeedRevive += Handle; }
        /// <summary>
        /// Unsubscribing before base teardown keeps an uninstalled tracker from granting on later
        /// revives.
        /// </summary>
        public override void OnUninstall() { Plugin.OnSeedRevive -= Handle; base.OnUninstall(); }

        private void Handle(CharacterMaster master)
        {
            // Revives of other players' masters are ignored, since every installed tracker
            // receives the same event.
            if (master == null || networkUser == null || networkUser.master != master) return;
            if (!Players.PlaysAs(networkUser, "FalseSonBody")) return;
            Grant();
        }
    }

    [RegisterAchievement("EvrotorSkNeutropenia", "Skins.Evrotor.EvrotorSkNeutropenia", null, 5u, typeof(SkillServer))]
    public class SkNeutropeniaAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorJudgementBandit", "Skins.Evrotor.EvrotorJudgementBandit", null, 5u, typeof(JudgementServer))]
    public class JudgementBandit : JudgementAchievement { }

    [RegisterAchievement("EvrotorSkUpdateMode", "Skins.Evrotor.EvrotorSkUpdateMode", null, 5u, typeof(SkillServer))]
    public class SkUpdateModeAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorDfSherwood", "Skins.Evrotor.EvrotorDfSherwood", null, 5u, typeof(DotflareServer))]
    public class DfSherwoodAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorBondrewdCaptain", "Skins.Evrotor.EvrotorBondrewdCaptain", null, 5u, typeof(ShackledServer))]
    public class BondrewdCaptainAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorLunarDragonUnlock", "Skins.Evrotor.EvrotorLunarDragonUnlock", null, 5u, typeof(JudgementServer))]
    public class JudgementLunarDragon : JudgementAchievement { }

    [RegisterAchievement("EvrotorSkFocusedStrike", "Skins.Evrotor.EvrotorSkFocusedStrike", null, 5u, typeof(SkillServer))]
    public class SkFocusedStrikeAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSummerVoidFiend", "Skins.Evrotor.EvrotorSummerVoidFiend", "CompleteVoidEnding", 5u, typeof(SummerServer))]
    public class SummerVoidAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorExecutionerTaser", "Skins.Evrotor.EvrotorExecutionerTaser", null, 5u, typeof(ExtraServer))]
    public class ExeTaserAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorSkBrimstone", "Skins.Evrotor.EvrotorSkBrimstone", null, 5u, typeof(SkillServer))]
    public class SkBrimstoneAchievement : ServerTrackedAchievement { }
}
