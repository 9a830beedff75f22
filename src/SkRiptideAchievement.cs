/*
 * Registers an achievement on RiptideAchievementBase with no server tracker type given.
 */
using RoR2;

namespace ChallengingUnlocks;

[RegisterAchievement("EvrotorSkRiptide", "Skins.Evrotor.EvrotorSkRiptide", null, 5)]
public class SkRiptideAchievement : RiptideAchievementBase { }
