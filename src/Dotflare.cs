/*
 * Watches server-side game events for feats and hands unlock notices to OnGrant subscribers, each
 * paired with a player's CharacterMaster. Define registers each unlock with its description, skin
 * tokens and body name in Bodies. DetectStages later rewrites some descriptions and Merc skin
 * names, reading the scene and body catalogs. Init hooks run start, stage start, deaths,
 * interactions, legendary openings and the fixed update, and the death, interaction and poll
 * handlers return early unless this instance is the network server. Per-run tallies live in static
 * dictionaries keyed by counter name and master, and they are cleared when a run starts.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks
{
    internal static class Dotflare
    {
        internal const int ChestGoal = 100;
        internal const int PodGoal = 5;
        internal const int FrozenGoal = 25;
        internal const int LightsOutGoal = 5;
        internal const int LongShotGoal = 10;
        internal const float LongShotRange = 50f;
        internal const float AirTimeGoal = 20f;
        internal const float HeartGoal = 1000f;
        internal const int FungusGoal = 6;
        internal const int ElderGoal = 5;

        /// <summary>
        /// Raised with an unlock id and the master earning it; Grant is what invokes it, so
        /// subscribers decide what unlocking means.
        /// </summary>
        internal static event Action<string, CharacterMaster> OnGrant;

        /// <summary>
        /// Maps each unlock id to the body name passed to D; Define fills it.
        /// </summary>
        internal static readonly Dictionary<string, string> Bodies = new Dictionary<string, string>();

        private static readonly HashSet<string> summitScenes = new HashSet<string>
        {
            "hollowsummit_wormsworms",
            "hollowsummitnight_wormsworms"
        };
        /// <summary>
        /// Set by DetectStages from the scene catalog; they switch which boss counts for the Void
        /// Fiend unlock and which stages count for the Miner unlock.
        /// </summary>
        internal static bool TombsInstalled;
        internal static bool SummitInstalled;
        private const string TombsScene = "sunkentombs_wormsworms";

        // per-run tallies keyed by counter then master
        private static readonly Dictionary<string, Dictionary<CharacterMaster, int>> counters =
            new Dictionary<string, Dictionary<CharacterMaster, int>>();
        /// <summary>
        /// Keyed per master; Poll removes a master whose body is gone, and the whole map resets at
        /// run start.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, float> airTime = new Dictionary<CharacterMaster, float>();
        /// <summary>
        /// Holds "fire" and/or "ice" for elder kills on the current stage; it is cleared at each
        /// server stage start, so both must fall during one stage.
        /// </summary>
        private static readonly HashSet<string> eldersDown = new HashSet<string>();
        /// <summary>
        /// Accumulates fixed timesteps so the health check in Poll runs only about twice a second.
        /// </summary>
        private static float pollTimer;

        private static void Grant(string id, CharacterMaster m)
        {
            // Copying the delegate first means a handler removed between the check and the call
            // cannot cause a null invocation; a throwing handler is logged so the game hook that
            // reached Grant keeps running.
            var cb = OnGrant;
            if (cb != null && m != null)
            {
                try { cb(id, m); }
                catch (Exception e) { Plugin.Log.LogError(e); }
            }
        }

        private static void GrantAll(string id)
        {
            // Used for boss and secret kills, where every player with a master gets the unlock,
            // not only the killer.
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                if (pcmc && pcmc.master) Grant(id, pcmc.master);
            }
        }

        /// <summary>
        /// Descriptions embed the goal constants, so Bullseye reads "kill 10 enemies from at least
        /// 50 meters away", and changing a constant changes the text.
        /// </summary>
        internal static void Define()
        {
            D("BinmaDfDressedToKill",   "CommandoBody",          "Commando: Made Man",
                "As Commando, defeat the final boss after earning 8 karma.",
                "DOTFLARE_SKIN_MOBSTERMANDO_NAME");
            D("BinmaDfNoble",           "MageBody",              "Artificer: Gilded Age",
                "As Artificer, defeat the prisoner of Gilded Coast.",
                "DOTFLARE_SKIN_VTIFICER_NAME");
            D("BinmaDfShaitan",         "MercBody",              "Mercenary: Elder Blood",
                "As Mercenary, discover the hidden chamber in the Abandoned Aqueduct.",
                "DOTFLARE_SKIN_ARMERC_NAME");
            D("BinmaDfShugoki",         "MercBody",              "Mercenary: Memento Mori",
                "As Mercenary, defeat what lies beyond the door of Soulbound Threshold.",
                "DOTFLARE_SKIN_OMERC_NAME");
            D("BinmaDfSherwood",        "HuntressBody",          "Huntress: Bullseye",
                "As Huntress, kill " + LongShotGoal + " enemies from at least " + LongShotRange + " meters away in a single run.",
                "DOTFLARE_SKIN_MHUNTRESS_NAME");
            D("BinmaDfLovestruck",      "HuntressBody",          "Huntress: Heartthrob",
                "As Huntress, reach " + HeartGoal + " maximum health.",
                "DOTFLARE_SKIN_VAHUNTRESS_NAME");
            D("BinmaDfShikari",         "HuntressBody",          "Huntress: Spirit Hunt",
                "As Huntress, defeat the final boss after earning 8 karma.",
                "DOTFLARE_SKIN_VHUNTRESS_NAME");
            D("BinmaDfDeepDemon",       "VoidSurvivorBody",      "「V??oid Fiend』: From the Deep",
                "As 「V??oid Fiend』, defeat the unique guardian of Siren's Call.",
                "DOTFLARE_SKIN_DVIEND_NAME");
            D("BinmaDfGrad",            "ToolbotBody",           "MUL-T: Graduation Day",
                "As MUL-T, defeat the final boss after earning 8 karma.",
                "DOTFLARE_SKIN_GMULT_NAME");
            D("BinmaDfCryopath",        "MinerBody",             "Miner: Cold Storage",
                "As Miner, open a Legendary Chest on stage 5.",
                "DOTFLARE_SKIN_IMINER_NAME");
            D("BinmaDfSnowmando",       "CommandoBody",          "Commando: Unwrapped",
                "As Commando, open " + ChestGoal + " chests in a single run.",
                "DOTFLARE_SKIN_SMANDO_NAME");
            D("BinmaDfJollymancer",     "MageBody",              "Artificer: Frosty Reception",
                "As Artificer, kill " + FrozenGoal + " frozen enemies in a single run.",
                "DOTFLARE_SKIN_XMAGE_NAME");
            // The only entry with two skin tokens; params passes both to Plugin.Define.
            D("BinmaDfLunarDevotee",    "MageBody",              "Artificer: Devotion",
                "As Artificer, defeat the final boss after earning 8 karma.",
                "DOTFLARE_SKIN_MAGE_CELTIEL_NAME", "DOTFLARE_SKIN_MAGE_CELTIEL_-_HOOD_NAME");
        }

        private static void SetDesc(string id, string desc)
        {
            // Builds the key from the upper-cased id, so "BinmaDfCryopath" writes
            // ACHIEVEMENT_BINMADFCRYOPATH_DESCRIPTION and overwrites any entry under that key.
            Plugin.Tokens["ACHIEVEMENT_" + id.ToUpperInvariant() + "_DESCRIPTION"] = desc;
        }

        private static void D(string id, string body, string name, string desc, params string[] skinTokens)
        {
            Plugin.Define(id, name, desc, skinTokens);
            Bodies[id] = body;
        }

        internal static void DetectStages()
        {
            // A scene that is not in the catalog yields SceneIndex.Invalid. SummitInstalled is
            // only ever set true here, so finding either summit scene is enough.
            TombsInstalled = SceneCatalog.FindSceneIndex(TombsScene) != SceneIndex.Invalid;
            foreach (var s in summitScenes)
                if (SceneCatalog.FindSceneIndex(s) != SceneIndex.Invalid)
                    SummitInstalled = true;
            if (SummitInstalled)
                SetDesc("BinmaDfCryopath", "As Miner, open a Legendary Chest on Hollow Summit or Frozen Summit.");
            if (TombsInstalled)
                SetDesc("BinmaDfDeepDemon", "As 「V??oid Fiend』, defeat the monster locked in the cage on Sunken Tombs.");
            RenameMercSkin("DOTFLARE_SKIN_ARMERC_NAME", "Red");
            RenameMercSkin("DOTFLARE_SKIN_OMERC_NAME", "Green");
        }

        private static void RenameMercSkin(string token, string suffix)
        {
            // Follows body, model and skin controller; if any link is missing, no names change.
            // The EndsWith test stops repeated calls from stacking the suffix.
            var body = RoR2.BodyCatalog.FindBodyPrefab("MercBody");
            var model = body ? body.GetComponent<RoR2.ModelLocator>() : null;
            var skins = (model && model.modelTransform)
                ? model.modelTransform.GetComponent<RoR2.ModelSkinController>() : null;
            if (!skins || skins.skins == null) return;
            foreach (var s in skins.skins)
                if (s && s.nameToken == token && !s.name.EndsWith(suffix))
                    s.name += suffix;
        }

        private static string Scene()
        {
            // Returns an empty string when no scene has loaded, so comparisons against scene names
            // simply fail.
            var s = SceneCatalog.mostRecentSceneDef;
            return s ? s.cachedName : "";
        }

        private static bool SummitStage()
        {
            var s = SceneCatalog.mostRecentSceneDef;
            if (!s) return false;
            // With summit stages present only those two scenes count; otherwise any scene with
            // stage order 5 qualifies.
            return SummitInstalled ? summitScenes.Contains(s.cachedName) : s.stageOrder == 5;
        }

        private static int Bump(string key, CharacterMaster m)
        {
            // A missing counter or master starts at zero, so the first Bump for a master returns
            // 1; callers compare the returned new tally to a goal.
            Dictionary<CharacterMaster, int> d;
            if (!counters.TryGetValue(key, out d)) counters[key] = d = new Dictionary<CharacterMaster, int>();
            int n; d.TryGetValue(m, out n);
            return d[m] = n + 1;
        }

        internal static void Init()
        {
            // Tallies reset per run, elder kills per stage.
            Run.onRunStartGlobal += _ => { counters.Clear(); airTime.Clear(); };
            RoR2.Stage.onServerStageBegin += _ => eldersDown.Clear();

            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
            GlobalEventManager.OnInteractionsGlobal += OnInteract;
            Summer.OnAnyLegendaryOpened += OnLegendary;
            // The wrapper logs any exception from Poll instead of letting it escape into the
            // application's fixed update.
            RoR2Application.onFixedUpdate += () => { try { Poll(); } catch (Exception e) { Plugin.Log.LogError(e); } };
        }

        private static void OnLegendary(CharacterMaster m)
        {
            if (SummitStage()) Grant("BinmaDfCryopath", m);
        }

        private static void OnInteract(Interactor interactor, IInteractable interactable, GameObject obj)
        {
            try
            {
                if (!NetworkServer.active || !obj) return;
                var m = Noir.MasterOf(interactor);
                if (!m) return;
                // The chest check runs before Bump, so other interactables leave the tally
                // unchanged; the grant repeats on every chest from the 100th onward.
                if (obj.GetComponent<ChestBehavior>() && Bump("chests", m) >= ChestGoal)
                    Grant("BinmaDfSnowmando", m);
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        private static void OnDeath(DamageReport r)
        {
            try
            {
                if (!NetworkServer.active || r == null || !r.victimBody) return;
                var victim = r.victimBody;
                string vname = victim.name;
                // Any team other than Player counts as an enemy for the boss and elder checks.
                bool enemyVictim = r.victimTeamIndex != TeamIndex.Player;

                if (enemyVictim && vname.StartsWith("TitanGoldBody")) GrantAll("BinmaDfNoble");
                // Only one Void Fiend route applies: without Sunken Tombs, the SuperRoboBallBoss
                // kill grants it; on the Tombs scene, the caged monster does.
                if (enemyVictim && vname.StartsWith("SuperRoboBallBossBody") && !TombsInstalled)
                    GrantAll("BinmaDfDeepDemon");
                if (enemyVictim && vname.StartsWith("STWormCrocoMonsterBody") && Scene() == TombsScene)
                    GrantAll("BinmaDfDeepDemon");

                // On goolake, elder Lemurians are told apart by master name; the set can hold only
                // fire and ice, so a count of 2 means both died this stage.
                if (enemyVictim && Scene() == "goolake" && vname.StartsWith("LemurianBruiserBody") && r.victimMaster)
                {
                    string mn = r.victimMaster.name;
                    if (mn.Contains("Fire")) eldersDown.Add("fire");
                    if (mn.Contains("Ice"))  eldersDown.Add("ice");
                    if (eldersDown.Count >= 2) GrantAll("BinmaDfShaitan");
                }

                var attacker = r.attackerMaster;
                var ab = r.attackerBody;
                // Frozen and long-range tallies need an attacker master on another team, so self
                // and friendly kills do not count; one kill can bump both.
                if (attacker && r.attackerTeamIndex != r.victimTeamIndex)
                {
                    if (victim.healthComponent && victim.healthComponent.isInFrozenState
                        && Bump("frozen", attacker) >= FrozenGoal)
                        Grant("BinmaDfJollymancer", attacker);
                    // Compares squared distance to avoid a square root: 50 squared is 2500, so a
                    // kill 40 m away (1600) is skipped and one 55 m away (3025) counts.
                    if (ab && (ab.corePosition - victim.corePosition).sqrMagnitude >= LongShotRange * LongShotRange
                        && Bump("longshot", attacker) >= LongShotGoal)
                        Grant("BinmaDfSherwood", attacker);
                }
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        private static bool HasEquip(Inventory inv, EquipmentIndex idx)
        {
            // Checks the active and alternate equipment, then each slot up to
            // GetEquipmentSlotCount; EquipmentIndex.None never matches.
            if (idx == EquipmentIndex.None) return false;
            if (inv.currentEquipmentIndex == idx || inv.alternateEquipmentIndex == idx) return true;
            int slots = inv.GetEquipmentSlotCount();
            for (uint i = 0; i < slots; i++) if (inv.GetEquipment(i).equipmentIndex == idx) return true;
            return false;
        }

        private static void Poll()
        {
            if (!NetworkServer.active || Run.instance == null) return;
            float dt = Time.fixedDeltaTime;
            pollTimer += dt;
            // With a 0.02 s timestep, the flag turns true roughly every 25 ticks; resetting to
            // zero drops any overshoot.
            bool hot = pollTimer >= 0.5f;
            if (hot) pollTimer = 0f;

            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                var m = pcmc ? pcmc.master : null;
                var body = m ? m.GetBody() : null;
                // Players without a live body are skipped and removed from airTime.
                if (!body) { if (m) airTime.Remove(m); continue; }

                // Grant fires again on each hot tick while max health stays at 1000 or more.
                if (hot && body.maxHealth >= HeartGoal) Grant("BinmaDfLovestruck", m);
            }
        }
    }
}
