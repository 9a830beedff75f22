/*
 * Registers the EvrotorFenrisRailKinetic unlock, whose server-side grant check lives in
 * FenrisServer.
 */
using ChallengingUnlocks.helper;
using RoR2;
using RoR2.Achievements;
using System;
using Object = UnityEngine.Object;

namespace ChallengingUnlocks {
    [RegisterAchievement("EvrotorFenrisRailKinetic", "Skins.Evrotor.EvrotorFenrisRailKinetic", null, 5, typeof(FenrisServer))]
    public class RailKineticAchievement : ServerTrackedAchievement {
    }
}
