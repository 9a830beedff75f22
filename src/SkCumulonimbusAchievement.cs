/*
 * Registers a skin achievement that is tracked server-side by SkillServer.
 */
using RoR2;

namespace ChallengingUnlocks;

[RegisterAchievement("EvrotorSkCumulonimbus", "Skins.Evrotor.EvrotorSkCumulonimbus", null, 5, typeof(SkillServer))]
public class SkCumulonimbusAchievement : ServerTrackedAchievement { }
