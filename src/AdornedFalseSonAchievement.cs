using RoR2;
using RoR2.Achievements;

namespace ChallengingUnlocks
{
    /// <summary>
    /// The nested ProvidenceServer is only a subclass of the base server achievement, named here as
    /// the tracker type.
    /// </summary>
    [RegisterAchievement("EvrotorAdornedFalseSon", "Skins.Evrotor.EvrotorAdornedFalseSon", null, 5, typeof(ProvidenceServer))]
    public class AdornedFalseSonAchievement : BasePerSurvivorClearUltimaAchievement
    {
        protected override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex("FalseSonBody");
        }

        protected class ProvidenceServer : BasePerSurvivorClearUltimaAchievement.BasePerSurvivorClearUltimaServerAchievement { }
    }
}
