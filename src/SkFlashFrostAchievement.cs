/*
 * Registers the EvrotorSkFlashFrost unlock and hands its server-side grant condition to the shared
 * SkillServer tracker.
 */
using ChallengingUnlocks.helper;
using RoR2;
using RoR2.Achievements;
using System;
using Object = UnityEngine.Object;

namespace ChallengingUnlocks {
    [RegisterAchievement("EvrotorSkFlashFrost", "Skins.Evrotor.EvrotorSkFlashFrost", null, 5, typeof(SkillServer))]
    public class SkFlashFrostAchievement : ServerTrackedAchievement {
    }
}
