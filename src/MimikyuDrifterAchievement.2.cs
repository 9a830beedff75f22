/*
 * Ties the game's per-survivor Ultima clear achievement to DrifterBody by body name, and reuses
 * the base server tracker unchanged.
 */
using RoR2;
using RoR2.Achievements;

namespace ChallengingUnlocks
{
    [RegisterAchievement("EvrotorMimikyuDrifter", "Skins.Evrotor.EvrotorMimikyuDrifter", null, 5, typeof(ProvidenceServer))]
    public class MimikyuDrifterAchievement : BasePerSurvivorClearUltimaAchievement
    {
        protected override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex("DrifterBody");
        }

        protected class ProvidenceServer : BasePerSurvivorClearUltimaAchievement.BasePerSurvivorClearUltimaServerAchievement { }
    }
}
