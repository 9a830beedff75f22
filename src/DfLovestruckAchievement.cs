using ChallengingUnlocks.helper;
using RoR2;
using RoR2.Achievements;
using System;
using Object = UnityEngine.Object;

namespace ChallengingUnlocks {
    [RegisterAchievement("EvrotorDfLovestruck", "Skins.Evrotor.EvrotorDfLovestruck", null, 5, typeof(DotflareServer))]
    public class DfLovestruckAchievement : ServerTrackedAchievement {
    }
}
