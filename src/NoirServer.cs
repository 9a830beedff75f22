/*
 * Grants the installed achievement when Noir reports its identifier for this player and the player
 * plays the body mapped in Plugin.NoirBodies.
 */
using ChallengingUnlocks.helper;
using RoR2;
using RoR2.Achievements;

namespace ChallengingUnlocks {
    public class NoirServer : BaseServerAchievement {
        public override void OnInstall() {
            base.OnInstall();
            Noir.OnGrant += Handle;
        }

        public override void OnUninstall() {
            Noir.OnGrant -= Handle;
            base.OnUninstall();
        }

        void Handle(string id, CharacterMaster master) {
            if (achievementDef == null || id != achievementDef.identifier) return;
            if (networkUser == null) return;
            // A null master applies to every player, whereas DotflareServer requires an exact
            // master match.
            if (master != null && networkUser.master != master) return;
            string body;
            if (Plugin.NoirBodies.TryGetValue(id, out body) && Players.PlaysAs(networkUser, body)) Grant();
        }
    }
}
