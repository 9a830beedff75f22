/*
 * Registers five achievement ids that share the server type JudgementServer. The client-side
 * classes add no members and only name the id, the unlockable and the server tracker.
 */
using RoR2;
using RoR2.Achievements;
using RoR2.ContentManagement;

namespace ChallengingUnlocks
{
    /// <summary>
    /// The abstract base adds nothing to ServerTrackedAchievement and only groups the five
    /// registered classes under one type.
    /// </summary>
    public abstract class JudgementAchievement : ServerTrackedAchievement { }

    /// <summary>
    /// A null third argument means no prerequisite achievement; the other four attributes differ
    /// only in id and unlockable.
    /// </summary>
    [RegisterAchievement("EvrotorJudgementCommando", "Skins.Evrotor.EvrotorJudgementCommando", null, 5, typeof(JudgementServer))]
    public class JudgementCommando : JudgementAchievement { }

    [RegisterAchievement("EvrotorJudgementHuntress", "Skins.Evrotor.EvrotorJudgementHuntress", null, 5, typeof(JudgementServer))]
    public class JudgementHuntress : JudgementAchievement { }

    [RegisterAchievement("EvrotorJudgementLoader", "Skins.Evrotor.EvrotorJudgementLoader", null, 5, typeof(JudgementServer))]
    public class JudgementLoader : JudgementAchievement { }

    [RegisterAchievement("EvrotorJudgementMerc", "Skins.Evrotor.EvrotorJudgementMerc", null, 5, typeof(JudgementServer))]
    public class JudgementMerc : JudgementAchievement { }

    [RegisterAchievement("EvrotorJudgementDrifter", "Skins.Evrotor.EvrotorJudgementDrifter", null, 5, typeof(JudgementServer))]
    public class JudgementDrifter : JudgementAchievement { }
}
