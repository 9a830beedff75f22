/*
 * Registers a FenrisServer-tracked achievement that names CompleteMainEnding as its prerequisite.
 */
using RoR2;

namespace ChallengingUnlocks;

[RegisterAchievement("EvrotorFenrisCaptainAtlas", "Skins.Evrotor.EvrotorFenrisCaptainAtlas", "CompleteMainEnding", 5, typeof(FenrisServer))]
public class CaptainAtlasAchievement : ServerTrackedAchievement { }
