/*
 * Registers the EvrotorSkFlashbang unlock; the shared SkillServer tracker checks on the server
 * when to grant it.
 */
using ChallengingUnlocks.helper;
using RoR2;
using RoR2.Achievements;
using System;
using Object = UnityEngine.Object;

namespace ChallengingUnlocks {
    [RegisterAchievement("EvrotorSkFlashbang", "Skins.Evrotor.EvrotorSkFlashbang", null, 5, typeof(SkillServer))]
    public class SkFlashbangAchievement : ServerTrackedAchievement {
    }
}
