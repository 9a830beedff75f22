using RoR2.Achievements;
using RoR2.ContentManagement;

namespace ChallengingUnlocks
{
    /// <summary>
    /// Groups the Judgement achievements; all of them use JudgementServer.
    /// </summary>
    public abstract class JudgementAchievement : ServerTrackedAchievement { }

    public class JudgementServer : BaseServerAchievement
    {
        /// <summary>
        /// onArraignDefeated is raised by the EnemiesReturns mod, so these achievements depend on
        /// that mod's fight ending.
        /// </summary>
        public override void OnInstall() { base.OnInstall(); EnemiesReturns.ModdedEntityStates.Judgement.Mission.Ending.onArraignDefeated += Handle; }
        public override void OnUninstall() { EnemiesReturns.ModdedEntityStates.Judgement.Mission.Ending.onArraignDefeated -= Handle; base.OnUninstall(); }
        private void Handle()
        {
            // Identifiers absent from Plugin.JudgementBodies never grant; otherwise each player's
            // own instance grants when that player is on the mapped body as the event fires.
            if (achievementDef != null && Plugin.JudgementBodies.TryGetValue(achievementDef.identifier, out string body) && Util2.PlaysAs(networkUser, body))
                Grant();
        }
    }

    /// <summary>
    /// No prerequisite achievement is set for any Judgement achievement.
    /// </summary>
    [RegisterAchievement("EvrotorJudgementCommando", "Skins.Evrotor.EvrotorJudgementCommando", null, 5, typeof(JudgementServer))]
    public class JudgementCommando : JudgementAchievement { }

    [RegisterAchievement("EvrotorJudgementHuntress", "Skins.Evrotor.EvrotorJudgementHuntress", null, 5, typeof(JudgementServer))]
    public class JudgementHuntress : JudgementAchievement { }

    [RegisterAchievement("EvrotorJudgementAcrid", "Skins.Evrotor.EvrotorJudgementAcrid", null, 5, typeof(JudgementServer))]
    public class JudgementAcrid : JudgementAchievement { }

    [RegisterAchievement("EvrotorJudgementLoader", "Skins.Evrotor.EvrotorJudgementLoader", null, 5, typeof(JudgementServer))]
    public class JudgementLoader : JudgementAchievement { }

    [RegisterAchievement("EvrotorJudgementEngi", "Skins.Evrotor.EvrotorJudgementEngi", null, 5, typeof(JudgementServer))]
    public class JudgementEngi : JudgementAchievement { }

    [RegisterAchievement("EvrotorJudgementMerc", "Skins.Evrotor.EvrotorJudgementMerc", null, 5, typeof(JudgementServer))]
    public class JudgementMerc : JudgementAchievement { }

    [RegisterAchievement("EvrotorJudgementBandit", "Skins.Evrotor.EvrotorJudgementBandit", null, 5, typeof(JudgementServer))]
    public class JudgementBandit : JudgementAchievement { }

    [RegisterAchievement("EvrotorJudgementArtificer", "Skins.Evrotor.EvrotorJudgementArtificer", null, 5, typeof(JudgementServer))]
    public class JudgementArtificer : JudgementAchievement { }

    [RegisterAchievement("EvrotorJudgementDrifter", "Skins.Evrotor.EvrotorJudgementDrifter", null, 5, typeof(JudgementServer))]
    public class JudgementDrifter : JudgementAchievement { }
}
