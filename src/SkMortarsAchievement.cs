/*
 * Registers a skin achievement that is tracked server-side by SkillServer.
 */
using RoR2;

namespace ChallengingUnlocks;

[RegisterAchievement("EvrotorSkMortars", "Skins.Evrotor.EvrotorSkMortars", null, 5, typeof(SkillServer))]
public class SkMortarsAchievement : ServerTrackedAchievement { }
