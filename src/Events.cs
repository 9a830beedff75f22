/*
 * Tracks gameplay progress on the server and turns reached thresholds into grant events. Init
 * subscribes to game events, and the Harmony postfixes call ScannerUsed, EnemyPinged and Count.
 * Progress lives in static collections keyed by identifier or CharacterMaster, which are cleared
 * when a run starts. Each threshold ends in Grant, which raises OnGrant; listeners such as
 * NoirServer decide whether the id and master apply to them. CorruptTracker and CorruptTimePatch
 * time Void Fiend's corrupt mode, and NoirFalseSon counts inspected pickups in a per-profile file
 * that outlasts runs.
 */
using System;
using System.Collections.Generic;
using EntityStates.VoidSurvivor.CorruptMode;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks {
    internal static class Noir {
        /// <summary>
        /// Outer key is the achievement id, inner key the player master; values only grow until the
        /// next run start clears them.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<CharacterMaster, int>> counts = new Dictionary<string, Dictionary<CharacterMaster, int>>();
        /// <summary>
        /// Per master, the distinct scene names where a scanner fired successfully.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, HashSet<string>> scannerStages = new Dictionary<CharacterMaster, HashSet<string>>();
        /// <summary>
        /// Per master, the instance IDs of distinct enemy objects pinged, so pinging the same enemy
        /// twice counts once.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, HashSet<int>> pingedEnemies = new Dictionary<CharacterMaster, HashSet<int>>();
        /// <summary>
        /// Per master, timestamps of recent non-player kills, trimmed to a five-second window on
        /// each kill.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, Queue<float>> recentKills = new Dictionary<CharacterMaster, Queue<float>>();
        private static readonly HashSet<string> realmsVisited = new HashSet<string>();
        /// <summary>
        /// Scene names that count as hidden realms for the Mage goal; artifactworld, voidstage and
        /// intermission scenes are added by the stage handler.
        /// </summary>
        private static readonly HashSet<string> hiddenRealms = new HashSet<string> { "bazaar", "goldshores", "mysteryspace", "limbo", "arena" };
        /// <summary>
        /// True from the moment a teleporter starts charging until it finishes, and reset when a
        /// run starts.
        /// </summary>
        private static bool teleporterCharging;
        private static bool allyDiedDuringTeleporter;

        /// <summary>
        /// Raised with an id and a master, or a null master for events that belong to no single
        /// player.
        /// </summary>
        internal static event Action<string, CharacterMaster> OnGrant;

        /// <summary>
        /// Listener exceptions are logged rather than rethrown, so one failing tracker cannot break
        /// the game event that raised the grant.
        /// </summary>
        internal static void Grant(string id, CharacterMaster m) {
            try {
                OnGrant?.Invoke(id, m);
            } catch (Exception e) {
                Plugin.Log.LogError(e);
            }
        }

        /// <summary>
        /// Adds one to the counter for this id and master, and grants once the counter reaches
        /// needed. With needed 3, calls one and two only count, and the third grants. The counter
        /// keeps rising, so every later call also grants, which leaves repeats to the listeners.
        /// </summary>
        internal static void Count(string id, CharacterMaster m, int needed) {
            if (m == null || !NetworkServer.active) {
                return;
            }
            if (!counts.TryGetValue(id, out Dictionary<CharacterMaster, int> d)) {
                counts[id] = d = new Dictionary<CharacterMaster, int>();
            }
            d.TryGetValue(m, out int c);
            d[m] = ++c;
            if (c >= needed) {
                Grant(id, m);
            }
        }

        /// <summary>
        /// Resolves the player behind an interactor through its CharacterBody, and returns null
        /// when there is no interactor, no body or no master.
        /// </summary>
        internal static CharacterMaster MasterOf(Interactor i) {
            if (i == null) {
                return null;
            }
            CharacterBody b = i.GetComponent<CharacterBody>();
            return b != null ? b.master : null;
        }

        /// <summary>
        /// Returns an empty string when no scene is known, so scanner uses before any scene is
        /// loaded all share one key.
        /// </summary>
        private static string CurrentScene() {
            return SceneCatalog.mostRecentSceneDef != null ? SceneCatalog.mostRecentSceneDef.cachedName : "";
        }

        internal static void Init() {
            // Progress is per run, so every collection and the charging flag start empty at each
            // new run.
            Run.onRunStartGlobal += delegate (Run _) {
                try {
                    counts.Clear();
                    scannerStages.Clear();
                    pingedEnemies.Clear();
                    recentKills.Clear();
                    realmsVisited.Clear();
                    teleporterCharging = false;
                } catch (Exception e) {
                    Plugin.Log.LogError(e);
                }
            };

            GlobalEventManager.OnInteractionsGlobal += delegate (Interactor interactor, IInteractable interactable, GameObject obj) {
                try {
                    if (!NetworkServer.active || obj == null) {
                        return;
                    }
                    CharacterMaster master = MasterOf(interactor);
                    if (master == null) {
                        return;
                    }
                    string n = obj.name ?? "";
                    // Object names are matched by substring, so any interacted object whose name
                    // contains Stealthed counts toward the third Bandit interaction.
                    if (n.Contains("Stealthed")) {
                        Count("EvrotorNoirBandit", master, 3);
                    }
                    if (obj.GetComponent<PortalStatueBehavior>() != null) {
                        Count("EvrotorNoirHuntress", master, 3);
                    }
                    if (obj.GetComponent<SummonMasterBehavior>() != null) {
                        Count("EvrotorNoirDronetech", master, 5);
                    }
                    // Lockboxes count for Toolbot, but any name that also contains Void is
                    // excluded.
                    if (n.StartsWith("Lockbox") && !n.Contains("Void")) {
                        Count("EvrotorNoirToolbot", master, 3);
                    }
                    // A seer station grants at once, but only when the current scene is the
                    // bazaar.
                    if (obj.GetComponent<SeerStationController>() != null && CurrentScene() == "bazaar") {
                        Grant("EvrotorNoirSeeker", master);
                    }
                } catch (Exception e) {
                    Plugin.Log.LogError(e);
                }
            };
            // A timed chest opening belongs to no master here, so every listening player's tracker
            // runs its own body check.
            EntityStates.TimedChest.Opening.onOpened += delegate () {
                try {
                    if (NetworkServer.active) {
                        Grant("EvrotorNoirCommando", null);
                    }
                } catch (Exception e) {
                    Plugin.Log.LogError(e);
                }
            };
            Stage.onServerStageBegin += delegate (Stage stage) {
                try {
                    if (stage == null || stage.sceneDef == null) {
                        return;
                    }
                    string s = stage.sceneDef.cachedName ?? "";
                    // All artifact world variants share one key, so two different ones still count
                    // as a single realm.
                    if (s.StartsWith("artifactworld")) {
                        s = "artifactworld";
                    }
                    bool hidden = hiddenRealms.Contains(s) || s == "artifactworld" || s == "voidstage" || stage.sceneDef.sceneType == SceneType.Intermission;
                    // Void raid is excluded even when it would otherwise count as hidden.
                    if (!hidden || s == "voidraid") {
                        return;
                    }
                    realmsVisited.Add(s);
                    // Realms are counted per run, not per player. For example, visiting the bazaar
                    // and then goldshores makes the count 2 and grants, while returning to the
                    // bazaar adds nothing.
                    if (realmsVisited.Count >= 2) {
                        Grant("EvrotorNoirMage", null);
                    }
                } catch (Exception e) {
                    Plugin.Log.LogError(e);
                }
            };
            // Starting a charge clears any earlier death, so only deaths during this charge
            // matter.
            TeleporterInteraction.onTeleporterBeginChargingGlobal += delegate (TeleporterInteraction _) {
                teleporterCharging = true;
                allyDiedDuringTeleporter = false;
            };
            TeleporterInteraction.onTeleporterChargedGlobal += delegate (TeleporterInteraction _) {
                try {
                    // Grants only when this charge was seen starting and no Player-team body died
                    // while it ran.
                    if (NetworkServer.active && teleporterCharging && !allyDiedDuringTeleporter) {
                        Grant("EvrotorNoirLoader", null);
                    }
                    teleporterCharging = false;
                } catch (Exception e) {
                    Plugin.Log.LogError(e);
                }
            };

            GlobalEventManager.onDeathProcServer += delegate (DamageReport report) {
                try {
                    if (!NetworkServer.active || report == null) {
                        return;
                    }
                    // Any Player-team victim counts here, whether a player or an ally on that
                    // team.
                    if (teleporterCharging && report.victimTeamIndex == TeamIndex.Player) {
                        allyDiedDuringTeleporter = true;
                    }
                    CharacterMaster a = report.attackerMaster;
                    // Deaths on the Player team and kills with no attacker master are left out of
                    // the kill window and the boss check.
                    if (a == null || report.victimTeamIndex == TeamIndex.Player) {
                        return;
                    }
                    if (!recentKills.TryGetValue(a, out Queue<float> q)) {
                        recentKills[a] = q = new Queue<float>();
                    }
                    float t = Time.time;
                    q.Enqueue(t);
                    // Drops kills more than five seconds older than the newest one. For example,
                    // with kills at 10.0 and 15.5, the first is removed because 5.5 exceeds 5, so
                    // twenty kills must fall within five seconds to grant.
                    while (q.Count > 0 && t - q.Peek() > 5f) {
                        q.Dequeue();
                    }
                    if (q.Count >= 20) {
                        Grant("EvrotorNoirMerc", a);
                    }
                    // A boss kill grants Railgunner when the attacker's core was at least 100
                    // units from the boss's core at the moment of death.
                    if (report.victimIsBoss && report.attackerBody != null && report.victimBody != null && Vector3.Distance(report.attackerBody.corePosition, report.victimBody.corePosition) >= 100f) {
                        Grant("EvrotorNoirRailgunner", a);
                    }
                } catch (Exception e) {
                    Plugin.Log.LogError(e);
                }
            };
            // Whenever a minion body starts, all of its owner's minions are recounted, not only
            // the new one.
            CharacterBody.onBodyStartGlobal += delegate (CharacterBody body) {
                try {
                    if (!NetworkServer.active || body == null || body.master == null) {
                        return;
                    }
                    MinionOwnership mo = body.master.minionOwnership;
                    CharacterMaster owner = mo != null ? mo.ownerMaster : null;
                    if (owner == null) {
                        return;
                    }
                    int n = 0;
                    // Counts every master owned by the same owner whose body exists and is alive.
                    // The new body is included, so five living minions grant.
                    for (int i = 0; i < CharacterMaster.readOnlyInstancesList.Count; i++) {
                        CharacterMaster m = CharacterMaster.readOnlyInstancesList[i];
                        if (m == null || m.minionOwnership == null || m.minionOwnership.ownerMaster != owner) {
                            continue;
                        }
                        CharacterBody b = m.GetBody();
                        if (b != null && b.healthComponent != null && b.healthComponent.alive) {
                            n++;
                        }
                    }
                    if (n >= 5) {
                        Grant("EvrotorNoirCaptain", owner);
                    }
                } catch (Exception e) {
                    Plugin.Log.LogError(e);
                }
            };
        }

        /// <summary>
        /// Records the current scene for this master; the third distinct scene grants Engi.
        /// Repeated uses on one stage add nothing.
        /// </summary>
        internal static void ScannerUsed(CharacterMaster m) {
            if (m == null) {
                return;
            }
            if (!scannerStages.TryGetValue(m, out HashSet<string> s)) {
                scannerStages[m] = s = new HashSet<string>();
            }
            s.Add(CurrentScene());
            if (s.Count >= 3) {
                Grant("EvrotorNoirEngi", m);
            }
        }

        /// <summary>
        /// Each distinct pinged enemy object adds one; the thirtieth grants Rex, and every later
        /// new enemy grants again.
        /// </summary>
        internal static void EnemyPinged(CharacterMaster m, CharacterBody target) {
            if (m == null || target == null) {
                return;
            }
            if (!pingedEnemies.TryGetValue(m, out HashSet<int> s)) {
                pingedEnemies[m] = s = new HashSet<int>();
            }
            s.Add(target.gameObject.GetInstanceID());
            if (s.Count >= 30) {
                Grant("EvrotorNoirRex", m);
            }
        }
    }

    /// <summary>
    /// Times how long each body holds the corrupt-mode buff and grants Voidfiend after sixty
    /// seconds of fixed time held without loss.
    /// </summary>
    internal static class CorruptTracker {
        /// <summary>
        /// Maps each body to the fixed time at which it gained the buff.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> since = new Dictionary<CharacterBody, float>();

        internal static void Init() {
            RoR2Application.onFixedUpdate += delegate () {
                try {
                    if (!NetworkServer.active || since.Count == 0) {
                        return;
                    }

                    List<CharacterBody> done = null;
                    // Finished and destroyed bodies are collected first and removed after the
                    // loop, because removing entries while enumerating a dictionary throws.
                    foreach (KeyValuePair<CharacterBody, float> kv in since) {
                        if (kv.Key == null) {
                            (done ?? (done = new List<CharacterBody>())).Add(kv.Key);
                        } else if (Time.fixedTime - kv.Value >= 60f) {
                            // Granting removes the entry, so a body grants once per gain of the
                            // buff.
                            Noir.Grant("EvrotorNoirVoidfiend", kv.Key.master);
                            (done ?? (done = new List<CharacterBody>())).Add(kv.Key);
                        }
                    }
                    if (done != null) {
                        for (int i = 0; i < done.Count; i++) {
                            since.Remove(done[i]);
                        }
                    }
                } catch (Exception e) {
                    Plugin.Log.LogError(e);
                }
            };
            Run.onRunStartGlobal += delegate (Run _) {
                since.Clear();
            };
        }

        /// <summary>
        /// Only the first stack of corrupt mode starts the clock. A later gain after a loss
        /// restarts it at the current fixed time.
        /// </summary>
        internal static void Gained(CharacterBody b, BuffDef d) {
            if (NetworkServer.active && b != null && d == DLC1Content.Buffs.VoidSurvivorCorruptMode) {
                since[b] = Time.fixedTime;
            }
        }

        /// <summary>
        /// Losing the buff before sixty seconds removes the entry, so the time held does not carry
        /// over.
        /// </summary>
        internal static void Lost(CharacterBody b, BuffDef d) {
            if (b != null && d == DLC1Content.Buffs.VoidSurvivorCorruptMode) {
                since.Remove(b);
            }
        }
    }

    [HarmonyPatch(typeof(CharacterBody), "OnBuffFirstStackGained")]
    internal static class CorruptGainPatch {
        /// <summary>
        /// __0 is the first argument of the patched method, taken here as the gained BuffDef.
        /// </summary>
        private static void Postfix(CharacterBody __instance, BuffDef __0) {
            try {
                CorruptTracker.Gained(__instance, __0);
            } catch { }
        }
    }

    [HarmonyPatch(typeof(CorruptMode), "FixedUpdate")]
    internal static class CorruptTimePatch {
        /// <summary>
        /// Corrupt mode states that have already granted, so each state instance grants at most
        /// once.
        /// </summary>
        private static readonly HashSet<EntityStates.EntityState> done = new HashSet<EntityStates.EntityState>();

        private static void Postfix(CorruptMode __instance) {
            try {
                if (!NetworkServer.active || done.Contains(__instance)) {
                    return;
                }
                // The state's own age is read by property name through Traverse, which gives a
                // second route to the same sixty-second goal.
                float age = Traverse.Create(__instance).Property("fixedAge").GetValue<float>();
                if (age < 60f) {
                    return;
                }
                done.Add(__instance);
                CharacterBody b = Traverse.Create(__instance).Property("characterBody").GetValue<CharacterBody>();
                if (b != null) {
                    Noir.Grant("EvrotorNoirVoidfiend", b.master);
                }
            } catch (Exception e) {
                Plugin.Log.LogError(e);
            }
        }
    }

    /// <summary>
    /// Relies on the game's per-survivor, beat-brother, max-karma achievement pair, narrowed to
    /// CrocoBody.
    /// </summary>
    [RegisterAchievement("EvrotorNoirAcrid", "Skins.Evrotor.EvrotorNoirAcrid", null, 5u, typeof(NoirAcrid.KarmaServer))]
    public class NoirAcrid : RoR2.Achievements.BasePerSurvivorBeatBrotherMaxKarmaAchievement {
        protected override BodyIndex LookUpRequiredBodyIndex() {
            return BodyCatalog.FindBodyIndex("CrocoBody");
        }
        /// <summary>
        /// The server tracker adds nothing to its base class; it exists so the registration above
        /// can name a server type.
        /// </summary>
        protected class KarmaServer : BasePerSurvivorBeatBrotherMaxKarmaServerAchievement { }
    }

    [RegisterAchievement("EvrotorNoirFalseson", "Skins.Evrotor.EvrotorNoirFalseson", "UnlockFalseSon", 5u, null)]
    public class NoirFalseSon : RoR2.Achievements.BaseAchievement {
        /// <summary>
        /// Raised by InspectPatch with the pickup shown in a dynamic inspect panel.
        /// </summary>
        internal static event Action<PickupIndex> OnInspect;

        internal static void RaiseInspect(PickupIndex p) {
            OnInspect?.Invoke(p);
        }

        protected override BodyIndex LookUpRequiredBodyIndex() {
            return BodyCatalog.FindBodyIndex("FalseSonBody");
        }

        /// <summary>
        /// Listens only while the body requirement is met, which means while playing FalseSonBody.
        /// </summary>
        protected override void OnBodyRequirementMet() {
            base.OnBodyRequirementMet();
            OnInspect += this.Handle;
        }

        protected override void OnBodyRequirementBroken() {
            OnInspect -= this.Handle;
            base.OnBodyRequirementBroken();
        }

        /// <summary>
        /// Builds a per-profile file in the config folder, with invalid filename characters
        /// replaced by underscores. Without a profile file name the key is default.
        /// </summary>
        private string SavePath() {
            string name = this.userProfile != null && this.userProfile.fileName != null ? this.userProfile.fileName : "default";
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) {
                name = name.Replace(c, '_');
            }
            return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "evrotor.challengingunlocks.inspected." + name + ".txt");
        }

        private void Handle(PickupIndex p) {
            try {
                PickupDef d = PickupCatalog.GetPickupDef(p);
                // Pickups that are neither an item nor equipment are ignored.
                if (d == null || (d.itemIndex == ItemIndex.None && d.equipmentIndex == EquipmentIndex.None)) {
                    return;
                }
                string path = this.SavePath();
                // The whole set is reloaded from the file on each inspect, and the file is
                // rewritten only when a new internal name is added, so progress lasts across runs
                // and sessions.
                HashSet<string> s = new HashSet<string>(System.IO.File.Exists(path) ? System.IO.File.ReadAllLines(path) : new string[0]);
                if (s.Add(d.internalName)) {
                    System.IO.File.WriteAllLines(path, new List<string>(s).ToArray());
                }
                // Twenty-five distinct inspected internal names grant; the check runs even for
                // repeats, once the total is reached.
                if (s.Count >= 25) {
                    this.Grant();
                }
            } catch (Exception e) {
                Plugin.Log.LogError(e);
            }
        }
    }

    [HarmonyPatch]
    internal static class InspectPatch {
        /// <summary>
        /// Picks every overload of InspectPanelController declared as Show whose first parameter is
        /// an InspectInfo, so each one gets the postfix.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() {
            foreach (System.Reflection.MethodInfo m in AccessTools.GetDeclaredMethods(typeof(RoR2.UI.InspectPanelController))) {
                System.Reflection.ParameterInfo[] ps = m.GetParameters();
                if (m.Name == "Show" && ps.Length > 0 && ps[0].ParameterType == typeof(RoR2.UI.InspectInfo)) {
                    yield return m;
                }
            }
        }

        private static void Postfix(RoR2.UI.InspectInfo __0) {
            try {
                // Only dynamic inspect info carries a pickup index. With no NetworkServer check
                // here, the inspect is counted wherever the panel is shown.
                if (__0 != null && __0.isDynamicInspectInfo) {
                    NoirFalseSon.RaiseInspect(__0.dynamicInspectPickupIndex);
                }
            } catch (Exception e) {
                Plugin.Log.LogError(e);
            }
        }
    }
}
