/*
 * Registers the EvrotorSkHelpingHand unlock with no prerequisite achievement; the shared
 * SkillServer tracker decides when to grant it.
 */
using ChallengingUnlocks.helper;
using RoR2;
using RoR2.Achievements;
using System;
using Object = UnityEngine.Object;

namespace ChallengingUnlocks {
    [RegisterAchievement("EvrotorSkHelpingHand", "Skins.Evrotor.EvrotorSkHelpingHand", null, 5, typeof(SkillServer))]
    public class SkHelpingHandAchievement : ServerTrackedAchievement {
    }
}
