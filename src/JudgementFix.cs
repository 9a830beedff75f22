/*
 * Registers two achievements that share JudgementAchievement's behaviour and the JudgementServer
 * tracker. They differ only in identifier and unlockable name.
 */
using RoR2;

namespace ChallengingUnlocks;

[RegisterAchievement("EvrotorJudgementEngi", "Skins.Evrotor.EvrotorJudgementEngi", null, 5, typeof(JudgementServer))]
public class JudgementEngi : JudgementAchievement { }

[RegisterAchievement("EvrotorJudgementAcrid", "Skins.Evrotor.EvrotorJudgementAcrid", null, 5, typeof(JudgementServer))]
public class JudgementAcrid : JudgementAchievement { }
