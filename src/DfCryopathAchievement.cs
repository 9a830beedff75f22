/*
 * Registers the EvrotorDfCryopath unlock; DotflareServer grants it when Dotflare reports this
 * identifier for the mapped body.
 */
using ChallengingUnlocks.helper;
using RoR2;
using RoR2.Achievements;
using System;
using Object = UnityEngine.Object;

namespace ChallengingUnlocks {
    [RegisterAchievement("EvrotorDfCryopath", "Skins.Evrotor.EvrotorDfCryopath", null, 5, typeof(DotflareServer))]
    public class DfCryopathAchievement : ServerTrackedAchievement {
    }
}
