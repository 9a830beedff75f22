/*
 * Connects the shared Noir event stream to the game's achievement system. Every listed achievement
 * registers the same server-side tracker, NoirServer. While installed, that tracker listens to
 * Noir.OnGrant and grants only when three things hold: the raised identifier is its own, the
 * master is its player's, and the player is on the body that Plugin.NoirBodies maps to that
 * identifier.
 */
using RoR2;
using RoR2.Achievements;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks {
    public class NoirServer : BaseServerAchievement {
        public override void OnInstall() {
            base.OnInstall();
            Noir.OnGrant += this.Handle;
        }

        /// <summary>
        /// Unsubscribe before the base teardown, so a grant raised later cannot call into a tracker
        /// that is no longer installed.
        /// </summary>
        public override void OnUninstall() {
            Noir.OnGrant -= this.Handle;
            base.OnUninstall();
        }

        private void Handle(string id, CharacterMaster master) {
            if (this.achievementDef == null || id != this.achievementDef.identifier || this.networkUser == null) {
                return;
            }
            // A null master marks a run-wide event, so every player's tracker passes this check
            // and only the body test below decides; with a master given, only that player's
            // tracker goes on.
            if (master != null && this.networkUser.master != master) {
                return;
            }
            // Identifiers with no entry in Plugin.NoirBodies never grant, even when everything
            // else matches.
            if (Plugin.NoirBodies.TryGetValue(id, out string body) && Players.PlaysAs(this.networkUser, body)) {
                this.Grant();
            }
        }
    }

    /// <summary>
    /// Each registration pairs a client achievement class with NoirServer; the first argument is
    /// the identifier that Handle compares against the raised id.
    /// </summary>
    [RegisterAchievement("EvrotorNoirBandit", "Skins.Evrotor.EvrotorNoirBandit", null, 5u, typeof(NoirServer))]
    public class NoirBandit : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorNoirRex", "Skins.Evrotor.EvrotorNoirRex", null, 5u, typeof(NoirServer))]
    public class NoirRex : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorNoirHuntress", "Skins.Evrotor.EvrotorNoirHuntress", null, 5u, typeof(NoirServer))]
    public class NoirHuntress : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorNoirCaptain", "Skins.Evrotor.EvrotorNoirCaptain", null, 5u, typeof(NoirServer))]
    public class NoirCaptain : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorNoirMage", "Skins.Evrotor.EvrotorNoirMage", null, 5u, typeof(NoirServer))]
    public class NoirMage : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorNoirDrifter", "Skins.Evrotor.EvrotorNoirDrifter", null, 5u, typeof(NoirServer))]
    public class NoirDrifter : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorNoirDronetech", "Skins.Evrotor.EvrotorNoirDronetech", null, 5u, typeof(NoirServer))]
    public class NoirDronetech : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorNoirSeeker", "Skins.Evrotor.EvrotorNoirSeeker", null, 5u, typeof(NoirServer))]
    public class NoirSeeker : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorNoirRailgunner", "Skins.Evrotor.EvrotorNoirRailgunner", null, 5u, typeof(NoirServer))]
    public class NoirRailgunner : ServerTrackedAchievement { }
}
