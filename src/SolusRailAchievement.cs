/*
 * Ties the game's per-survivor purge achievement to RailgunnerBody by body name; its server side
 * is the base Solus heart kill tracker with nothing added.
 */
using RoR2;
using RoR2.Achievements;

namespace ChallengingUnlocks
{
    [RegisterAchievement("EvrotorSolusRailgunnerPurge", "Skins.Evrotor.EvrotorSolusRailgunnerPurge", null, 5, typeof(KillSolusHeartServer))]
    public class SolusRailAchievement : BasePerSurvivorPurgeAchievement
    {
        protected override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex("RailgunnerBody");
        }

        protected class KillSolusHeartServer : BasePerSurvivorPurgeAchievement.BasePerSurvivorKillSolusHeartServerAchievement { }
    }
}
