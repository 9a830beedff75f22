/*
 * Registers a skin achievement that is tracked server-side by SkillServer.
 */
using RoR2;

namespace ChallengingUnlocks;

[RegisterAchievement("EvrotorSkBoulder", "Skins.Evrotor.EvrotorSkBoulder", null, 5, typeof(SkillServer))]
public class SkBoulderAchievement : ServerTrackedAchievement { }
