/*
 * Records which survivor each player uses at two points of a run: on entering the voidraid stage,
 * and on reaching the VoidEnding game over. Qualifies then checks that a player finished the void
 * ending as a given body. Init clears both maps at run start and fills the first at stage begin.
 * At game over it fills the second, then calls Plugin.RaiseVoidRunComplete, so listeners can query
 * Qualifies once the end snapshot exists.
 */
using System.Collections.Generic;
using RoR2;

namespace ChallengingUnlocks;

internal static class VoidRunTracker
{
    private static readonly Dictionary<CharacterMaster, BodyIndex> atPlanetarium = new Dictionary<CharacterMaster, BodyIndex>();
    private static readonly Dictionary<CharacterMaster, BodyIndex> atEnd = new Dictionary<CharacterMaster, BodyIndex>();

    /// <summary>
    /// Prefers the live body; with none, it falls back to the master's body prefab, else None.
    /// </summary>
    private static BodyIndex BodyOf(CharacterMaster m)
    {
        if (m == null) return BodyIndex.None;
        var body = m.GetBody();
        if (body != null) return body.bodyIndex;
        if (m.bodyPrefab) return BodyCatalog.FindBodyIndex(m.bodyPrefab);
        return BodyIndex.None;
    }

    /// <summary>
    /// Writes one entry per player master, so a later snapshot replaces an earlier one for the same
    /// master.
    /// </summary>
    private static void Snapshot(Dictionary<CharacterMaster, BodyIndex> into)
    {
        foreach (var pc in PlayerCharacterMasterController.instances)
            if (pc != null && pc.master != null)
                into[pc.master] = BodyOf(pc.master);
    }

    internal static void Init()
    {
        Run.onRunStartGlobal += _ =>
        {
            atPlanetarium.Clear();
            atEnd.Clear();
        };
        RoR2.Stage.onServerStageBegin += stage =>
        {
            if (stage != null && stage.sceneDef != null && stage.sceneDef.cachedName == "voidraid")
                Snapshot(atPlanetarium);
        };
        Run.onServerGameOver += (run, ending) =>
        {
            if (ending == null || ending.cachedName != "VoidEnding") return;
            Snapshot(atEnd);
            Plugin.RaiseVoidRunComplete();
        };
    }

    internal static bool Qualifies(NetworkUser user, string bodyName)
    {
        if (user == null || user.master == null) return false;
        var wanted = BodyCatalog.FindBodyIndex(bodyName);
        if (wanted == BodyIndex.None) return false;
        // With no voidraid snapshot, only the end body matters; with one, the player must also
        // appear in it with the same body. Mage at voidraid and Mage at the end passes; Huntress
        // then Mage fails.
        if (atPlanetarium.Count == 0 || (atPlanetarium.TryGetValue(user.master, out var before) && before == wanted))
        {
            if (atEnd.TryGetValue(user.master, out var after))
                return after == wanted;
        }
        return false;
    }
}
