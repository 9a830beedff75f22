/*
 * Registers the EvrotorShackledAcrid unlock, which requires the BeatArena achievement first;
 * ShackledServer decides on the server when to grant it.
 */
using System;
using ChallengingUnlocks.helper;
using HG;
using RoR2;
using RoR2.Achievements;
using R2API;
using RoR2.Achievements.Artifacts;
using Object = UnityEngine.Object;

namespace ChallengingUnlocks {
    [RegisterAchievement("EvrotorShackledAcrid", "Skins.Evrotor.EvrotorShackledAcrid", "BeatArena", 5, typeof(ShackledServer))]
    public class ShackledAchievement : ServerTrackedAchievement {
    }
}
