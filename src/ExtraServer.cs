/*
 * Grants extra unlocks when ExtraLocks reports a grant for this achievement's identifier and the
 * network user's own master.
 */
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.Achievements;
namespace ChallengingUnlocks {
    public class ExtraServer : BaseServerAchievement {
        /// <summary>
        /// A null body, as for the rocket unlock, grants for any body; identifiers not listed are
        /// never granted.
        /// </summary>
        static readonly Dictionary<string, string> bodies = new Dictionary<string, string> {
            { "EvrotorTF2Engineer", "EngiBody" }, { "EvrotorTF2EngineerMonsoon", "EngiBody" },
            { "EvrotorExecutionerTaser", "Executioner2Body" }, { "EvrotorExecutionerConsecration", "Executioner2Body" },
            { "EvrotorRocketUnlock", null }
        };
        public override void OnInstall() { base.OnInstall(); ExtraLocks.OnGrant += Handle; }
        public override void OnUninstall() { ExtraLocks.OnGrant -= Handle; base.OnUninstall(); }
        /// <summary>
        /// Every installed instance receives every grant, so each one checks the identifier and
        /// master first.
        /// </summary>
        void Handle(string id, CharacterMaster master) {
            if (achievementDef == null || id != achievementDef.identifier || base.networkUser == null || base.networkUser.master != master) return;
            string body; if (!bodies.TryGetValue(id, out body)) return;
            if (body == null || Players.PlaysAs(base.networkUser, body)) Grant();
        }
    }
}
