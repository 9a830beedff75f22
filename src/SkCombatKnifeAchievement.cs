/*
 * Registers a skin achievement that is tracked server-side by SkillServer.
 */
using RoR2;

namespace ChallengingUnlocks;

[RegisterAchievement("EvrotorSkCombatKnife", "Skins.Evrotor.EvrotorSkCombatKnife", null, 5, typeof(SkillServer))]
public class SkCombatKnifeAchievement : ServerTrackedAchievement { }
