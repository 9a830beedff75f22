using System;
using System.Collections.Generic;
using RoR2;

namespace ChallengingUnlocks
{
    // Records which body each player had on entering the Void Planetarium and at the void ending; a void run counts for a body held at both.
    internal static class VoidRunTracker
    {
        /// <summary>
        /// Keyed by master and cleared at each run start; a player's entry is overwritten by every
        /// later snapshot.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, BodyIndex> atPlanetarium = new Dictionary<CharacterMaster, BodyIndex>();
        private static readonly Dictionary<CharacterMaster, BodyIndex> atEnd = new Dictionary<CharacterMaster, BodyIndex>();

        /// <summary>
        /// Falls back to the master's body prefab when no live body exists, so a dead player still
        /// records the body they played.
        /// </summary>
        private static BodyIndex BodyOf(CharacterMaster m)
        {
            if (m == null) return BodyIndex.None;
            CharacterBody b = m.GetBody();
            if (b != null) return b.bodyIndex;
            return m.bodyPrefab ? BodyCatalog.FindBodyIndex(m.bodyPrefab) : BodyIndex.None;
        }

        private static void Snapshot(Dictionary<CharacterMaster, BodyIndex> into)
        {
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
                if (pcmc != null && pcmc.master != null) into[pcmc.master] = BodyOf(pcmc.master);
        }

        internal static void Init()
        {
            // Clearing here keeps one run's snapshots from qualifying a later run.
            Run.onRunStartGlobal += run => { atPlanetarium.Clear(); atEnd.Clear(); };
            Stage.onServerStageBegin += stage => {
                if (stage != null && stage.sceneDef != null && stage.sceneDef.cachedName == "voidraid") Snapshot(atPlanetarium);
            };
            // Snapshot before raising the event, because handlers call Qualifies, which reads
            // atEnd.
            Run.onServerGameOver += (run, ending) => {
                if (ending == null || ending.cachedName != "VoidEnding") return;
                Snapshot(atEnd);
                Plugin.RaiseVoidRunComplete();
            };
        }

        internal static bool Qualifies(NetworkUser user, string bodyName)
        {
            if (user == null || user.master == null) return false;
            BodyIndex want = BodyCatalog.FindBodyIndex(bodyName);
            if (want == BodyIndex.None) return false;
            // With no Planetarium snapshot this run, only the body held at the ending is checked.
            bool planet = atPlanetarium.Count == 0 || (atPlanetarium.TryGetValue(user.master, out BodyIndex sp) && sp == want);
            return planet && atEnd.TryGetValue(user.master, out BodyIndex se) && se == want;
        }
    }

    /// <summary>
    /// The three Void achievements share ShackledServer; Plugin.VoidRunBodies picks the body per
    /// identifier, and an identifier missing there never grants.
    /// </summary>
    [RegisterAchievement("EvrotorShackledAcrid", "Skins.Evrotor.EvrotorShackledAcrid", "BeatArena", 5, typeof(ShackledServer))]
    public class ShackledAchievement : ServerTrackedAchievement { }

    public class ShackledServer : RoR2.Achievements.BaseServerAchievement
    {
        public override void OnInstall() { base.OnInstall(); Plugin.OnVoidRunComplete += Handle; }
        public override void OnUninstall() { Plugin.OnVoidRunComplete -= Handle; base.OnUninstall(); }

        private void Handle()
        {
            if (achievementDef != null && Plugin.VoidRunBodies.TryGetValue(achievementDef.identifier, out string body)
                && VoidRunTracker.Qualifies(networkUser, body))
                Grant();
        }
    }
}
