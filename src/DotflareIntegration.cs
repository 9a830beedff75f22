using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Achievements;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks {
    /// <summary>
    /// Static hub for these unlocks: server-side game hooks update per-run counters and raise
    /// OnGrant, and each DotflareServer instance decides whether a grant belongs to it.
    /// </summary>
    internal static class Dotflare {
        /// <summary>
        /// The descriptions are built from these constants, so changing one changes the shown text
        /// too.
        /// </summary>
        internal const int ChestGoal = 100, PodGoal = 5, FrozenGoal = 25, LightsOutGoal = 5, LongShotGoal = 10, FungusGoal = 6, ElderGoal = 2;
        /// <summary>
        /// LongShotRange is compared as a square in OnDeath, so 50 metres becomes a threshold of
        /// 2500.
        /// </summary>
        internal const float LongShotRange = 50f, AirTimeGoal = 20f, HeartGoal = 1000f;
        /// <summary>
        /// Maps achievement id to the body name a player must be using; filled by D and read by
        /// DotflareServer.Handle, so an id missing here can never be granted through that handler.
        /// </summary>
        internal static readonly Dictionary<string, string> Bodies = new Dictionary<string, string>();
        /// <summary>
        /// DetectStages only ever sets SummitInstalled to true, never back to false.
        /// </summary>
        internal static bool TombsInstalled, SummitInstalled;
        static readonly HashSet<string> summitScenes = new HashSet<string>(
            new[] { "hollowsummit_wormsworms", "hollowsummitnight_wormsworms" });

        const string TombsScene = "sunkentombs_wormsworms";

        /// <summary>
        /// Outer key is a counter name ("chests", "frozen", "longshot"), inner value is that
        /// counter for each master; clearing at run start makes every goal a single-run count.
        /// </summary>
        static readonly Dictionary<string, Dictionary<CharacterMaster, int>> counters =
            new Dictionary<string, Dictionary<CharacterMaster, int>>();
        static readonly Dictionary<CharacterMaster, float> airTime = new Dictionary<CharacterMaster, float>();
        /// <summary>
        /// Holds the elder kinds ("fire", "ice") killed on the current stage visit.
        /// </summary>
        static readonly HashSet<string> eldersDown = new HashSet<string>();
        /// <summary>
        /// Accumulates fixed time so Poll's health check runs about twice a second instead of every
        /// tick.
        /// </summary>
        static float pollTimer;

        /// <summary>
        /// Every DotflareServer subscribes, so each grant reaches all of them and each filters by
        /// id.
        /// </summary>
        internal static event Action<string, CharacterMaster> OnGrant;

        /// <summary>
        /// The Unity bool test drops null or destroyed masters; an exception from a subscriber is
        /// logged, but it also stops the subscribers after it in the invocation list.
        /// </summary>
        static void Grant(string id, CharacterMaster m) { var e = OnGrant; if (e != null && m) try { e(id, m); } catch (Exception ex) { Plugin.Log.LogError(ex); } }
        /// <summary>
        /// Raises the grant for every player, leaving the body and ownership checks to the
        /// handlers.
        /// </summary>
        static void GrantAll(string id) { foreach (var c in PlayerCharacterMasterController.instances) if (c && c.master) Grant(id, c.master); }

        /// <summary>
        /// Calling D again with the same id overwrites the stored body.
        /// </summary>
        static void D(string id, string body, string name, string desc, params string[] tokens) {
            Plugin.Define(id, name, desc, tokens);
            Bodies[id] = body;
        }

        /// <summary>
        /// The ids here must equal the RegisterAchievement identifiers below, since Handle matches
        /// grants to achievements by that string.
        /// </summary>
        internal static void Define() {
            D("EvrotorDfDressedToKill", "CommandoBody", "Commando: Made Man",
                "As Commando, defeat the final boss after earning 8 karma.",
                "DOTFLARE_SKIN_MOBSTERMANDO_NAME");
            D("EvrotorDfNoble", "MageBody", "Artificer: Gilded Age",
                "As Artificer, defeat the prisoner of Gilded Coast.",
                "DOTFLARE_SKIN_VTIFICER_NAME");
            D("EvrotorDfShaitan", "MercBody", "Mercenary: Elder Blood",
                "As Mercenary, discover the hidden chamber in the Abandoned Aqueduct.",
                "DOTFLARE_SKIN_ARMERC_NAME");
            D("EvrotorDfShugoki", "MercBody", "Mercenary: Memento Mori",
                "As Mercenary, defeat what lies beyond the door of Soulbound Threshold.",
                "DOTFLARE_SKIN_OMERC_NAME");
            D("EvrotorDfSherwood", "HuntressBody", "Huntress: Bullseye",
                "As Huntress, kill " + LongShotGoal + " enemies from at least " + LongShotRange +
                    " meters away in a single run.",
                "DOTFLARE_SKIN_MHUNTRESS_NAME");
            D("EvrotorDfLovestruck", "HuntressBody", "Huntress: Heartthrob",
                "As Huntress, reach " + HeartGoal + " maximum health.",
                "DOTFLARE_SKIN_VAHUNTRESS_NAME");
            D("EvrotorDfShikari", "HuntressBody", "Huntress: Spirit Hunt",
                "As Huntress, defeat the final boss after earning 8 karma.",
                "DOTFLARE_SKIN_VHUNTRESS_NAME");
            D("EvrotorDfDeepDemon", "VoidSurvivorBody", "「V??oid Fiend』: From the Deep",
                "As 「V??oid Fiend』, defeat the unique guardian of Siren's Call.",
                "DOTFLARE_SKIN_DVIEND_NAME");
            D("EvrotorDfGrad", "ToolbotBody", "MUL-T: Graduation Day",
                "As MUL-T, defeat the final boss after earning 8 karma.",
                "DOTFLARE_SKIN_GMULT_NAME");
            D("EvrotorDfCryopath", "MinerBody", "Miner: Cold Storage",
                "As Miner, open a Legendary Chest on stage 5.",
                "DOTFLARE_SKIN_IMINER_NAME");
            D("EvrotorDfSnowmando", "CommandoBody", "Commando: Unwrapped",
                "As Commando, open " + ChestGoal + " chests in a single run.",
                "DOTFLARE_SKIN_SMANDO_NAME");
            D("EvrotorDfJollymancer", "MageBody", "Artificer: Frosty Reception",
                "As Artificer, kill " + FrozenGoal + " frozen enemies in a single run.",
                "DOTFLARE_SKIN_XMAGE_NAME");
            D("EvrotorDfLunarDevotee", "MageBody", "Artificer: Devotion",
                "As Artificer, defeat the final boss after earning 8 karma.",
                "DOTFLARE_SKIN_MAGE_CELTIEL_NAME", "DOTFLARE_SKIN_MAGE_CELTIEL_-_HOOD_NAME");
        }

        /// <summary>
        /// The key has the form "ACHIEVEMENT_" + upper-case id + "_DESCRIPTION", e.g.
        /// ACHIEVEMENT_EVROTORDFCRYOPATH_DESCRIPTION. It overwrites the text set in Define, so
        /// Define must run first.
        /// </summary>
        static void SetDesc(string id, string desc) =>
            Plugin.Tokens["ACHIEVEMENT_" + id.ToUpperInvariant() + "_DESCRIPTION"] = desc;

        /// <summary>
        /// Needs SceneCatalog and BodyCatalog to be populated. FindSceneIndex returns Invalid for
        /// unknown names, and either summit scene being present is enough to switch the Cryopath
        /// text and rule.
        /// </summary>
        internal static void DetectStages() {
            TombsInstalled = SceneCatalog.FindSceneIndex(TombsScene) != SceneIndex.Invalid;
            foreach (var n in summitScenes)
                if (SceneCatalog.FindSceneIndex(n) != SceneIndex.Invalid) SummitInstalled = true;
            if (SummitInstalled)
                SetDesc("EvrotorDfCryopath",
                    "As Miner, open a Legendary Chest on Hollow Summit or Frozen Summit.");
            if (TombsInstalled)
                SetDesc("EvrotorDfDeepDemon",
                    "As 「V??oid Fiend』, defeat the monster locked in the cage on Sunken Tombs.");
            RenameMercSkin("DOTFLARE_SKIN_ARMERC_NAME", "Red");
            RenameMercSkin("DOTFLARE_SKIN_OMERC_NAME", "Green");
        }

        /// <summary>
        /// Appends the suffix to the internal name of the Merc skin whose nameToken matches. The
        /// EndsWith check keeps repeat calls from stacking it: a skin named "X" becomes "XRed" once
        /// and then stays so.
        /// </summary>
        static void RenameMercSkin(string token, string suffix) {
            var body = BodyCatalog.FindBodyPrefab("MercBody");
            var loc = body ? body.GetComponent<ModelLocator>() : null;
            // Unity's bool conversion also treats a destroyed modelTransform as missing.
            var skins = loc && loc.modelTransform
                ? loc.modelTransform.GetComponent<ModelSkinController>() : null;
            if (!skins || skins.skins == null) return;
            foreach (var s in skins.skins)
                if (s && s.nameToken == token && !s.name.EndsWith(suffix))
                    s.name += suffix;
        }

        /// <summary>
        /// Returns an empty string when no scene is known, so scene-name comparisons simply fail.
        /// </summary>
        static string Scene() { var s = SceneCatalog.mostRecentSceneDef; return s ? s.cachedName : ""; }

        /// <summary>
        /// Counters and airTime reset per run, elder kills per stage; Poll is wrapped so an
        /// exception is logged for that tick instead of escaping the fixed update.
        /// </summary>
        internal static void Init() {
            Run.onRunStartGlobal += _ => { counters.Clear(); airTime.Clear(); };
            Stage.onServerStageBegin += _ => eldersDown.Clear();
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
            GlobalEventManager.OnInteractionsGlobal += OnInteract;
            Summer.OnAnyLegendaryOpened += OnLegendary;
            RoR2Application.onFixedUpdate += () => { try { Poll(); } catch (Exception ex) { Plugin.Log.LogError(ex); } };
        }

        static void OnLegendary(CharacterMaster m) { if (SummitStage()) Grant("EvrotorDfCryopath", m); }

        /// <summary>
        /// With summit scenes installed, only those scenes count; otherwise any scene whose
        /// stageOrder is 5 does.
        /// </summary>
        static bool SummitStage() {
            var s = SceneCatalog.mostRecentSceneDef;
            if (!s) return false;
            if (SummitInstalled) return summitScenes.Contains(s.cachedName);
            return s.stageOrder == 5;
        }

        /// <summary>
        /// Creates the inner dictionary lazily; a master not yet seen reads as 0, so its first call
        /// returns 1. Because callers test with &gt;=, every bump after reaching a goal raises the
        /// grant again.
        /// </summary>
        static int Bump(string key, CharacterMaster m) {
            Dictionary<CharacterMaster, int> d;
            if (!counters.TryGetValue(key, out d)) counters[key] = d = new Dictionary<CharacterMaster, int>();
            int n; d.TryGetValue(m, out n);
            return d[m] = n + 1;
        }

        static void OnInteract(Interactor interactor, IInteractable interactable, GameObject obj) {
            try {
                // Only the server counts, and a null interacted object is ignored.
                if (!NetworkServer.active || !obj) return;
                var m = Noir.MasterOf(interactor);
                if (!m) return;
                // Any interaction with an object carrying ChestBehavior adds one; the 100th such
                // interaction meets ChestGoal.
                if (obj.GetComponent<ChestBehavior>() && Bump("chests", m) >= ChestGoal)
                    Grant("EvrotorDfSnowmando", m);
            } catch (Exception ex) { Plugin.Log.LogError(ex); }
        }

        static void OnDeath(DamageReport r) {
            try {
                // Body names are matched with StartsWith, which tolerates suffixes such as Unity's
                // "(Clone)" on instantiated objects.
                if (!NetworkServer.active || r == null || !r.victimBody) return;
                var victim = r.victimBody;
                string bodyName = victim.name;
                // Any team other than Player counts as an enemy here, including neutral or void
                // teams.
                bool enemy = r.victimTeamIndex != TeamIndex.Player;
                if (enemy && bodyName.StartsWith("TitanGoldBody")) GrantAll("EvrotorDfNoble");
                // Without Sunken Tombs any SuperRoboBallBossBody kill grants DeepDemon; with it,
                // only the STWormCrocoMonsterBody killed on the tombs scene does.
                if (enemy && !TombsInstalled && bodyName.StartsWith("SuperRoboBallBossBody")) GrantAll("EvrotorDfDeepDemon");
                if (enemy && bodyName.StartsWith("STWormCrocoMonsterBody") && Scene() == TombsScene)
                    GrantAll("EvrotorDfDeepDemon");
                // The elder kind comes from the victim master's name; a name containing both
                // "Fire" and "Ice" adds both kinds at once.
                if (enemy && Scene() == "goolake" && bodyName.StartsWith("LemurianBruiserBody") && r.victimMaster) {
                    var n = r.victimMaster.name;
                    if (n.Contains("Fire")) eldersDown.Add("fire");
                    if (n.Contains("Ice")) eldersDown.Add("ice");
                    // ElderGoal is 2, so both "fire" and "ice" must be in the set; the set
                    // ignores repeat kills of the same kind. It is cleared at every server stage
                    // start, so both kills must happen on one visit.
                    if (eldersDown.Count >= ElderGoal) GrantAll("EvrotorDfShaitan");
                }
                var atk = r.attackerMaster; var ab = r.attackerBody;
                // The stage and boss checks above need no attacker, so this return only gates the
                // per-attacker counters; kills within the same team are never counted.
                if (!atk || r.attackerTeamIndex == r.victimTeamIndex) return;
                // Frozen state is read at the moment of death, so only enemies that die while
                // still frozen count.
                if (victim.healthComponent && victim.healthComponent.isInFrozenState && Bump("frozen", atk) >= FrozenGoal)
                    Grant("EvrotorDfJollymancer", atk);
                if (ab) {
                    // Squared distance avoids a square root; an offset of 30 by 40 metres gives
                    // 2500, which exactly meets the 50 metre range.
                    float sd = (ab.corePosition - victim.corePosition).sqrMagnitude;
                    if (sd >= LongShotRange * LongShotRange && Bump("longshot", atk) >= LongShotGoal)
                        Grant("EvrotorDfSherwood", atk);
                }
            } catch (Exception ex) { Plugin.Log.LogError(ex); }
        }

        /// <summary>
        /// EquipmentIndex.None never matches. Current and alternate slots are checked first, then
        /// every slot the inventory reports.
        /// </summary>
        static bool HasEquip(Inventory inv, EquipmentIndex idx) {
            if (idx == EquipmentIndex.None) return false;
            if (inv.currentEquipmentIndex == idx || inv.alternateEquipmentIndex == idx) return true;
            int n = (int)inv.GetEquipmentSlotCount();
            for (uint i = 0; i < n; i++) if (inv.GetEquipment(i).equipmentIndex == idx) return true;
            return false;
        }

        /// <summary>
        /// Runs every fixed tick on the server only. With a fixedDeltaTime of 0.02, slow becomes
        /// true after about 25 ticks.
        /// </summary>
        static void Poll() {
            if (!NetworkServer.active || Run.instance == null) return;
            float dt = Time.fixedDeltaTime;
            pollTimer += dt; bool slow = pollTimer >= 0.5f; if (slow) pollTimer = 0f;
            foreach (var pcmc in PlayerCharacterMasterController.instances) {
                var m = pcmc ? pcmc.master : null; var body = m ? m.GetBody() : null;
                // Masters without a live body lose their airTime entry and are skipped.
                if (!body) { if (m) airTime.Remove(m); continue; }
                if (!slow) continue;
                // Repeats the grant at every slow tick while max health stays at or above
                // HeartGoal.
                if (body.maxHealth >= HeartGoal) Grant("EvrotorDfLovestruck", m);
            }
        }
    }

    /// <summary>
    /// One instance per installed achievement; unsubscribing before base.OnUninstall keeps an
    /// uninstalled tracker from receiving further grants.
    /// </summary>
    public class DotflareServer : BaseServerAchievement {
        public override void OnInstall() { base.OnInstall(); Dotflare.OnGrant += Handle; }
        public override void OnUninstall() { Dotflare.OnGrant -= Handle; base.OnUninstall(); }
        void Handle(string id, CharacterMaster master) {
            if (achievementDef == null || id != achievementDef.identifier) return;
            // The grant must target this network user's own master, so GrantAll still unlocks only
            // for each user's own achievement instance.
            if (base.networkUser == null || base.networkUser.master != master) return;
            string body;
            // The user must also be playing the body stored for this id.
            if (Dotflare.Bodies.TryGetValue(id, out body) && Players.PlaysAs(base.networkUser, body))
                base.Grant();
        }
    }

    [RegisterAchievement("EvrotorDfNoble", "Skins.Evrotor.EvrotorDfNoble", null, 5, typeof(DotflareServer))]
    public class DfNobleAchievement : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorDfLovestruck", "Skins.Evrotor.EvrotorDfLovestruck", null, 5, typeof(DotflareServer))]
    public class DfLovestruckAchievement : ServerTrackedAchievement { }
    /// <summary>
    /// Unlike the other three, this one names CompleteVoidEnding as its prerequisite achievement.
    /// </summary>
    [RegisterAchievement("EvrotorDfDeepDemon", "Skins.Evrotor.EvrotorDfDeepDemon", "CompleteVoidEnding", 5, typeof(DotflareServer))]
    public class DfDeepDemonAchievement : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorDfCryopath", "Skins.Evrotor.EvrotorDfCryopath", null, 5, typeof(DotflareServer))]
    public class DfCryopathAchievement : ServerTrackedAchievement { }

    /// <summary>
    /// Uses the game's karma base classes for the final-boss rule instead of OnGrant, and has its
    /// own server tracker.
    /// </summary>
    [RegisterAchievement("EvrotorDfDressedToKill", "Skins.Evrotor.EvrotorDfDressedToKill", null, 5,
        typeof(DfDressedToKillAchievement.KarmaServer))]
    public class DfDressedToKillAchievement : BasePerSurvivorBeatBrotherMaxKarmaAchievement {
        /// <summary>
        /// The per-survivor check requires Commando's body index.
        /// </summary>
        protected override BodyIndex LookUpRequiredBodyIndex() =>
            BodyCatalog.FindBodyIndex("CommandoBody");
        protected class KarmaServer : BasePerSurvivorBeatBrotherMaxKarmaServerAchievement { }
    }
}
