/*
 * Keeps a catalog of skill-unlock challenges and decides, on the server, when a player has met
 * one. Define fills the catalog and registers each entry. ApplyScenes swaps in map-specific
 * variants, Attach ties each entry's unlockable to the matching skill variant, and Inactive
 * reports the entries to hide. Init subscribes handlers to kills, damage, healing, fixed updates,
 * teleporter charging and body spawns; each handler scans the catalog for entries whose body
 * matches the player's current body and updates per-player counters in shared static dictionaries
 * keyed by K. A met condition calls Grant, which passes the entry id and master to OnGrant
 * subscribers, and run or stage starts clear the counters.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using EnemiesReturns;

namespace ChallengingUnlocks {
	/// <summary>
	/// Every member is static, so the catalog and all progress are shared process-wide;
	/// ApplyScenes, Attach and Inactive only walk All, so they see nothing until Define has filled
	/// it.
	/// </summary>
	internal static class SkillLocks {
		/// <summary>
		/// Plugin GUIDs compared through Installed against BepInEx's loaded-plugin table; Attach
		/// skips and Inactive hides entries whose Mod is not loaded.
		/// </summary>
		internal const string Skillsmas = "com.themysticsword.skillsmas";
		internal const string SkillsReturns = "com.Forced_Reassembly.SkillsReturns";

		/// <summary>
		/// All keeps insertion order, which is the order every handler checks entries in; ById
		/// gives direct lookup by entry id.
		/// </summary>
		internal static readonly List<Entry> All = new List<Entry>();
		internal static readonly Dictionary<string, Entry> ById = new Dictionary<string, Entry>();
		/// <summary>
		/// Matched with an ordinal StartsWith in IsFinalBoss, so a body name that merely begins
		/// with one of these strings also counts as a final boss.
		/// </summary>
		static readonly string[] FinalBossPrefixes = { "BrotherBody", "BrotherHurtBody", "BrotherGlassBody",
			"MiniVoidRaidCrab", "VoidRaidCrabBody", "FalseSonBoss", "SolusHeartBody", "ProvBody", "ProvDesperationBody",
			"ProvFinalBody", "ProvStationaryBody" };

		// Per-run state, keyed by player + the entry's id, so each achievement counts independently.
		static readonly Dictionary<string, int> runCount = new Dictionary<string, int>();
		/// <summary>
		/// Healing totals for the whole run, used by HealRun entries whose map variant is not
		/// active.
		/// </summary>
		static readonly Dictionary<string, float> runFloat = new Dictionary<string, float>();
		/// <summary>
		/// Healing totals cleared at every server stage start, used by HealRun entries whose map
		/// variant is active, so they measure one visit.
		/// </summary>
		static readonly Dictionary<string, float> stageFloat = new Dictionary<string, float>();
		/// <summary>
		/// Timestamp lists for InWindow; each list is trimmed on every call, but the keys
		/// themselves stay until a run starts.
		/// </summary>
		static readonly Dictionary<string, List<float>> windows = new Dictionary<string, List<float>>();
		/// <summary>
		/// Seconds of unbroken airtime per player and entry, advanced by Poll.
		/// </summary>
		static readonly Dictionary<string, float> timers = new Dictionary<string, float>();
		/// <summary>
		/// Victim instance ids of the attack currently being tallied by TrackAttack, keyed by
		/// player, entry and inflictor.
		/// </summary>
		static readonly Dictionary<string, HashSet<int>> attackVictims = new Dictionary<string, HashSet<int>>();
		/// <summary>
		/// When each tally in attackVictims began or, for direct hits, last grew; TrackAttack
		/// compares it with its window to decide whether to start a fresh tally.
		/// </summary>
		static readonly Dictionary<string, float> attackTime = new Dictionary<string, float>();

		/// <summary>
		/// ById is overwritten by a later entry with the same id, while All keeps both, so ids are
		/// expected to be unique.
		/// </summary>
		static void Add(Entry e) { All.Add(e); ById[e.Id] = e; }

		// Raised whenever an entry's condition is met.
		internal static event System.Action<string, CharacterMaster> OnGrant;
		/// <summary>
		/// Nothing here remembers a grant, so a condition that stays true, such as barrier checked
		/// every fixed update, raises OnGrant on every check and subscribers see repeats.
		/// </summary>
		internal static void Grant(string id, CharacterMaster m) {
			// Unity's overloaded equality treats a destroyed master as null; the delegate is
			// copied to a local before the null test, the usual event pattern.
			var h = OnGrant; if (h == null || m == null) return;
			// A throwing subscriber is logged rather than propagated, so the handler loop that
			// called Grant goes on to the remaining entries.
			try { h(id, m); } catch (System.Exception e) { Plugin.Log.LogError(e); }
		}

		internal static bool Installed(string guid) { return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(guid); }

		// Fills the catalog and registers each entry.
		internal static void Define() {
			// ===== Skillsmas =====
			Add(new Entry("EvrotorSkBurstFire", Skillsmas, "CommandoBody", "COMMANDO_SKILLSMAS_RAPIDFIREWITHRELOAD_NAME", "Commando: Trigger Happy", "As Commando, hit enemies 100 times within 10 seconds.", Kind.HitWindow) { Args = new object[] { 100, 10f, false } });
			// Handlers read Args by position according to Kind, so an entry's array must follow
			// that Kind's layout; for example KillRun passes Args[1] to Matches and KillWindow
			// passes Args[2].
			Add(new Entry("EvrotorSkHeavyBullets", Skillsmas, "CommandoBody", "COMMANDO_SKILLSMAS_HEAVYBULLETS_NAME", "Commando: Heavy Hitter", "As Commando, deal 2000% damage in a single hit.", Kind.SingleHit) { Args = new object[] { 20f } });
			Add(new Entry("EvrotorSkPhaseBeam", Skillsmas, "CommandoBody", "COMMANDO_SKILLSMAS_TRUEFMJ_NAME", "Commando: Collateral", "As Commando, hit 5 enemies with a single attack.", Kind.MultiVictim) { Args = new object[] { 5, false } });
			Add(new Entry("EvrotorSkLiftOff", Skillsmas, "CommandoBody", "COMMANDO_SKILLSMAS_JETUP_NAME", "Commando: Hang Time", "As Commando, stay airborne for 15 seconds.", Kind.Airborne) { Args = new object[] { 15f } });

			Add(new Entry("EvrotorSkCombatKnife", SkillsReturns, "CommandoBody", "COMMANDO_SECONDARY_SKILLSRETURNS_SLASHKNIFE_NAME", "Commando: Up Close", "As Commando, kill 10 enemies from within 5m in a single run.", Kind.KillRun) { Args = new object[] { 10, KillFilter.Close } });
			// Matches rejects on the first failing flag, so combined flags must all hold: this one
			// needs a boss killed within 5m plus its radius, and a count of 1 makes it a one-kill
			// condition.
			Add(new Entry("EvrotorSkPointBlank", SkillsReturns, "CommandoBody", "COMMANDO_SPECIAL_SKILLSRETURNS_SHOTGUNBLAST_NAME", "Commando: Point Blank", "As Commando, kill a boss from within 5m.", Kind.KillRun) { Args = new object[] { 1, KillFilter.Close | KillFilter.Boss } });

			// Three qualifying kills must fall inside one sliding 0.5-second window: kills at 0.0,
			// 0.3 and 0.45 grant, while 0.0, 0.3 and 0.6 do not, because the first has aged out by
			// the third.
			Add(new Entry("EvrotorSkTrackerGlaive", Skillsmas, "HuntressBody", "HUNTRESS_SKILLSMAS_TRACKERGLAIVE_NAME", "Huntress: Ricochet", "As Huntress, kill 3 enemies within 0.5 seconds.", Kind.KillWindow) { Args = new object[] { 3, 0.5f, KillFilter.None } });
			Add(new Entry("EvrotorSkPierce", SkillsReturns, "HuntressBody", "HUNTRESS_PRIMARY_SKILLSRETURNS_CHARGEBOW_NAME", "Huntress: Long Shot", "As Huntress, kill an enemy from 80m away.", Kind.KillRun) { Args = new object[] { 1, KillFilter.Far } });

			Add(new Entry("EvrotorSkSmokeMachine", Skillsmas, "Bandit2Body", "BANDIT2_SKILLSMAS_SMOKEZONE_NAME", "Bandit: Unseen", "As Bandit, kill 15 enemies while cloaked in a single run.", Kind.KillRun) { Args = new object[] { 15, KillFilter.Cloaked } });
			Add(new Entry("EvrotorSkFlashbang", SkillsReturns, "Bandit2Body", "BANDIT2_UTILITY_SKILLSRETURNS_FLASHBANG_NAME", "Bandit: Dazed and Confused", "As Bandit, kill 10 stunned enemies in a single run.", Kind.KillRun) { Args = new object[] { 10, KillFilter.Stunned } });
			// MultiKill groups kills in a fixed 0.15-second window in OnKill, so five burning
			// enemies must die within 0.15 seconds of the newest kill.
			Add(new Entry("EvrotorSkDynamite", SkillsReturns, "Bandit2Body", "BANDIT2_SECONDARY_SKILLSRETURNS_DYNAMITE_NAME", "Bandit: Demolition", "As Bandit, kill 5 burning enemies at once.", Kind.MultiKill) { Args = new object[] { 5, KillFilter.Burning } });

			Add(new Entry("EvrotorSkCrate", Skillsmas, "ToolbotBody", "TOOLBOT_SKILLSMAS_CRATE_NAME", "MUL-T: Special Delivery", "As MUL-T, kill 3 enemies with a Remote Caffeinator in a single run.", Kind.KillRun) { Args = new object[] { 3, KillFilter.Caffeinator } });
			// Teleporter entries hold one condition in Args[0], checked in TpCharged against the
			// flags gathered since TpBegin.
			Add(new Entry("EvrotorSkUpdateMode", Skillsmas, "ToolbotBody", "TOOLBOT_SKILLSMAS_ROBOTUPDATE_NAME", "MUL-T: Stable Build", "As MUL-T, finish a teleporter event without dropping below 50% health.", Kind.Teleporter) { Args = new object[] { TP.Above50 } });

			Add(new Entry("EvrotorSkEnergyShield", Skillsmas, "EngiBody", "ENGI_SKILLSMAS_ENERGYSHIELD_NAME", "Engineer: Fortified", "As Engineer, finish a teleporter event without taking damage.", Kind.Teleporter) { Args = new object[] { TP.NoDamage } });
			Add(new Entry("EvrotorSkMortars", SkillsReturns, "EngiBody", "ENGI_PRIMARY_SKILLSRETURNS_MORTARS_NAME", "Engineer: Bombardment", "As Engineer, kill 10 enemies within 3 seconds.", Kind.KillWindow) { Args = new object[] { 10, 3f, KillFilter.None } });

			Add(new Entry("EvrotorSkCryoBolt", Skillsmas, "MageBody", "MAGE_SKILLSMAS_PRIMARY_ICE_NAME", "Artificer: Cold Snap", "As Artificer, kill 25 frozen enemies in a single run.", Kind.KillRun) { Args = new object[] { 25, KillFilter.Frozen } });
			// Checked every fixed update in Poll: with 400 full combined health, 200 barrier or
			// more grants.
			Add(new Entry("EvrotorSkGeodeBolt", Skillsmas, "MageBody", "MAGE_SKILLSMAS_PRIMARY_ROCK_NAME", "Artificer: Bedrock", "As Artificer, have barrier worth 50% of your maximum health.", Kind.BarrierFrac) { Args = new object[] { 0.5f } });
			// When the map variant is active, ApplyScenes replaces Args with SceneArgs and swaps
			// the description; OnHeal then counts only on the listed scene and into stageFloat, so
			// the 1000 must be healed in one visit.
			Add(new Entry("EvrotorSkWaterBolt", Skillsmas, "MageBody", "MAGE_SKILLSMAS_PRIMARY_WATER_NAME", "Artificer: Wellspring", "As Artificer, heal 2000 health in a single run.", Kind.HealRun) {
				Args = new object[] { 2000f }, Scenes = new[] { "sunkentombs_wormsworms" }, SceneDesc = "As Artificer, heal 1000 health in a single visit to Sunken Tombs.", SceneArgs = new object[] { 1000f } });
			Add(new Entry("EvrotorSkLitRocket", Skillsmas, "MageBody", "MAGE_SKILLSMAS_SECONDARY_FIRE_NAME", "Artificer: Kindling", "As Artificer, kill 30 burning enemies in a single run.", Kind.KillRun) { Args = new object[] { 30, KillFilter.Burning } });
			Add(new Entry("EvrotorSkBoulder", Skillsmas, "MageBody", "MAGE_SKILLSMAS_SECONDARY_ROCK_NAME", "Artificer: Landslide", "As Artificer, kill 3 enemies with a single attack.", Kind.MultiVictim) { Args = new object[] { 3, true } });
			// With no SceneArgs, an active map variant keeps these Args; only SceneOk limits
			// counting to the listed maps.
			Add(new Entry("EvrotorSkNanoStream", Skillsmas, "MageBody", "MAGE_SKILLSMAS_SECONDARY_WATER_NAME", "Artificer: Torrent", "As Artificer, hit the same enemy 30 times within 3 seconds.", Kind.HitWindow) { Args = new object[] { 30, 3f, true }, Scenes = new[] { "tropics_wormsworms", "tropicsnight_wormsworms" }, SceneDesc = "As Artificer, hit the same enemy 30 times within 3 seconds on Sunset Tropics or Midnight Tropics." });
			Add(new Entry("EvrotorSkBrimstone", Skillsmas, "MageBody", "MAGE_SKILLSMAS_UTILITY_FIRE_NAME", "Artificer: Wildfire", "As Artificer, kill 5 burning enemies within 3 seconds.", Kind.KillWindow) { Args = new object[] { 5, 3f, KillFilter.Burning } });
			Add(new Entry("EvrotorSkThunderbolt", Skillsmas, "MageBody", "MAGE_SKILLSMAS_UTILITY_LIGHTNING_NAME", "Artificer: Lightning Rod", "As Artificer, kill 10 Overloading elites in a single run.", Kind.KillRun) { Args = new object[] { 10, KillFilter.Overloading } });
			Add(new Entry("EvrotorSkTectonic", Skillsmas, "MageBody", "MAGE_SKILLSMAS_UTILITY_ROCK_NAME", "Artificer: High Ground", "As Artificer, kill an enemy from 30m above it.", Kind.KillRun) { Args = new object[] { 1, KillFilter.Above } });
			// StageClear Args are base scene names; TpCharged grants when the stage's base name
			// equals any of them.
			Add(new Entry("EvrotorSkCumulonimbus", Skillsmas, "MageBody", "MAGE_SKILLSMAS_UTILITY_WATER_NAME", "Artificer: Rainmaker", "As Artificer, clear Wetland Aspect.", Kind.StageClear) { Args = new object[] { "foggyswamp", "foggyswampdownpour" } });
			Add(new Entry("EvrotorSkFlashFrost", Skillsmas, "MageBody", "MAGE_SKILLSMAS_SPECIAL_ICE_NAME", "Artificer: Flash Freeze", "As Artificer, kill 5 frozen enemies within 3 seconds.", Kind.KillWindow) { Args = new object[] { 5, 3f, KillFilter.Frozen } });
			Add(new Entry("EvrotorSkSuperbolide", Skillsmas, "MageBody", "MAGE_SKILLSMAS_SPECIAL_ROCK_NAME", "Artificer: Extinction Event", "As Artificer, deal 3000% damage in a single hit.", Kind.SingleHit) { Args = new object[] { 30f } });
			// When the tropics scenes exist, ApplyScenes sets Args to Scenes, so clearing
			// shipgraveyard no longer grants.
			Add(new Entry("EvrotorSkCrashingWave", Skillsmas, "MageBody", "MAGE_SKILLSMAS_SPECIAL_WATER_NAME", "Artificer: Shipwrecked", "As Artificer, clear Siren's Call.", Kind.StageClear) { Args = new object[] { "shipgraveyard" }, Scenes = new[] { "tropics_wormsworms", "tropicsnight_wormsworms" }, SceneDesc = "As Artificer, clear Sunset Tropics or Midnight Tropics." });

			Add(new Entry("EvrotorSkRiptide", Skillsmas, "MercBody", "MERC_SKILLSMAS_BLADEROLL_NAME", "Mercenary: Perpetual Motion", "As Mercenary, use Whirlwind 20 times in a row, each time as soon as it comes off cooldown.", Kind.Client) { Args = new object[0] });
			Add(new Entry("EvrotorSkZandatsu", Skillsmas, "MercBody", "MERC_SKILLSMAS_ZANDATSU_NAME", "Mercenary: Headhunter", "As Mercenary, kill 3 elites within 5 seconds.", Kind.KillWindow) { Args = new object[] { 3, 5f, KillFilter.Elite } });
			Add(new Entry("EvrotorSkCrossingStorms", Skillsmas, "MercBody", "MERC_SKILLSMAS_XSLASH_NAME", "Mercenary: Crossfire", "As Mercenary, hit 10 enemies with a single attack.", Kind.MultiVictim) { Args = new object[] { 10, false } });
			Add(new Entry("EvrotorSkFocusedStrike", SkillsReturns, "MercBody", "MERC_SECONDARY_SKILLSRETURNS_PARRY_NAME", "Mercenary: Riposte", "As Mercenary, successfully parry an attack from the final boss with Deus Ex Machina.", Kind.Parry) { Args = new object[0] });

			Add(new Entry("EvrotorSkUprooting", Skillsmas, "TreebotBody", "TREEBOT_SKILLSMAS_SPIKYROOTS_NAME", "REX: Deep Roots", "As REX, heal 3000 health in a single run.", Kind.HealRun) { Args = new object[] { 3000f } });
			Add(new Entry("EvrotorSkStimulate", Skillsmas, "TreebotBody", "TREEBOT_SKILLSMAS_WALKINGHEALER_NAME", "REX: Clean Bill of Health", "As REX, finish a teleporter event at full health.", Kind.Teleporter) { Args = new object[] { TP.FullHealth } });

			Add(new Entry("EvrotorSkOrganism", Skillsmas, "CrocoBody", "CROCO_SKILLSMAS_POISONBUBBLE_NAME", "Acrid: Outbreak", "As Acrid, kill 50 poisoned enemies in a single run.", Kind.KillRun) { Args = new object[] { 50, KillFilter.Poisoned } });
			Add(new Entry("EvrotorSkNeutropenia", Skillsmas, "CrocoBody", "CROCO_SKILLSMAS_POISONEXTENSION_NAME", "Acrid: Epidemic", "As Acrid, kill 5 poisoned enemies within 2 seconds.", Kind.KillWindow) { Args = new object[] { 5, 2f, KillFilter.Poisoned } });

			// Poll counts drones at most about once a second, through CountDrones.
			Add(new Entry("EvrotorSkHelpingHand", Skillsmas, "CaptainBody", "CAPTAIN_SKILLSMAS_LENDMICROBOTS_NAME", "Captain: Fleet Command", "As Captain, have 4 drones alive at once.", Kind.Drones) { Args = new object[] { 4 } });

			// ----- register the entries -----
			foreach (var s in All) {
				// Registration runs for every entry whether or not its mod is installed; hiding is
				// left to Inactive.
				Plugin.Define(s.Id, s.Title, s.Desc);
				// Records each entry's body name under its id in ParentOrder.ExtraBodies.
				ParentOrder.ExtraBodies[s.Id] = s.Body;
			}
		}

		// For entries with a regional counterpart, enable whichever set applies to the current map.
		internal static void ApplyScenes() {
			// A variant becomes active when any one of its scenes is found in the SceneCatalog;
			// entries without Scenes are left alone.
			foreach (var e in All) {
				if (e.Scenes == null) continue;
				// Reset first so that each pass decides activity from the current catalog alone.
				e.ScenesActive = false;
				foreach (var s in e.Scenes)
					if (SceneCatalog.FindSceneIndex(s) != SceneIndex.Invalid) e.ScenesActive = true;
				if (!e.ScenesActive) continue;
				// Args is overwritten in place, so the non-regional values are not kept on the
				// entry after this.
				if (e.SceneArgs != null) e.Args = e.SceneArgs;
				// For StageClear the scene list doubles as the stages to clear, so TpCharged
				// checks the regional maps instead.
				if (e.Kind == Kind.StageClear) e.Args = e.Scenes;
				// The token key is built from the upper-cased id, as "ACHIEVEMENT_" + ID +
				// "_DESCRIPTION", and replaces the shown description text.
				Plugin.Tokens["ACHIEVEMENT_" + e.Id.ToUpperInvariant() + "_DESCRIPTION"] = e.SceneDesc;
			}
		}

		static string CurrentScene() {
			// Falls back to an empty name when no scene has loaded, which SceneOk and TpCharged
			// compare against their scene names.
			return SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.baseSceneName : "";
		}
		// True if the run is on one of this entry's scenes (for condition-based entries).
		static bool SceneOk(Entry e) {
			// Entries without an active variant count anywhere; StageClear is exempt because
			// TpCharged already matches the stage against its Args.
			if (!e.ScenesActive || e.Kind == Kind.StageClear) return true;
			string sc = CurrentScene();
			foreach (var s in e.Scenes) if (s == sc) return true;
			return false;
		}

		// Any playable or optional final boss.
		internal static bool IsFinalBoss(CharacterBody v) {
			// A null body name is coalesced to empty so StartsWith can run on it.
			if (!v) return false;
			string n = BodyCatalog.GetBodyName(v.bodyIndex) ?? "";
			foreach (var p in FinalBossPrefixes) if (n.StartsWith(p, System.StringComparison.Ordinal)) return true;
			return false;
		}

		/// <summary>
		/// One counter per player per entry: the id joined to the master's network id, such as
		/// "SomeId|5", so two players' progress on one entry stays apart.
		/// </summary>
		static string K(string id, CharacterMaster m) { return id + "|" + m.netId.Value; }
		/// <summary>
		/// A missing key starts from 0 and the new total is returned: the first call gives 1, so a
		/// required count of 10 grants on the tenth matching event.
		/// </summary>
		static int Bump(string key, int by = 1) { int v; runCount.TryGetValue(key, out v); v += by; runCount[key] = v; return v; }
		// For "in X seconds" entries: record hits for this key, drop ones older than the window, return how many remain.
		static int InWindow(string key, float seconds) {
			// The current time is added before pruning, and only entries strictly older than the
			// window are dropped: with a 3-second window and hits at 0, 1, 2.5 and 3.5, the call
			// at 3.5 drops 0 and returns 3.
			List<float> list; if (!windows.TryGetValue(key, out list)) windows[key] = list = new List<float>();
			// Uses Time.time, so the window follows game time rather than wall-clock time.
			float now = Time.time; list.Add(now); list.RemoveAll(t => now - t > seconds);
			return list.Count;
		}

		// Called once at mod load to hook the game's events.
		internal static void Init() {
			// A new run clears every counter and the teleporter state.
			Run.onRunStartGlobal += _ => { stageFloat.Clear(); runCount.Clear(); runFloat.Clear(); windows.Clear(); timers.Clear(); attackVictims.Clear(); attackTime.Clear(); tpState.Clear(); tpActive = false; };
			// A new stage clears only stage-scoped data, so run counters, windows and airtime
			// timers carry across stages.
			Stage.onServerStageBegin += _ => { tpState.Clear(); tpActive = false; stageFloat.Clear(); };
			// Each handler is wrapped so an exception is logged rather than escaping into the
			// game's multicast event, where it would stop the subscribers after this one.
			GlobalEventManager.onCharacterDeathGlobal += r => { try { OnKill(r); } catch (System.Exception e) { Plugin.Log.LogError(e); } };
			GlobalEventManager.onServerDamageDealt += r => { try { OnDamage(r); } catch (System.Exception e) { Plugin.Log.LogError(e); } };
			HealthComponent.onCharacterHealServer += (hc, amount, _) => { try { OnHeal(hc, amount); } catch (System.Exception e) { Plugin.Log.LogError(e); } };
			// Held-state checks run on every fixed update; Poll itself returns early off the
			// server or outside a run.
			RoR2Application.onFixedUpdate += () => { try { Poll(); } catch (System.Exception e) { Plugin.Log.LogError(e); } };
			TeleporterInteraction.onTeleporterBeginChargingGlobal += _ => { try { TpBegin(); } catch (System.Exception e) { Plugin.Log.LogError(e); } };
			TeleporterInteraction.onTeleporterChargedGlobal += _ => { try { TpCharged(); } catch (System.Exception e) { Plugin.Log.LogError(e); } };
			CharacterBody.onBodyStartGlobal += b => { try { OnBodyStart(b); } catch (System.Exception e) { Plugin.Log.LogError(e); } };
		}

		/// <summary>
		/// The body index is resolved on first use and cached on the entry; while it is still None,
		/// because the body is not in the catalog, the lookup is retried on each call and the
		/// result is false.
		/// </summary>
		static bool Is(Entry e, CharacterBody body) {
			if (!body) return false;
			if (e.BodyIdx == BodyIndex.None) e.BodyIdx = BodyCatalog.FindBodyIndex(e.Body);
			return e.BodyIdx != BodyIndex.None && body.bodyIndex == e.BodyIdx;
		}
		/// <summary>
		/// Only masters with a player controller count, so kills and hits credited to a minion's
		/// own master, such as a drone's, do not advance anything.
		/// </summary>
		static bool IsPlayer(CharacterMaster m) { return m && m.playerCharacterMasterController; }

		// Whether a damage report satisfies a filter.
		static bool Matches(KillFilter f, DamageReport r) {
			// Each set flag adds one requirement and the first failure returns false; a filter
			// with none of these flags set passes any report that has both bodies.
			var a = r.attackerBody; var v = r.victimBody;
			if (!a || !v) return false;
			// Distances are between core positions; the close limit grows with the victim's
			// radius, so a victim of radius 2 counts up to 7m away.
			if ((f & KillFilter.Close) != 0 && Vector3.Distance(a.corePosition, v.corePosition) > 5f + v.radius) return false;
			if ((f & KillFilter.Far) != 0 && Vector3.Distance(a.corePosition, v.corePosition) < 80f) return false;
			// Needs the attacker's core at least 30m higher than the victim's, whatever the
			// horizontal distance.
			if ((f & KillFilter.Above) != 0 && a.corePosition.y - v.corePosition.y < 30f) return false;
			if ((f & KillFilter.Boss) != 0 && !v.isBoss) return false;
			if ((f & KillFilter.FinalBoss) != 0 && !IsFinalBoss(v)) return false;
			// The damage's inflictor object must exist and have "VendingMachine" somewhere in its
			// name, compared without case.
			if ((f & KillFilter.Caffeinator) != 0) { var inf = r.damageInfo.inflictor; if (!inf || inf.name.IndexOf("VendingMachine", System.StringComparison.OrdinalIgnoreCase) < 0) return false; }
			if ((f & KillFilter.Elite) != 0 && !v.isElite) return false;
			if ((f & KillFilter.Cloaked) != 0 && !a.hasCloakBuff) return false;
			if ((f & KillFilter.LightsOut) != 0 && (r.damageInfo.damageType.damageType & DamageType.ResetCooldownsOnKill) == 0) return false;
			if ((f & KillFilter.Overloading) != 0 && !v.HasBuff(RoR2Content.Buffs.AffixBlue)) return false;
			if ((f & KillFilter.Frozen) != 0) { var h = v.healthComponent; if (!h || !h.isInFrozenState) return false; }
			if ((f & KillFilter.Burning) != 0 && !(v.HasBuff(RoR2Content.Buffs.OnFire) || v.HasBuff(DLC1Content.Buffs.StrongerBurn))) return false;
			if ((f & KillFilter.Poisoned) != 0 && !(v.HasBuff(RoR2Content.Buffs.Poisoned) || v.HasBuff(RoR2Content.Buffs.Blight))) return false;
			if ((f & KillFilter.Hemorrhage) != 0) { var dc = DotController.FindDotController(v.gameObject); if (!dc || !dc.HasDotActive(DotController.DotIndex.SuperBleed)) return false; }
			// Stunned means the victim's state machine named "Body" is currently in StunState.
			if ((f & KillFilter.Stunned) != 0) { var esmS = EntityStateMachine.FindByCustomName(v.gameObject, "Body"); if (!esmS || !(esmS.state is EntityStates.StunState)) return false; }
			return true;
		}

		static void OnKill(DamageReport r) {
			// Progress is tracked on the server only, and only for player attackers that still
			// have a body.
			if (!NetworkServer.active || !IsPlayer(r.attackerMaster) || !r.attackerBody) return;
			var m = r.attackerMaster;
			// One kill is checked against every entry for the attacker's body, so it can advance
			// several entries at once.
			foreach (var e in All) {
				if (!Is(e, r.attackerBody)) continue;
				switch (e.Kind) {
				case Kind.KillRun:
					// The && stops Bump from running when the filter fails, so only matching kills
					// are counted.
					if (Matches((KillFilter)e.Args[1], r) && Bump(K(e.Id, m)) >= e.I(0)) Grant(e.Id, m);
					break;
				case Kind.KillWindow:
					if (Matches((KillFilter)e.Args[2], r) && InWindow(K(e.Id, m), e.F(1)) >= e.I(0)) Grant(e.Id, m);
					break;
				case Kind.MultiKill:                                       // nearly every kill is a separate instance of damage, so this groups near-simultaneous ones
					// An entry with fewer than two Args has no filter, so any kill enters the
					// window.
					if (e.Args.Length < 2 || Matches((KillFilter)e.Args[1], r))
						if (InWindow(K(e.Id, m), 0.15f) >= e.I(0)) Grant(e.Id, m);
					break;
				case Kind.MultiVictim:                                     // entries that count kills rather than hits (Landslide)
					// MultiVictim entries are split by the flag at position 1: flagged ones tally
					// kills here, the rest tally hits in OnDamage, so each entry is counted in
					// only one place.
					if (e.B(1)) TrackAttack(e, r, m);
					break;
				}
			}
		}

		// Hit-based entries, plus damage taken by players during a teleporter event.
		static void OnDamage(DamageReport r) {
			// The teleporter flags below are updated before the attacker checks, because the
			// victim, not the attacker, must be a player there.
			if (!NetworkServer.active) return;
			// During a teleporter event, a hit on a player clears their flags.
			if (tpActive && IsPlayer(r.victimMaster) && r.damageDealt > 0f && tpState.TryGetValue(r.victimMaster, out bool[] fs)) {
				// Any positive damage clears the no-damage flag for the rest of the event; the 50%
				// flag clears only if the combined health fraction after the hit is below 0.5, say
				// 0.49, and neither flag is restored until the next TpBegin.
				fs[0] = false;                                             // no damage taken
				var vh = r.victimBody ? r.victimBody.healthComponent : null;
				if (vh && vh.combinedHealthFraction < 0.5f) fs[1] = false;
			}
			// Hits on oneself, hits with no victim body and hits by non-players are ignored.
			if (!IsPlayer(r.attackerMaster) || !r.attackerBody || !r.victimBody || r.victimBody == r.attackerBody) return;
			var m = r.attackerMaster;
			foreach (var e in All) {
				if (!Is(e, r.attackerBody)) continue;
				switch (e.Kind) {
				case Kind.HitWindow:
					if (!SceneOk(e)) break;
					// With the per-target flag set, the victim's instance id joins the key, so
					// each enemy gets its own window; without it, hits on any enemies share one
					// window.
					string key = K(e.Id, m) + (e.B(2) ? "|" + r.victimBody.GetInstanceID() : "");
					if (InWindow(key, e.F(1)) >= e.I(0)) Grant(e.Id, m);
					break;
				case Kind.SingleHit:
					// Compared with the attacker's current damage stat: with damage 12 and a
					// factor of 20, a single hit of 240 or more grants.
					if (r.damageInfo.damage >= e.F(0) * r.attackerBody.damage) Grant(e.Id, m);
					break;
				case Kind.MultiVictim:
					if (!e.B(1)) TrackAttack(e, r, m);
					break;
				}
			}
		}

		// A spray of per-target hits counts as one attack, so hold the tally long enough for the broad hit's second stage.
		static void TrackAttack(Entry e, DamageReport r, CharacterMaster m) {
			// Hits are tallied by attack: those with a separate inflictor object group by that
			// object, and those without one group under "self".
			var infl = r.damageInfo.inflictor;
			bool direct = !infl || infl == r.attackerBody.gameObject;      // hits without a separate inflictor are grouped by time alone
			string key = K(e.Id, m) + (direct ? "|self" : "|" + infl.GetInstanceID());
			// Direct hits use a 0.05-second window that the refresh below extends with each hit,
			// so 0, 0.04 and 0.08 stay one attack; inflictor groups keep the time of their first
			// hit, so 0, 1.0 and 1.4 group while 1.6 starts a new tally.
			float now = Time.time, window = direct ? 0.05f : 1.5f;
			// A new tally starts when none exists or the window has passed since the stored time.
			if (!attackVictims.TryGetValue(key, out var set) || !attackTime.TryGetValue(key, out var last) || now - last > window) {
				attackVictims[key] = set = new HashSet<int>();
				attackTime[key] = now;
			}
			if (direct) attackTime[key] = now;
			// Victims are a set of instance ids, so repeated hits on one enemy count once.
			set.Add(r.victimBody.GetInstanceID());
			if (set.Count >= e.I(0)) Grant(e.Id, m);
		}

		static void OnHeal(HealthComponent hc, float amount) {
			// Only positive heals on server-side bodies count, and OnHeal returns before the loop
			// unless the body's master is a player.
			if (!NetworkServer.active || !hc || !hc.body || amount <= 0f) return;
			var m = hc.body.master;
			if (!IsPlayer(m)) return;
			foreach (var e in All) {
				if (e.Kind != Kind.HealRun || !Is(e, hc.body) || !SceneOk(e)) continue;
				string key = K(e.Id, m);
				// stageFloat is cleared at every stage start and runFloat only at run start; two
				// heals of 600 and 500 during one Sunken Tombs visit reach 1100 and grant the 1000
				// variant.
				var store = e.ScenesActive ? stageFloat : runFloat;            // the regional rows count one stage's healing
				// A missing key starts at 0, and the new total is stored and kept in one step.
				store.TryGetValue(key, out float total); total = store[key] = total + amount;
				if (total >= e.F(0)) Grant(e.Id, m);
			}
		}

		// Held-state checks: airborne, barrier held and filled, drone count.
		static void Poll() {
			if (!NetworkServer.active || Run.instance == null) return;
			float dt = Time.fixedDeltaTime; bool checkDrones = false;
			// One countdown shared by every player, decreased by the fixed step; when it runs out
			// it resets to 1 second and drones are counted for all players on this update only,
			// because CountDrones scans every master.
			dronePoll -= dt; if (dronePoll <= 0f) { dronePoll = 1f; checkDrones = true; }
			foreach (var pc in PlayerCharacterMasterController.instances) {
				var m = pc ? pc.master : null; var body = m ? m.GetBody() : null;
				// Dead or bodiless players are skipped, so their timers keep their values rather
				// than resetting.
				if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
				var hc = body.healthComponent;
				foreach (var e in All) {
					if (!Is(e, body)) continue;
					string key = K(e.Id, m);
					switch (e.Kind) {
					case Kind.Airborne: {
						// A body without a character motor counts as grounded; airtime adds the
						// fixed step each update and drops to zero on landing, so at a 0.02-second
						// step, 750 airborne updates in a row reach 15 seconds.
						bool air = body.characterMotor && !body.characterMotor.isGrounded;
						timers.TryGetValue(key, out float t); t = air ? t + dt : 0f; timers[key] = t;
						if (t >= e.F(0)) Grant(e.Id, m);
						break; }
					case Kind.BarrierHold: {
						timers.TryGetValue(key, out float t); t = hc.barrier > 0f ? t + dt : 0f; timers[key] = t;
						if (t >= e.F(0)) Grant(e.Id, m);
						break; }
					case Kind.BarrierFrac:
						// The positive-health guard stops a body with zero full health from
						// passing, since any barrier is at least zero times zero.
						if (hc.fullCombinedHealth > 0f && hc.barrier >= e.F(0) * hc.fullCombinedHealth) Grant(e.Id, m);
						break;
					case Kind.Drones:
						if (checkDrones && CountDrones(m) >= e.I(0)) Grant(e.Id, m);
						break;
					}
				}
			}
		}
		/// <summary>
		/// Seconds left before the next drone count; starting at zero, the first Poll counts at
		/// once.
		/// </summary>
		static float dronePoll;

		// Living drones owned by this player.
		static int CountDrones(CharacterMaster owner) {
			// Counts living minions owned by this master whose body object's name contains
			// "Drone", ignoring case; with four drones and a turret, the result is 4.
			int n = 0;
			foreach (var dm in CharacterMaster.readOnlyInstancesList) {
				if (!dm || !dm.minionOwnership || dm.minionOwnership.ownerMaster != owner) continue;
				var b = dm.GetBody(); if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
				if (b.name.IndexOf("Drone", System.StringComparison.OrdinalIgnoreCase) >= 0) n++;
			}
			return n;
		}

		// Teleporter-event flags and the end-of-event check.
		static readonly Dictionary<CharacterMaster, bool[]> tpState = new Dictionary<CharacterMaster, bool[]>();
		/// <summary>
		/// True from TpBegin until TpCharged and reset at run and stage starts, so damage outside
		/// an event leaves the flags alone.
		/// </summary>
		static bool tpActive;
		/// <summary>
		/// Only players present when charging starts get flags, both starting true; a player
		/// without an entry has null flags in TpCharged and cannot earn Teleporter entries.
		/// </summary>
		static void TpBegin() { if (!NetworkServer.active) return; tpState.Clear(); tpActive = true; foreach (var pc in PlayerCharacterMasterController.instances) if (pc && pc.master) tpState[pc.master] = new[] { true, true }; }   // [0] no damage [1] above 50%
		/// <summary>
		/// Grants are checked only for players alive when charging completes, in the order
		/// StageClear, then Teleporter.
		/// </summary>
		static void TpCharged() {
			if (!NetworkServer.active) return;
			string stage = SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.baseSceneName : "";
			foreach (var pc in PlayerCharacterMasterController.instances) {
				var m = pc ? pc.master : null; var body = m ? m.GetBody() : null;
				if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
				var hc = body.healthComponent;
				// Null unless an event began on this stage and this player has flags.
				bool[] flags = tpActive && tpState.TryGetValue(m, out var fs) ? fs : null;
				foreach (var e in All) {
					if (!Is(e, body)) continue;
					if (e.Kind == Kind.StageClear) {
						// Every listed name is compared with the stage's base name, so a match on
						// any one grants.
						foreach (string s in e.Args) if (s == stage) Grant(e.Id, m);
					} else if (e.Kind == Kind.Teleporter && flags != null) {
						TP c = (TP)e.Args[0];
						// The full-health check reads current health rather than the flags, with
						// half a point of slack below full.
						if (c == TP.NoDamage && flags[0]) Grant(e.Id, m);
						else if (c == TP.Above50 && flags[1]) Grant(e.Id, m);
						else if (c == TP.FullHealth && hc.health >= hc.fullHealth - 0.5f) Grant(e.Id, m);
					}
				}
			}
			// Cleared afterwards so later damage on this stage no longer touches the flags.
			tpActive = false;
		}

		// Counts Captain's supply drops as they spawn.
		static void OnBodyStart(CharacterBody b) {
			// Only bodies whose object name contains "CaptainSupplyDrop", ignoring case, are
			// counted, and only on the server.
			if (!NetworkServer.active || !b || b.name.IndexOf("CaptainSupplyDrop", System.StringComparison.OrdinalIgnoreCase) < 0) return;
			CharacterMaster owner = null;
			// The owner is taken from the drop's GenericOwnership object, through that object's
			// body to its master.
			var go = b.GetComponent<GenericOwnership>();
			if (go && go.ownerObject) {
				var ob = go.ownerObject.GetComponent<CharacterBody>();
				if (ob) owner = ob.master;
			}
			if (!owner) foreach (var pc in PlayerCharacterMasterController.instances) {   // no owner set: fall back
				var m = pc && pc.master ? pc.master : null;                                // to the only Captain in
				var ob = m ? m.GetBody() : null;                                           // the game; with more than
				if (ob && BodyCatalog.GetBodyName(ob.bodyIndex) == "CaptainBody") {        // one, the drop counts
					if (owner) return; owner = m;                                         // for nobody
				}
			}
			// Also rejects a null owner, which is left when ownership could not be resolved.
			if (!IsPlayer(owner)) return;
			var body = owner.GetBody();
			foreach (var e in All) {
				if (e.Kind != Kind.Beacons || !Is(e, body)) continue;
				if (Bump(K(e.Id, owner)) >= e.I(0)) Grant(e.Id, owner);
			}
		}

		// ===================== Attach =====================
		// Each entry unlocks the skill that gives the ability, on the body that has it.
		internal static void Attach() {
			// Entries are skipped when their mod is not installed or their body prefab is not
			// found.
			foreach (var e in All) {
				if (!Installed(e.Mod)) continue;
				var prefab = BodyCatalog.FindBodyPrefab(e.Body); if (!prefab) continue;
				bool found = false;
				// Every skill slot on the prefab is searched, and every variant whose name token
				// equals the entry's token gets the unlockable, so a skill offered in two slots is
				// locked in both.
				foreach (var gs in prefab.GetComponents<GenericSkill>()) {
					var fam = gs.skillFamily; if (fam == null || fam.variants == null) continue;
					for (int i = 0; i < fam.variants.Length; i++) {
						var sd = fam.variants[i].skillDef;
						if (sd == null || sd.skillNameToken != e.Token) continue;
						var ud = Plugin.Unlockables[e.Id];
						ud.nameToken = sd.skillNameToken;                 // name and tooltip follow the skill's language, like a vanilla one
						fam.variants[i].unlockableDef = ud;
						// As long as the unlock has no icon, give it the skill's icon - on the unlockable and on the
						// achievement definition both.
						if (sd.icon && ud.achievementIcon == null) {
							ud.achievementIcon = sd.icon;
							var def = AchievementManager.GetAchievementDef(e.Id);
							if (def != null) def.SetAchievedIcon(sd.icon);
						}
						found = true;
					}
				}
				// Logs when the mod is installed but no variant carries the token, so the skill
				// stays unlocked.
				if (!found) Plugin.Log.LogWarning("Couldn't find skill " + e.Token + " on " + e.Body + ".");
			}
		}

		// The entries whose mod isn't installed or whose skill isn't in any skill family of the game.
		internal static HashSet<string> Inactive() {
			var hidden = new HashSet<string>();
			// Every skill name token in the game's skill families, compared against each entry's
			// token below.
			var attached = new HashSet<string>();     // every skillDef token in the game
			try {
				foreach (var fam in RoR2.ContentManagement.ContentManager.skillFamilies) {
					if (fam == null || fam.variants == null) continue;
					foreach (var v in fam.variants) if (v.skillDef != null && v.skillDef.skillNameToken != null) attached.Add(v.skillDef.skillNameToken);
				}
			} catch { /* nothing read - only the uninstalled ones are hidden */ }
			foreach (var e in All)
				if (!Installed(e.Mod) || attached.Count > 0 && !attached.Contains(e.Token)) hidden.Add(e.Id);
			return hidden;
		}
	}
}
