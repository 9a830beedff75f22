using ChallengingUnlocks.helper;
using RoR2;
using RoR2.Achievements;
using System;
using Object = UnityEngine.Object;

namespace ChallengingUnlocks {
    [RegisterAchievement("EvrotorNoirDronetech", "Skins.Evrotor.EvrotorNoirDronetech", null, 5, typeof(NoirServer))]
    public class NoirDronetech : ServerTrackedAchievement {
    }
}
