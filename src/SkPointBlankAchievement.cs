/*
 * Registers a skin achievement that is tracked server-side by SkillServer.
 */
using RoR2;

namespace ChallengingUnlocks;

[RegisterAchievement("EvrotorSkPointBlank", "Skins.Evrotor.EvrotorSkPointBlank", null, 5, typeof(SkillServer))]
public class SkPointBlankAchievement : ServerTrackedAchievement { }
