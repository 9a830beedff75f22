/*
 * Tracks per-run feats on the server and turns them into grant events. Hooks registered in Init
 * feed counters, sets and queues keyed by player master. When a threshold is reached, Grant raises
 * OnGrant with an identifier and a master, which is null for run-wide feats. The tracking state is
 * static and cleared on each run start; ScannerUsed and EnemyPinged are fed by callers outside
 * these hooks. Each hook catches and logs its own exceptions.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks;

internal static class Noir
{
    /// <summary>
    /// Interaction counts keyed by achievement id, then by master; each matching interaction adds
    /// one.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<CharacterMaster, int>> counts = new Dictionary<string, Dictionary<CharacterMaster, int>>();
    private static readonly Dictionary<CharacterMaster, HashSet<string>> scannerStages = new Dictionary<CharacterMaster, HashSet<string>>();
    private static readonly Dictionary<CharacterMaster, HashSet<int>> pingedEnemies = new Dictionary<CharacterMaster, HashSet<int>>();
    /// <summary>
    /// Kill timestamps per attacker, trimmed to a five-second window on each kill.
    /// </summary>
    private static readonly Dictionary<CharacterMaster, Queue<float>> recentKills = new Dictionary<CharacterMaster, Queue<float>>();
    private static readonly HashSet<string> realmsVisited = new HashSet<string>();
    /// <summary>
    /// Scene names that count as realms, alongside artifactworld variants, voidstage and
    /// intermission scenes.
    /// </summary>
    private static readonly HashSet<string> hiddenRealms = new HashSet<string>
    {
        "bazaar", "goldshores", "mysteryspace", "limbo", "arena"
    };
    /// <summary>
    /// Set when a teleporter starts charging and cleared when one finishes; a player-team death in
    /// between blocks the Loader grant for that charge.
    /// </summary>
    private static bool teleporterCharging;
    private static bool allyDiedDuringTeleporter;

    internal static event Action<string, CharacterMaster> OnGrant;

    internal static void Grant(string id, CharacterMaster m)
    {
        try { OnGrant?.Invoke(id, m); } catch (Exception e) { Plugin.Log.LogError(e); }
    }

    /// <summary>
    /// Adds one per call and grants when the count reaches needed and on every later call too; with
    /// needed 3, the third and fourth calls both grant. Ignored off the server or with no master.
    /// </summary>
    internal static void Count(string id, CharacterMaster m, int needed)
    {
        if (m == null || !NetworkServer.active) return;
        if (!counts.TryGetValue(id, out var by))
            counts[id] = by = new Dictionary<CharacterMaster, int>();
        by.TryGetValue(m, out var c);
        by[m] = ++c;
        if (c >= needed)
            Grant(id, m);
    }

    /// <summary>
    /// Resolves the interactor to its body's master; null when it has no CharacterBody.
    /// </summary>
    internal static CharacterMaster MasterOf(Interactor i)
    {
        if (i == null) return null;
        var body = i.GetComponent<CharacterBody>();
        return body != null ? body.master : null;
    }

    /// <summary>
    /// Empty string when no scene is known, so those calls share one empty entry.
    /// </summary>
    private static string CurrentScene()
    {
        var s = SceneCatalog.mostRecentSceneDef;
        return s != null ? s.cachedName : "";
    }

    internal static void Init()
    {
        Run.onRunStartGlobal += _ =>
        {
            try { counts.Clear(); scannerStages.Clear(); pingedEnemies.Clear(); recentKills.Clear(); realmsVisited.Clear(); teleporterCharging = false; }
            catch (Exception e) { Plugin.Log.LogError(e); }
        };
        GlobalEventManager.OnInteractionsGlobal += (interactor, interactable, obj) =>
        {
            try
            {
                if (!NetworkServer.active || obj == null) return;
                var m = MasterOf(interactor);
                if (m == null) return;
                var n = obj.name ?? "";
                // One object can match several of these tests, and each match feeds its own
                // counter.
                if (n.Contains("Stealthed")) Count("EvrotorNoirBandit", m, 3);
                if (obj.GetComponent<PortalStatueBehavior>() != null) Count("EvrotorNoirHuntress", m, 3);
                if (obj.GetComponent<SummonMasterBehavior>() != null) Count("EvrotorNoirDronetech", m, 5);
                if (n.StartsWith("Lockbox") && !n.Contains("Void")) Count("EvrotorNoirToolbot", m, 3);
                if (obj.GetComponent<SeerStationController>() != null && CurrentScene() == "bazaar") Grant("EvrotorNoirSeeker", m);
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        };
        // Run-wide grant with no master, since this event carries no opener.
        EntityStates.TimedChest.Opening.onOpened += () =>
        {
            try { if (NetworkServer.active) Grant("EvrotorNoirCommando", null); }
            catch (Exception e) { Plugin.Log.LogError(e); }
        };
        RoR2.Stage.onServerStageBegin += stage =>
        {
            try
            {
                if (stage == null || stage.sceneDef == null) return;
                var name = stage.sceneDef.cachedName ?? "";
                // All artifactworld variants fold into one name, so they count as a single realm.
                if (name.StartsWith("artifactworld")) name = "artifactworld";
                if (hiddenRealms.Contains(name) || name == "artifactworld" || name == "voidstage" || stage.sceneDef.sceneType == SceneType.Intermission)
                {
                    // Excluded even when its scene type is Intermission, so it never counts as a
                    // realm.
                    if (name == "voidraid") return;
                    realmsVisited.Add(name);
                    // Distinct names count: bazaar twice stays at one, while bazaar then
                    // goldshores reaches two and grants.
                    if (realmsVisited.Count >= 2)
                        Grant("EvrotorNoirMage", null);
                }
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        };
        TeleporterInteraction.onTeleporterBeginChargingGlobal += _ =>
        {
            teleporterCharging = true;
            allyDiedDuringTeleporter = false;
        };
        TeleporterInteraction.onTeleporterChargedGlobal += _ =>
        {
            try
            {
                if (NetworkServer.active && teleporterCharging && !allyDiedDuringTeleporter)
                    Grant("EvrotorNoirLoader", null);
                teleporterCharging = false;
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        };
        GlobalEventManager.onDeathProcServer += report =>
        {
            try
            {
                if (!NetworkServer.active || report == null) return;
                if (teleporterCharging && report.victimTeamIndex == TeamIndex.Player)
                    allyDiedDuringTeleporter = true;
                var m = report.attackerMaster;
                // Player-team deaths stop here after setting the flag, so only non-player victims
                // enter the kill window.
                if (m == null || report.victimTeamIndex == TeamIndex.Player) return;
                if (!recentKills.TryGetValue(m, out var q))
                    recentKills[m] = q = new Queue<float>();
                var now = Time.time;
                q.Enqueue(now);
                while (q.Count > 0 && now - q.Peek() > 5f) q.Dequeue();
                if (q.Count >= 20)
                    Grant("EvrotorNoirMerc", m);
                // A boss kill made from at least 100 units away, measured between core positions
                // at the time of death.
                if (report.victimIsBoss && report.attackerBody != null && report.victimBody != null
                    && Vector3.Distance(report.attackerBody.corePosition, report.victimBody.corePosition) >= 100f)
                    Grant("EvrotorNoirRailgunner", m);
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        };
        // Runs for each new body; only bodies whose master has an owner trigger a count of that
        // owner's living minions.
        CharacterBody.onBodyStartGlobal += body =>
        {
            try
            {
                if (!NetworkServer.active || body == null || body.master == null) return;
                var own = body.master.minionOwnership;
                var owner = own != null ? own.ownerMaster : null;
                if (owner == null) return;
                var alive = 0;
                // Counts every master with the same owner whose body exists and is alive, the new
                // one included; five or more grant.
                foreach (var mm in CharacterMaster.readOnlyInstancesList)
                {
                    if (mm == null || mm.minionOwnership == null || mm.minionOwnership.ownerMaster != owner) continue;
                    var b = mm.GetBody();
                    if (b != null && b.healthComponent != null && b.healthComponent.alive) alive++;
                }
                if (alive >= 5)
                    Grant("EvrotorNoirCaptain", owner);
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        };
    }

    internal static void ScannerUsed(CharacterMaster m)
    {
        if (m == null) return;
        if (!scannerStages.TryGetValue(m, out var stages))
            scannerStages[m] = stages = new HashSet<string>();
        // Distinct scene names: three different stages grant, and repeated use on one stage adds
        // nothing.
        stages.Add(CurrentScene());
        if (stages.Count >= 3)
            Grant("EvrotorNoirEngi", m);
    }

    internal static void EnemyPinged(CharacterMaster m, CharacterBody target)
    {
        if (m == null || target == null) return;
        if (!pingedEnemies.TryGetValue(m, out var set))
            pingedEnemies[m] = set = new HashSet<int>();
        // Instance IDs keep each enemy object once, so pinging the same one again adds nothing;
        // thirty different ones grant.
        set.Add(target.gameObject.GetInstanceID());
        if (set.Count >= 30)
            Grant("EvrotorNoirRex", m);
    }
}

/// <summary>
/// Registers three of the ids that Grant raises as achievements tracked by NoirServer.
/// </summary>
[RegisterAchievement("EvrotorNoirCaptain", "Skins.Evrotor.EvrotorNoirCaptain", null, 5, typeof(NoirServer))]
public class NoirCaptain : ServerTrackedAchievement { }

[RegisterAchievement("EvrotorNoirRailgunner", "Skins.Evrotor.EvrotorNoirRailgunner", null, 5, typeof(NoirServer))]
public class NoirRailgunner : ServerTrackedAchievement { }

[RegisterAchievement("EvrotorNoirRex", "Skins.Evrotor.EvrotorNoirRex", null, 5, typeof(NoirServer))]
public class NoirRex : ServerTrackedAchievement { }
