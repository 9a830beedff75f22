/*
 * Binds the game's BasePerSurvivorClearUltimaAchievement to FalseSonBody by body name; the nested
 * server class adds nothing to the base server tracker it reuses.
 */
using RoR2;
using RoR2.Achievements;

namespace ChallengingUnlocks;

[RegisterAchievement(
    "EvrotorAdornedFalseSon",
    "Skins.Evrotor.EvrotorAdornedFalseSon",
    null,
    5,
    typeof(AdornedFalseSonAchievement.ProvidenceServer))]
public class AdornedFalseSonAchievement : BasePerSurvivorClearUltimaAchievement
{
    protected override BodyIndex LookUpRequiredBodyIndex()
    {
        return BodyCatalog.FindBodyIndex("FalseSonBody");
    }

    protected class ProvidenceServer : BasePerSurvivorClearUltimaServerAchievement { }
}
