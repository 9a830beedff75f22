/*
 * Registers the EvrotorSkCryoBolt unlock and leaves its grant check to SkillServer.
 */
using RoR2;
using RoR2.Achievements;

namespace ChallengingUnlocks {
    [RegisterAchievement("EvrotorSkCryoBolt", "Skins.Evrotor.EvrotorSkCryoBolt", null, 5, typeof(SkillServer))]
    public class SkCryoBoltAchievement : ServerTrackedAchievement {
    }
}
