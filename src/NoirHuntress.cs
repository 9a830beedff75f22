/*
 * Registers the EvrotorNoirHuntress unlock; NoirServer grants it on the server when Noir reports
 * this identifier.
 */
using ChallengingUnlocks.helper;
using RoR2;
using RoR2.Achievements;
using System;
using Object = UnityEngine.Object;

namespace ChallengingUnlocks {
    [RegisterAchievement("EvrotorNoirHuntress", "Skins.Evrotor.EvrotorNoirHuntress", null, 5, typeof(NoirServer))]
    public class NoirHuntress : ServerTrackedAchievement {
    }
}
