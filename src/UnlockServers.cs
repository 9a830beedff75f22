/*
 * Two server achievements each subscribe a handler to an event in OnInstall and unsubscribe it
 * in OnUninstall. A handler calls Grant only when the event matches this achievement's identifier
 * and the player meets the body rule. Grant then passes through SafeGrant's prefix.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Achievements;
using UnityEngine;

namespace ChallengingUnlocks
{
    // Grants when FenrisLocks reports the unlock for this player's master on the expected body.
    public class FenrisServer : BaseServerAchievement
    {
        /// <summary>
        /// An identifier missing here never grants, because TryGetValue fails.
        /// </summary>
        private static readonly Dictionary<string, string> bodies = new Dictionary<string, string>
        {
            { "EvrotorFenrisCaptainAtlas", "CaptainBody" },
            { "EvrotorFenrisRailPyro", "RailgunnerBody" },
            { "EvrotorFenrisRailKinetic", "RailgunnerBody" },
        };

        public override void OnInstall() { base.OnInstall(); FenrisLocks.OnGrant += Handle; }
        public override void OnUninstall() { FenrisLocks.OnGrant -= Handle; base.OnUninstall(); }

        private void Handle(string id, CharacterMaster master)
        {
            // The master comparison keeps another player's unlock from granting to this one.
            if (achievementDef != null && id == achievementDef.identifier && networkUser != null &&
                networkUser.master == master && bodies.TryGetValue(id, out string body) && Players.PlaysAs(networkUser, body))
                Grant();
        }
    }

    // Grants when the Judgement mission's boss is defeated, for the expected body if one is set.
    public class JudgementServer : BaseServerAchievement
    {
        public override void OnInstall()
        {
            base.OnInstall();
            EnemiesReturns.ModdedEntityStates.Judgement.Mission.Ending.onArraignDefeated += Handle;
        }

        public override void OnUninstall()
        {
            EnemiesReturns.ModdedEntityStates.Judgement.Mission.Ending.onArraignDefeated -= Handle;
            base.OnUninstall();
        }

        private void Handle()
        {
            // A null body in JudgementBodies accepts any body; an identifier missing from it never
            // grants. There is no master check, so on one defeat every player whose body matches
            // is granted.
            if (achievementDef != null && Plugin.JudgementBodies.TryGetValue(achievementDef.identifier, out string body)
                && (body == null || Players.PlaysAs(networkUser, body)))
                Grant();
        }
    }
}
