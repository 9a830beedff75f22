/*
 * Holds a catalog of achievements that lock skill variants from two other plugins, tracks each
 * player's progress toward them from server-side game events, and reports completions through the
 * OnGrant event. Define fills the catalog and registers each entry, ApplyScenes can then swap in
 * scene-specific goals once scenes are catalogued, Attach binds each entry's unlockable to its
 * skill variant, and Init subscribes the tracking hooks. Progress lives in static dictionaries
 * keyed by entry id and player master, cleared at run start and partly at each stage start. Every
 * tracker runs only on the server and logs its own exceptions.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks
{
    /// <summary>
    /// All members are static, so there is one catalog and one set of progress state for the whole
    /// process, shared by every player and run.
    /// </summary>
    internal static class SkillLocks
    {
        /// <summary>
        /// Plugin GUIDs compared against the loaded plugin list by Installed; each entry names the
        /// one that supplies its skill.
        /// </summary>
        internal const string Skillsmas = "com.themysticsword.skillsmas";
        internal const string SkillsReturns = "com.Forced_Reassembly.SkillsReturns";

        /// <summary>
        /// Kept in definition order, which is also the order entries are checked and granted when
        /// one event satisfies several.
        /// </summary>
        internal static readonly List<Entry> All = new List<Entry>();
        /// <summary>
        /// Indexed by achievement id; a repeated id would overwrite the earlier entry here while
        /// All kept both.
        /// </summary>
        internal static readonly Dictionary<string, Entry> ById = new Dictionary<string, Entry>();

        /// <summary>
        /// Matched as case-insensitive prefixes of body catalog names, so any body whose name
        /// starts with one of these counts as a final boss.
        /// </summary>
        private static readonly string[] FinalBossPrefixes = {
            "BrotherBody", "BrotherHurtBody", "BrotherGlassBody", // Mithrix
            "MiniVoidRaidCrab", "VoidRaidCrabBody",               // Voidling
            "FalseSonBoss", "SolusHeartBody",
            "ProvBody", "ProvDesperationBody", "ProvFinalBody", "ProvStationaryBody",
        };

        /// <summary>
        /// Every entry must go through here so that All and ById stay in step.
        /// </summary>
        private static void Add(Entry e)
        {
            All.Add(e);
            ById[e.Id] = e;
        }

        /// <summary>
        /// Trackers call Grant every time a goal's threshold is met or passed, not just the first
        /// time, so the same id can reach handlers many times and they must tolerate repeats.
        /// </summary>
        internal static event Action<string, CharacterMaster> OnGrant;
        internal static void Grant(string id, CharacterMaster m)
        {
            // Does nothing without a subscriber or a master; a throwing handler is logged so the
            // game event that led here keeps running.
            if (OnGrant == null || m == null) return;
            try { OnGrant(id, m); }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
        /// <summary>
        /// True only for plugins the BepInEx chainloader has loaded, keyed by GUID.
        /// </summary>
        internal static bool Installed(string guid) => Chainloader.PluginInfos.ContainsKey(guid);

        // ---- catalog ----

        internal static void Define()
        {
            // Skillsmas
            Add(new Entry("EvrotorSkBurstFire", Skillsmas, "CommandoBody",
                "COMMANDO_SKILLSMAS_RAPIDFIREWITHRELOAD_NAME", "Commando: Trigger Happy", "As Commando, hit enemies 100 times within 10 seconds.",
                Kind.HitWindow) { Args = new object[] { 100, 10f, false } });
            // SingleHit compares one hit's raw damage to a multiple of the attacker's damage stat,
            // as OnDamage shows; with a multiple of 20 and a damage stat of 12 the hit needs at
            // least 240.
            Add(new Entry("EvrotorSkHeavyBullets", Skillsmas, "CommandoBody",
                "COMMANDO_SKILLSMAS_HEAVYBULLETS_NAME", "Commando: Heavy Hitter", "As Commando, deal 2000% damage in a single hit.",
                Kind.SingleHit) { Args = new object[] { 20f } });
            // For MultiVictim the boolean argument chooses the source: false gathers victims from
            // damage events in OnDamage, true gathers them from kills in OnKill.
            Add(new Entry("EvrotorSkPhaseBeam", Skillsmas, "CommandoBody",
                "COMMANDO_SKILLSMAS_TRUEFMJ_NAME", "Commando: Collateral", "As Commando, hit 5 enemies with a single attack.",
                Kind.MultiVictim) { Args = new object[] { 5, false } });
            // Airborne time is continuous: Poll resets the timer to zero on any fixed update the
            // motor reports grounded.
            Add(new Entry("EvrotorSkLiftOff", Skillsmas, "CommandoBody",
                "COMMANDO_SKILLSMAS_JETUP_NAME", "Commando: Hang Time", "As Commando, stay airborne for 15 seconds.",
                Kind.Airborne) { Args = new object[] { 15f } });

            // SkillsReturns
            Add(new Entry("EvrotorSkCombatKnife", SkillsReturns, "CommandoBody",
                "COMMANDO_SECONDARY_SKILLSRETURNS_SLASHKNIFE_NAME", "Commando: Up Close", "As Commando, kill 10 enemies from within 5m in a single run.",
                Kind.KillRun) { Args = new object[] { 10, KillFilter.Close } });
            // Combined flags all have to hold, because Matches rejects the kill on the first set
            // flag that fails.
            Add(new Entry("EvrotorSkPointBlank", SkillsReturns, "CommandoBody",
                "COMMANDO_SPECIAL_SKILLSRETURNS_SHOTGUNBLAST_NAME", "Commando: Point Blank", "As Commando, kill a boss from within 5m.",
                Kind.KillRun) { Args = new object[] { 1, KillFilter.Close | KillFilter.Boss } });

            // KillWindow counts matching kills inside a sliding window kept by InWindow, so the
            // kills need not start at any particular moment.
            Add(new Entry("EvrotorSkTrackerGlaive", Skillsmas, "HuntressBody",
                "HUNTRESS_SKILLSMAS_TRACKERGLAIVE_NAME", "Huntress: Ricochet", "As Huntress, kill 3 enemies within 0.5 seconds.",
                Kind.KillWindow) { Args = new object[] { 3, 0.5f, KillFilter.None } });
            // Far measures core position to core position and needs at least 80 units, with no
            // allowance for the victim's size.
            Add(new Entry("EvrotorSkPierce", SkillsReturns, "HuntressBody",
                "HUNTRESS_PRIMARY_SKILLSRETURNS_CHARGEBOW_NAME", "Huntress: Long Shot", "As Huntress, kill an enemy from 80m away.",
                Kind.KillRun) { Args = new object[] { 1, KillFilter.Far } });

            // Cloaked tests the attacker's cloak buff at the moment of the kill, not the victim's
            // state.
            Add(new Entry("EvrotorSkSmokeMachine", Skillsmas, "Bandit2Body",
                "BANDIT2_SKILLSMAS_SMOKEZONE_NAME", "Bandit: Unseen", "As Bandit, kill 15 enemies while cloaked in a single run.",
                Kind.KillRun) { Args = new object[] { 15, KillFilter.Cloaked } });
            // Stunned requires the victim's "Body" state machine to be in StunState when it dies.
            Add(new Entry("EvrotorSkFlashbang", SkillsReturns, "Bandit2Body",
                "BANDIT2_UTILITY_SKILLSRETURNS_FLASHBANG_NAME", "Bandit: Dazed and Confused", "As Bandit, kill 10 stunned enemies in a single run.",
                Kind.KillRun) { Args = new object[] { 10, KillFilter.Stunned } });
            // MultiKill treats kills within 0.15 seconds of each other as happening at once.
            Add(new Entry("EvrotorSkDynamite", SkillsReturns, "Bandit2Body",
                "BANDIT2_SECONDARY_SKILLSRETURNS_DYNAMITE_NAME", "Bandit: Demolition", "As Bandit, kill 5 burning enemies at once.",
                Kind.MultiKill) { Args = new object[] { 5, KillFilter.Burning } });

            // The Caffeinator filter only checks that the damage inflictor's object name contains
            // VendingMachine.
            Add(new Entry("EvrotorSkCrate", Skillsmas, "ToolbotBody",
                "TOOLBOT_SKILLSMAS_CRATE_NAME", "MUL-T: Special Delivery", "As MUL-T, kill 3 enemies with a Remote Caffeinator in a single run.",
                Kind.KillRun) { Args = new object[] { 3, KillFilter.Caffeinator } });
            // Teleporter goals read per-player flags that TpBegin sets and OnDamage clears while
            // the event is charging.
            Add(new Entry("EvrotorSkUpdateMode", Skillsmas, "ToolbotBody",
                "TOOLBOT_SKILLSMAS_ROBOTUPDATE_NAME", "MUL-T: Stable Build", "As MUL-T, finish a teleporter event without dropping below 50% health.",
                Kind.Teleporter) { Args = new object[] { TP.Above50 } });

            // Any positive damage to the player during the charge fails this goal.
            Add(new Entry("EvrotorSkEnergyShield", Skillsmas, "EngiBody",
                "ENGI_SKILLSMAS_ENERGYSHIELD_NAME", "Engineer: Fortified", "As Engineer, finish a teleporter event without taking damage.",
                Kind.Teleporter) { Args = new object[] { TP.NoDamage } });
            Add(new Entry("EvrotorSkMortars", SkillsReturns, "EngiBody",
                "ENGI_PRIMARY_SKILLSRETURNS_MORTARS_NAME", "Engineer: Bombardment", "As Engineer, kill 10 enemies within 3 seconds.",
                Kind.KillWindow) { Args = new object[] { 10, 3f, KillFilter.None } });

            // Frozen is read from the victim's health component at the time of death.
            Add(new Entry("EvrotorSkCryoBolt", Skillsmas, "MageBody",
                "MAGE_SKILLSMAS_PRIMARY_ICE_NAME", "Artificer: Cold Snap", "As Artificer, kill 25 frozen enemies in a single run.",
                Kind.KillRun) { Args = new object[] { 25, KillFilter.Frozen } });
            // BarrierFrac is tested every fixed update, so holding the barrier level for a single
            // tick is enough.
            Add(new Entry("EvrotorSkGeodeBolt", Skillsmas, "MageBody",
                "MAGE_SKILLSMAS_PRIMARY_ROCK_NAME", "Artificer: Bedrock", "As Artificer, have barrier worth 50% of your maximum health.",
                Kind.BarrierFrac) { Args = new object[] { 0.5f } });
            // When one of the listed scenes exists, ApplyScenes replaces the goal and description
            // with the scene ones and OnHeal counts only healing in that scene, stored per stage
            // rather than per run.
            Add(new Entry("EvrotorSkWaterBolt", Skillsmas, "MageBody",
                "MAGE_SKILLSMAS_PRIMARY_WATER_NAME", "Artificer: Wellspring", "As Artificer, heal 2000 health in a single run.",
                Kind.HealRun) { Args = new object[] { 2000f }, Scenes = new[] { "sunkentombs_wormsworms" },
                SceneDesc = "As Artificer, heal 1000 health in a single visit to Sunken Tombs.", SceneArgs = new object[] { 1000f } });
            Add(new Entry("EvrotorSkLitRocket", Skillsmas, "MageBody",
                "MAGE_SKILLSMAS_SECONDARY_FIRE_NAME", "Artificer: Kindling", "As Artificer, kill 30 burning enemies in a single run.",
                Kind.KillRun) { Args = new object[] { 30, KillFilter.Burning } });
            Add(new Entry("EvrotorSkBoulder", Skillsmas, "MageBody",
                "MAGE_SKILLSMAS_SECONDARY_ROCK_NAME", "Artificer: Landslide", "As Artificer, kill 3 enemies with a single attack.",
                Kind.MultiVictim) { Args = new object[] { 3, true } });
            // With a scene list but no scene arguments, the goal stays the same while ApplyScenes
            // swaps the description and SceneOk limits counting to the listed scenes.
            Add(new Entry("EvrotorSkNanoStream", Skillsmas, "MageBody",
                "MAGE_SKILLSMAS_SECONDARY_WATER_NAME", "Artificer: Torrent", "As Artificer, hit the same enemy 30 times within 3 seconds.",
                Kind.HitWindow) { Args = new object[] { 30, 3f, true }, Scenes = new[] { "tropics_wormsworms", "tropicsnight_wormsworms" },
                SceneDesc = "As Artificer, hit the same enemy 30 times within 3 seconds on Sunset Tropics or Midnight Tropics." });
            Add(new Entry("EvrotorSkBrimstone", Skillsmas, "MageBody",
                "MAGE_SKILLSMAS_UTILITY_FIRE_NAME", "Artificer: Wildfire", "As Artificer, kill 5 burning enemies within 3 seconds.",
                Kind.KillWindow) { Args = new object[] { 5, 3f, KillFilter.Burning } });
            // Overloading means the victim carries the AffixBlue buff when it dies.
            Add(new Entry("EvrotorSkThunderbolt", Skillsmas, "MageBody",
                "MAGE_SKILLSMAS_UTILITY_LIGHTNING_NAME", "Artificer: Lightning Rod", "As Artificer, kill 10 Overloading elites in a single run.",
                Kind.KillRun) { Args = new object[] { 10, KillFilter.Overloading } });
            // Above requires the attacker's core to be at least 30 units higher than the victim's,
            // regardless of horizontal distance.
            Add(new Entry("EvrotorSkTectonic", Skillsmas, "MageBody",
                "MAGE_SKILLSMAS_UTILITY_ROCK_NAME", "Artificer: High Ground", "As Artificer, kill an enemy from 30m above it.",
                Kind.KillRun) { Args = new object[] { 1, KillFilter.Above } });
            // StageClear arguments are base scene names; TpCharged grants when the teleporter
            // finishes charging in any of them.
            Add(new Entry("EvrotorSkCumulonimbus", Skillsmas, "MageBody",
                "MAGE_SKILLSMAS_UTILITY_WATER_NAME", "Artificer: Rainmaker", "As Artificer, clear Wetland Aspect.",
                Kind.StageClear) { Args = new object[] { "foggyswamp", "foggyswampdownpour" } });
            // The burning, frozen and poisoned window goals share one KillWindow path and differ
            // only in the filter argument.
            Add(new Entry("EvrotorSkFlashFrost", Skillsmas, "MageBody",
                "MAGE_SKILLSMAS_SPECIAL_ICE_NAME", "Artificer: Flash Freeze", "As Artificer, kill 5 frozen enemies within 3 seconds.",
                Kind.KillWindow) { Args = new object[] { 5, 3f, KillFilter.Frozen } });
            Add(new Entry("EvrotorSkSuperbolide", Skillsmas, "MageBody",
                "MAGE_SKILLSMAS_SPECIAL_ROCK_NAME", "Artificer: Extinction Event", "As Artificer, deal 3000% damage in a single hit.",
                Kind.SingleHit) { Args = new object[] { 30f } });
            // If a listed scene exists, ApplyScenes makes the scene list itself the set of stages
            // to clear, replacing the single original stage.
            Add(new Entry("EvrotorSkCrashingWave", Skillsmas, "MageBody",
                "MAGE_SKILLSMAS_SPECIAL_WATER_NAME", "Artificer: Shipwrecked", "As Artificer, clear Siren's Call.",
                Kind.StageClear) { Args = new object[] { "shipgraveyard" }, Scenes = new[] { "tropics_wormsworms", "tropicsnight_wormsworms" },
                SceneDesc = "As Artificer, clear Sunset Tropics or Midnight Tropics." });

            // This entry and the parry entry carry empty argument arrays and have no case in the
            // hooks below.
            Add(new Entry("EvrotorSkRiptide", Skillsmas, "MercBody",
                "MERC_SKILLSMAS_BLADEROLL_NAME", "Mercenary: Perpetual Motion",
                "As Mercenary, use Whirlwind 20 times in a row, each time as soon as it comes off cooldown.", Kind.Client) { Args = new object[0] });
            // Elite is read from the victim body's elite flag at the time of death.
            Add(new Entry("EvrotorSkZandatsu", Skillsmas, "MercBody",
                "MERC_SKILLSMAS_ZANDATSU_NAME", "Mercenary: Headhunter", "As Mercenary, kill 3 elites within 5 seconds.",
                Kind.KillWindow) { Args = new object[] { 3, 5f, KillFilter.Elite } });
            // Victims are grouped per attack by TrackAttack, so ten separate attacks each hitting
            // one enemy do not count.
            Add(new Entry("EvrotorSkCrossingStorms", Skillsmas, "MercBody",
                "MERC_SKILLSMAS_XSLASH_NAME", "Mercenary: Crossfire", "As Mercenary, hit 10 enemies with a single attack.",
                Kind.MultiVictim) { Args = new object[] { 10, false } });
            Add(new Entry("EvrotorSkFocusedStrike", SkillsReturns, "MercBody",
                "MERC_SECONDARY_SKILLSRETURNS_PARRY_NAME", "Mercenary: Riposte",
                "As Mercenary, successfully parry an attack from the final boss with Deus Ex Machina.", Kind.Parry) { Args = new object[0] });

            // Healing adds up across the whole run and resets only at run start.
            Add(new Entry("EvrotorSkUprooting", Skillsmas, "TreebotBody",
                "TREEBOT_SKILLSMAS_SPIKYROOTS_NAME", "REX: Deep Roots", "As REX, heal 3000 health in a single run.",
                Kind.HealRun) { Args = new object[] { 3000f } });
            // FullHealth is checked only at the moment the teleporter finishes charging, so damage
            // taken earlier in the event does not matter if health is back to full.
            Add(new Entry("EvrotorSkStimulate", Skillsmas, "TreebotBody",
                "TREEBOT_SKILLSMAS_WALKINGHEALER_NAME", "REX: Clean Bill of Health", "As REX, finish a teleporter event at full health.",
                Kind.Teleporter) { Args = new object[] { TP.FullHealth } });

            // Poisoned accepts either the Poisoned or the Blight buff on the victim.
            Add(new Entry("EvrotorSkOrganism", Skillsmas, "CrocoBody",
                "CROCO_SKILLSMAS_POISONBUBBLE_NAME", "Acrid: Outbreak", "As Acrid, kill 50 poisoned enemies in a single run.",
                Kind.KillRun) { Args = new object[] { 50, KillFilter.Poisoned } });
            Add(new Entry("EvrotorSkNeutropenia", Skillsmas, "CrocoBody",
                "CROCO_SKILLSMAS_POISONEXTENSION_NAME", "Acrid: Epidemic", "As Acrid, kill 5 poisoned enemies within 2 seconds.",
                Kind.KillWindow) { Args = new object[] { 5, 2f, KillFilter.Poisoned } });

            // Drones are counted once per second by Poll and must all be alive at that moment.
            Add(new Entry("EvrotorSkHelpingHand", Skillsmas, "CaptainBody",
                "CAPTAIN_SKILLSMAS_LENDMICROBOTS_NAME", "Captain: Fleet Command", "As Captain, have 4 drones alive at once.", Kind.Drones)
            { Args = new object[] { 4 } });

            // Every entry is registered here whether or not its plugin is installed; Inactive
            // later reports which ones lack their plugin or skill.
            foreach (Entry e in All)
            {
                Plugin.Define(e.Id, e.Title, e.Desc);
                ParentOrder.ExtraBodies[e.Id] = e.Body;
            }
        }

        /// <summary>
        /// Has to run after Define and after the scene catalog is populated, because unknown names
        /// resolve to SceneIndex.Invalid and leave the scene variant off.
        /// </summary>
        internal static void ApplyScenes()
        {
            foreach (Entry e in All)
            {
                if (e.Scenes == null) continue;
                // Reset first so a repeated call recomputes the flag from the current catalog
                // instead of keeping an old result.
                e.ScenesActive = false;
                foreach (string s in e.Scenes)
                    if (SceneCatalog.FindSceneIndex(s) != SceneIndex.Invalid) e.ScenesActive = true;
                if (!e.ScenesActive) continue;
                // Args is overwritten in place, so a later call cannot recover the original
                // run-wide goal.
                if (e.SceneArgs != null) e.Args = e.SceneArgs;
                if (e.Kind == Kind.StageClear) e.Args = e.Scenes;
                // Only scene-active entries get their description token replaced; the rest keep
                // whatever Define registered.
                Plugin.Tokens["ACHIEVEMENT_" + e.Id.ToUpperInvariant() + "_DESCRIPTION"] = e.SceneDesc;
            }
        }

        /// <summary>
        /// Falls back to an empty string when no scene has loaded, which matches no scene in any
        /// list, so SceneOk fails for scene-limited entries.
        /// </summary>
        private static string CurrentScene() =>
            SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.baseSceneName : "";

        private static bool SceneOk(Entry e)
        {
            // StageClear is exempt because its scene list already serves as its target list and
            // TpCharged tests it directly.
            if (!e.ScenesActive || e.Kind == Kind.StageClear) return true;
            string cur = CurrentScene();
            foreach (string s in e.Scenes) if (s == cur) return true;
            return false;
        }

        /// <summary>
        /// A missing body or unknown name gives false; the empty-string fallback matches none of
        /// the prefixes.
        /// </summary>
        internal static bool IsFinalBoss(CharacterBody v)
        {
            if (!v) return false;
            string n = BodyCatalog.GetBodyName(v.bodyIndex) ?? "";
            foreach (string p in FinalBossPrefixes)
                if (n.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ---- bookkeeping ----

        private static readonly Dictionary<string, int> runCount = new Dictionary<string, int>();
        /// <summary>
        /// Healing totals for the whole run, cleared only at run start.
        /// </summary>
        private static readonly Dictionary<string, float> runFloat = new Dictionary<string, float>();
        /// <summary>
        /// Healing totals for scene-limited goals, cleared at each stage start so they cover one
        /// visit.
        /// </summary>
        private static readonly Dictionary<string, float> stageFloat = new Dictionary<string, float>();
        /// <summary>
        /// Timestamps of recent events for each sliding-window key; see InWindow.
        /// </summary>
        private static readonly Dictionary<string, List<float>> windows = new Dictionary<string, List<float>>();
        /// <summary>
        /// Accumulated seconds for continuous-duration goals, reset to zero when the condition
        /// breaks.
        /// </summary>
        private static readonly Dictionary<string, float> timers = new Dictionary<string, float>();
        /// <summary>
        /// Instance ids of the victims hit so far by each tracked attack, together with attackTime
        /// to tell one attack from the next.
        /// </summary>
        private static readonly Dictionary<string, HashSet<int>> attackVictims = new Dictionary<string, HashSet<int>>();
        private static readonly Dictionary<string, float> attackTime = new Dictionary<string, float>();
        /// <summary>
        /// Per-player teleporter flags: index 0 stays true until any damage, index 1 until health
        /// drops below half.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, bool[]> tpState = new Dictionary<CharacterMaster, bool[]>();
        /// <summary>
        /// True only between TpBegin and TpCharged, or until a run or stage start clears it.
        /// </summary>
        private static bool tpActive;
        /// <summary>
        /// Countdown in seconds to the next drone check.
        /// </summary>
        private static float dronePoll;

        /// <summary>
        /// Progress key from achievement id and master net id, so each player's progress is
        /// separate; e.g. id X and net id 7 give "X|7".
        /// </summary>
        private static string K(string id, CharacterMaster m) => id + "|" + m.netId.Value;
        /// <summary>
        /// A missing key starts at zero and the new total is returned; a count of 9 bumped once
        /// returns 10.
        /// </summary>
        private static int Bump(string key, int by = 1) { runCount.TryGetValue(key, out int c); c += by; runCount[key] = c; return c; }

        /// <summary>
        /// Records the current time, drops timestamps older than the window and returns how many
        /// remain, the new one included.
        /// </summary>
        private static int InWindow(string key, float seconds)
        {
            if (!windows.TryGetValue(key, out List<float> l)) windows[key] = l = new List<float>();
            float now = Time.time;
            l.Add(now);
            // Strictly older than the window is dropped; with a 3 second window and stamps at 0,
            // 1, 2.5 and 3.6, the one at 0 goes and the count is 3.
            l.RemoveAll(t => now - t > seconds);
            return l.Count;
        }

        // ---- hooks ----

        internal static void Init()
        {
            // A new run clears every tracker, so run-scoped counts never carry over between runs.
            Run.onRunStartGlobal += _ => { stageFloat.Clear(); runCount.Clear(); runFloat.Clear(); windows.Clear(); timers.Clear(); attackVictims.Clear(); attackTime.Clear(); tpState.Clear(); tpActive = false; };
            // A new stage clears teleporter tracking and per-visit healing but keeps run totals,
            // windows and timers.
            Stage.onServerStageBegin += _ => { tpState.Clear(); tpActive = false; stageFloat.Clear(); };
            // Each handler is wrapped so an exception is logged rather than thrown back into the
            // game's event dispatch.
            GlobalEventManager.onCharacterDeathGlobal += r => { try { OnKill(r); } catch (Exception e) { Plugin.Log.LogError(e); } };
            GlobalEventManager.onServerDamageDealt += r => { try { OnDamage(r); } catch (Exception e) { Plugin.Log.LogError(e); } };
            HealthComponent.onCharacterHealServer += (hc, amount, pcm) => { try { OnHeal(hc, amount); } catch (Exception e) { Plugin.Log.LogError(e); } };
            // Poll runs on every fixed update for timers, barrier and drones.
            RoR2Application.onFixedUpdate += () => { try { Poll(); } catch (Exception e) { Plugin.Log.LogError(e); } };
            TeleporterInteraction.onTeleporterBeginChargingGlobal += _ => { try { TpBegin(); } catch (Exception e) { Plugin.Log.LogError(e); } };
            TeleporterInteraction.onTeleporterChargedGlobal += _ => { try { TpCharged(); } catch (Exception e) { Plugin.Log.LogError(e); } };
            CharacterBody.onBodyStartGlobal += b => { try { OnBodyStart(b); } catch (Exception e) { Plugin.Log.LogError(e); } };
        }

        /// <summary>
        /// Resolves the body index on first use and caches it in the entry; a name absent from the
        /// catalog stays BodyIndex.None and is looked up again on each call.
        /// </summary>
        private static bool Is(Entry e, CharacterBody body)
        {
            if (!body) return false;
            if (e.BodyIdx == BodyIndex.None) e.BodyIdx = BodyCatalog.FindBodyIndex(e.Body);
            return e.BodyIdx != BodyIndex.None && body.bodyIndex == e.BodyIdx;
        }

        /// <summary>
        /// Counts only masters driven by a player controller, so minions and enemies never advance
        /// progress.
        /// </summary>
        private static bool IsPlayer(CharacterMaster m) => m && m.playerCharacterMasterController;

        /// <summary>
        /// Each set flag is checked independently and any failure rejects the kill; with no flags
        /// set it passes whenever both bodies exist.
        /// </summary>
        private static bool Matches(KillFilter f, DamageReport r)
        {
            CharacterBody a = r.attackerBody, v = r.victimBody;
            if (!a || !v) return false;
            float d = Vector3.Distance(a.corePosition, v.corePosition);
            // Close allows 5 units plus the victim's radius, so a victim of radius 2 must be
            // within 7 units, core to core.
            if ((f & KillFilter.Close) != 0 && d > 5f + v.radius) return false;
            if ((f & KillFilter.Far) != 0 && d < 80f) return false;
            if ((f & KillFilter.Above) != 0) { if (a.corePosition.y - v.corePosition.y < 30f) return false; }
            if ((f & KillFilter.Boss) != 0 && !v.isBoss) return false;
            if ((f & KillFilter.FinalBoss) != 0 && !IsFinalBoss(v)) return false;
            if ((f & KillFilter.Caffeinator) != 0)
            {
                GameObject inflictor = r.damageInfo.inflictor;
                if (!inflictor || inflictor.name.IndexOf("VendingMachine", StringComparison.OrdinalIgnoreCase) < 0) return false;
            }
            if ((f & KillFilter.Elite) != 0 && !v.isElite) return false;
            if ((f & KillFilter.Cloaked) != 0 && !a.hasCloakBuff) return false;
            // LightsOut needs the ResetCooldownsOnKill bit in the damage type of the killing hit.
            if ((f & KillFilter.LightsOut) != 0 && (r.damageInfo.damageType.damageType & DamageType.ResetCooldownsOnKill) == 0) return false;
            if ((f & KillFilter.Overloading) != 0 && !v.HasBuff(RoR2Content.Buffs.AffixBlue)) return false;
            if ((f & KillFilter.Frozen) != 0) { if (!v.healthComponent || !v.healthComponent.isInFrozenState) return false; }
            // Either the normal burn buff or the stronger burn buff counts.
            if ((f & KillFilter.Burning) != 0) { if (!v.HasBuff(RoR2Content.Buffs.OnFire) && !v.HasBuff(DLC1Content.Buffs.StrongerBurn)) return false; }
            if ((f & KillFilter.Poisoned) != 0) { if (!v.HasBuff(RoR2Content.Buffs.Poisoned) && !v.HasBuff(RoR2Content.Buffs.Blight)) return false; }
            if ((f & KillFilter.Hemorrhage) != 0)
            {
                // Hemorrhage needs an active SuperBleed damage-over-time on the victim, found
                // through its DotController.
                DotController dc = DotController.FindDotController(v.gameObject);
                if (!dc || !dc.HasDotActive(DotController.DotIndex.SuperBleed)) return false;
            }
            if ((f & KillFilter.Stunned) != 0)
            {
                EntityStateMachine esm = EntityStateMachine.FindByCustomName(v.gameObject, "Body");
                if (!esm || !(esm.state is StunState)) return false;
            }
            return true;
        }

        /// <summary>
        /// Only server-side kills by a player body count; each entry that belongs to the killer's
        /// body is updated once per kill.
        /// </summary>
        private static void OnKill(DamageReport r)
        {
            if (!NetworkServer.active || !IsPlayer(r.attackerMaster) || !r.attackerBody) return;
            CharacterMaster m = r.attackerMaster;
            foreach (Entry e in All)
            {
                if (!Is(e, r.attackerBody)) continue;
                switch (e.Kind)
                {
                    case Kind.KillRun:
                        // The count keeps rising past the goal, so every matching kill after the
                        // goal is reached calls Grant again.
                        if (Matches((KillFilter)e.Args[1], r) && Bump(K(e.Id, m)) >= e.I(0)) Grant(e.Id, m);
                        break;
                    case Kind.KillWindow:
                        if (Matches((KillFilter)e.Args[2], r) && InWindow(K(e.Id, m), e.F(1)) >= e.I(0)) Grant(e.Id, m);
                        break;
                    case Kind.MultiKill:
                        // An entry without a filter argument counts every kill toward the
                        // multikill.
                        if (e.Args.Length < 2 || Matches((KillFilter)e.Args[1], r))
                            if (InWindow(K(e.Id, m), 0.15f) >= e.I(0)) Grant(e.Id, m);
                        break;
                    case Kind.MultiVictim:
                        // Kill-based MultiVictim shares the attack grouping used for damage-based
                        // ones.
                        if (e.B(1)) TrackAttack(e, r, m);
                        break;
                }
            }
        }

        /// <summary>
        /// Teleporter flags update for every player victim, before the attacker checks that limit
        /// the rest to player attackers.
        /// </summary>
        private static void OnDamage(DamageReport r)
        {
            if (!NetworkServer.active) return;
            // teleporter event: damage on a player clears the no-damage condition, dropping below 50% clears the other
            if (tpActive && IsPlayer(r.victimMaster) && r.damageDealt > 0f && tpState.TryGetValue(r.victimMaster, out bool[] st))
            {
                st[0] = false; // took damage
                HealthComponent vh = r.victimBody ? r.victimBody.healthComponent : null;
                // combinedHealthFraction includes shield, so losing shield counts toward dropping
                // below half.
                if (vh && vh.combinedHealthFraction < 0.5f) st[1] = false; // dipped below 50%
            }
            // Hits on oneself are excluded so self-damage cannot feed hit or multi-victim goals.
            if (!IsPlayer(r.attackerMaster) || !r.attackerBody || !r.victimBody || r.victimBody == r.attackerBody) return;
            CharacterMaster m = r.attackerMaster;
            foreach (Entry e in All)
            {
                if (!Is(e, r.attackerBody)) continue;
                switch (e.Kind)
                {
                    case Kind.HitWindow:
                        if (!SceneOk(e)) break;
                        // The per-victim form appends the victim's instance id, giving each enemy
                        // its own window; otherwise all hits share one window.
                        string key = K(e.Id, m) + (e.B(2) ? "|" + r.victimBody.GetInstanceID() : "");
                        if (InWindow(key, e.F(1)) >= e.I(0)) Grant(e.Id, m);
                        break;
                    case Kind.SingleHit:
                        // The compared damage is the hit's damageInfo.damage, not damageDealt
                        // after armour; with a damage stat of 15 and a multiple of 30 a hit needs
                        // 450.
                        if (r.damageInfo.damage >= e.F(0) * r.attackerBody.damage) Grant(e.Id, m);
                        break;
                    case Kind.MultiVictim:
                        if (!e.B(1)) TrackAttack(e, r, m);
                        break;
                }
            }
        }

        /// <summary>
        /// An attack is identified by its inflictor object, or as "self" when there is none or it
        /// is the attacker's own object, and victims gather in a set until the attack is considered
        /// over.
        /// </summary>
        private static void TrackAttack(Entry e, DamageReport r, CharacterMaster m)
        {
            GameObject inf = r.damageInfo.inflictor;
            bool self = !inf || inf == r.attackerBody.gameObject;
            string key = K(e.Id, m) + (self ? "|self" : "|" + inf.GetInstanceID());
            float now = Time.time;
            // Self attacks end after 0.05 seconds without a hit, while other inflictors end 1.5
            // seconds after their first hit.
            float gap = self ? 0.05f : 1.5f;
            // A missing set, a missing time or a gap past the limit starts a new victim set.
            if (!attackVictims.TryGetValue(key, out HashSet<int> set) || !attackTime.TryGetValue(key, out float t) || now - t > gap)
            {
                attackVictims[key] = set = new HashSet<int>();
                attackTime[key] = now;
            }
            // Only self attacks refresh the time on each hit, so hits at 0, 0.04 and 0.08 stay one
            // attack, while inflictor hits at 0, 1.0 and 1.6 split at 1.6.
            if (self) attackTime[key] = now;
            // The set ignores repeat hits on the same victim, so only distinct enemies count.
            set.Add(r.victimBody.GetInstanceID());
            if (set.Count >= e.I(0)) Grant(e.Id, m);
        }

        /// <summary>
        /// Only positive healing on a player's body counts, and only in the allowed scene for
        /// scene-limited entries.
        /// </summary>
        private static void OnHeal(HealthComponent hc, float amount)
        {
            if (!NetworkServer.active || !hc || !hc.body || amount <= 0f) return;
            CharacterMaster m = hc.body.master;
            if (!IsPlayer(m)) return;
            foreach (Entry e in All)
            {
                if (e.Kind != Kind.HealRun || !Is(e, hc.body) || !SceneOk(e)) continue;
                string key = K(e.Id, m);
                // Scene-active entries accumulate per stage, others per run; a run goal of 2000
                // reached through heals of 1500 and 600 is granted at 2100.
                Dictionary<string, float> bag = e.ScenesActive ? stageFloat : runFloat;
                bag.TryGetValue(key, out float acc);
                acc += amount;
                bag[key] = acc;
                if (acc >= e.F(0)) Grant(e.Id, m);
            }
        }

        /// <summary>
        /// Players without a living body are skipped, and their timers keep their last value until
        /// the next update that includes them.
        /// </summary>
        private static void Poll()
        {
            if (!NetworkServer.active || Run.instance == null) return;
            float dt = Time.fixedDeltaTime;
            bool doDrones = false;
            dronePoll -= dt;
            // Resets to one second rather than adding, so drone checks run about once a second.
            if (dronePoll <= 0f) { dronePoll = 1f; doDrones = true; }

            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster m = pcmc ? pcmc.master : null;
                CharacterBody body = m ? m.GetBody() : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                HealthComponent hc = body.healthComponent;
                foreach (Entry e in All)
                {
                    if (!Is(e, body)) continue;
                    string key = K(e.Id, m);
                    switch (e.Kind)
                    {
                        case Kind.Airborne:
                        {
                            bool airborne = body.characterMotor && !body.characterMotor.isGrounded;
                            timers.TryGetValue(key, out float b);
                            // Any grounded update sets the timer back to zero, so only one
                            // unbroken stretch in the air counts.
                            b = airborne ? b + dt : 0f;
                            timers[key] = b;
                            if (b >= e.F(0)) Grant(e.Id, m);
                            break;
                        }
                        case Kind.BarrierHold:
                        {
                            timers.TryGetValue(key, out float t);
                            // BarrierHold counts seconds while any barrier is present, resetting
                            // when it reaches zero.
                            t = hc.barrier > 0f ? t + dt : 0f;
                            timers[key] = t;
                            if (t >= e.F(0)) Grant(e.Id, m);
                            break;
                        }
                        case Kind.BarrierFrac:
                        {
                            // The guard skips bodies with zero combined health; with 400 combined
                            // health and a fraction of 0.5 the barrier must reach 200.
                            if (hc.fullCombinedHealth > 0f && hc.barrier >= e.F(0) * hc.fullCombinedHealth) Grant(e.Id, m);
                            break;
                        }
                        case Kind.Drones:
                        {
                            if (doDrones && CountDrones(m) >= e.I(0)) Grant(e.Id, m);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts living minions owned directly by this master whose body object name contains
        /// Drone, scanning every master in the game.
        /// </summary>
        private static int CountDrones(CharacterMaster owner)
        {
            int n = 0;
            foreach (CharacterMaster mm in CharacterMaster.readOnlyInstancesList)
            {
                if (!mm || !mm.minionOwnership || mm.minionOwnership.ownerMaster != owner) continue;
                CharacterBody mb = mm.GetBody();
                if (mb && mb.healthComponent && mb.healthComponent.alive && mb.name.IndexOf("Drone", StringComparison.OrdinalIgnoreCase) >= 0) n++;
            }
            return n;
        }

        /// <summary>
        /// Gives each current player both flags set to true; anyone without an entry here cannot
        /// earn teleporter goals from this event.
        /// </summary>
        private static void TpBegin()
        {
            if (!NetworkServer.active) return;
            tpState.Clear();
            tpActive = true;
            foreach (PlayerCharacterMasterController p in PlayerCharacterMasterController.instances)
                if (p && p.master) tpState[p.master] = new[] { true, true };
        }

        /// <summary>
        /// Stage-clear goals compare the current base scene name to each target, and teleporter
        /// goals read the flags collected since TpBegin.
        /// </summary>
        private static void TpCharged()
        {
            if (!NetworkServer.active) return;
            string scene = SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.baseSceneName : "";
            foreach (PlayerCharacterMasterController p in PlayerCharacterMasterController.instances)
            {
                CharacterMaster m = p ? p.master : null;
                CharacterBody body = m ? m.GetBody() : null;
                // Players without a living body at the moment of charge earn nothing from this
                // event.
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                HealthComponent hc = body.healthComponent;
                bool ok = tpActive && tpState.TryGetValue(m, out bool[] st);
                if (!ok) st = null; else tpState.TryGetValue(m, out st);
                foreach (Entry e in All)
                {
                    if (!Is(e, body)) continue;
                    if (e.Kind == Kind.StageClear)
                    {
                        foreach (object s in e.Args)
                            if ((string)s == scene) Grant(e.Id, m);
                        continue;
                    }
                    if (e.Kind != Kind.Teleporter || st == null) continue;
                    TP tp = (TP)e.Args[0];
                    if (tp == TP.NoDamage && st[0]) Grant(e.Id, m);
                    else if (tp == TP.Above50 && st[1]) Grant(e.Id, m);
                    else if (tp == TP.FullHealth && hc.health >= hc.fullHealth - 0.5f) Grant(e.Id, m);
                }
            }
            // Cleared so damage after the charge no longer changes the flags.
            tpActive = false;
        }

        /// <summary>
        /// Reacts to supply-drop bodies, found by name, and credits the owning player.
        /// </summary>
        private static void OnBodyStart(CharacterBody b)
        {
            if (!NetworkServer.active || !b || b.name.IndexOf("CaptainSupplyDrop", StringComparison.OrdinalIgnoreCase) < 0) return;
            CharacterMaster owner = null;
            GenericOwnership go = b.GetComponent<GenericOwnership>();
            // Owner is taken first from GenericOwnership on the drop's body.
            if (go && go.ownerObject)
            {
                CharacterBody ob = go.ownerObject.GetComponent<CharacterBody>();
                if (ob) owner = ob.master;
            }
            // Without an owner, the fallback credits the single player playing the body named
            // CaptainBody; with two or more such players nobody is credited.
            if (!owner)
                foreach (PlayerCharacterMasterController p in PlayerCharacterMasterController.instances)
                {
                    CharacterBody pb = p && p.master ? p.master.GetBody() : null;
                    if (pb && BodyCatalog.GetBodyName(pb.bodyIndex) == "CaptainBody") { if (owner) { owner = null; break; } owner = p.master; }
                }
            if (!IsPlayer(owner)) return;
            CharacterBody oc = owner.GetBody();
            foreach (Entry e in All)
            {
                // Beacon entries count drops per player across the run with the same counter as
                // kill goals.
                if (e.Kind != Kind.Beacons || !Is(e, oc)) continue;
                if (Bump(K(e.Id, owner)) >= e.I(0)) Grant(e.Id, owner);
            }
        }

        // ---- skill unlock wiring ----

        // Assigns each entry's UnlockableDef to its skill variant on the survivor body.
        internal static void Attach()
        {
            // For each entry whose plugin is loaded, scans every GenericSkill on the body prefab
            // and locks each variant whose skill name token matches, warning if none does.
            foreach (Entry e in All)
            {
                if (!Installed(e.Mod)) continue;
                GameObject prefab = BodyCatalog.FindBodyPrefab(e.Body);
                if (!prefab) continue;
                bool found = false;
                foreach (GenericSkill gs in prefab.GetComponents<GenericSkill>())
                {
                    SkillFamily fam = gs.skillFamily;
                    if (fam == null || fam.variants == null) continue;
                    for (int i = 0; i < fam.variants.Length; i++)
                    {
                        SkillDef sd = fam.variants[i].skillDef;
                        if (sd == null || sd.skillNameToken != e.Token) continue;
                        UnlockableDef def = Plugin.Unlockables[e.Id];
                        def.nameToken = sd.skillNameToken;
                        fam.variants[i].unlockableDef = def;
                        // The icon is only copied when the unlockable has none, so the first
                        // matching variant with an icon supplies it.
                        if (sd.icon && def.achievementIcon == null)
                        {
                            def.achievementIcon = sd.icon;
                            AchievementDef ad = AchievementManager.GetAchievementDef(e.Id);
                            ad?.SetAchievedIcon(sd.icon);
                        }
                        found = true;
                    }
                }
                if (!found) Plugin.Log.LogWarning("Couldn't find skill " + e.Token + " on " + e.Body + ".");
            }
        }

        /// <summary>Achievement ids whose mod isn't installed or whose skill isn't present.</summary>
        internal static HashSet<string> Inactive()
        {
            // Collects every skill name token from the content manager's skill families, then
            // disables entries whose plugin is absent or whose token is not among them.
            HashSet<string> off = new HashSet<string>();
            HashSet<string> entered = new HashSet<string>();
            try
            {
                foreach (SkillFamily fam in ContentManager.skillFamilies)
                {
                    if (fam == null || fam.variants == null) continue;
                    foreach (SkillFamily.Variant v in fam.variants)
                        if (v.skillDef != null && v.skillDef.skillNameToken != null) entered.Add(v.skillDef.skillNameToken);
                }
            }
            catch { /* catalog unavailable; keep every lock active */ }
            foreach (Entry e in All)
                if (!Installed(e.Mod) || (entered.Count > 0 && !entered.Contains(e.Token))) off.Add(e.Id);
            return off;
        }
    }
}
