/*
 * Registers the Dotflare skin achievements. Two derive from the game's per-survivor achievement
 * bases, and each chooses its survivor by body name in LookUpRequiredBodyIndex. Each pairs with a
 * nested server class that only reuses the matching server base. The third is a plain
 * ServerTrackedAchievement class tracked by DotflareServer.
 */
using RoR2;
using RoR2.Achievements;

namespace ChallengingUnlocks;

[RegisterAchievement("EvrotorDfGrad", "Skins.Evrotor.EvrotorDfGrad", null, 5, typeof(DfGradAchievement.KarmaServer))]
public class DfGradAchievement : BasePerSurvivorBeatBrotherMaxKarmaAchievement
{
    protected override BodyIndex LookUpRequiredBodyIndex()
    {
        return BodyCatalog.FindBodyIndex("ToolbotBody");
    }

    protected class KarmaServer : BasePerSurvivorBeatBrotherMaxKarmaServerAchievement { }
}

[RegisterAchievement("EvrotorDfShugoki", "Skins.Evrotor.EvrotorDfShugoki", null, 5, typeof(DfShugokiAchievement.ProvidenceServer))]
public class DfShugokiAchievement : BasePerSurvivorClearUltimaAchievement
{
    protected override BodyIndex LookUpRequiredBodyIndex()
    {
        return BodyCatalog.FindBodyIndex("MercBody");
    }

    protected class ProvidenceServer : BasePerSurvivorClearUltimaServerAchievement { }
}

[RegisterAchievement("EvrotorDfShaitan", "Skins.Evrotor.EvrotorDfShaitan", null, 5, typeof(DotflareServer))]
public class DfShaitanAchievement : ServerTrackedAchievement { }
