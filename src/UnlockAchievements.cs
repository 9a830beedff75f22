/*
 * Declares skin and skill unlock achievements whose progress is judged by the server-side classes
 * named in each attribute, plus a cooking hook that feeds one of those counters.
 */
using HarmonyLib;
using RoR2;
using RoR2.Stats;
using RoR2.Achievements;
namespace ChallengingUnlocks {
    /// <summary>
    /// Turns server tracking on after the base install and off before the base uninstall, so
    /// tracking spans the installed lifetime.
    /// </summary>
    public abstract class ServerTrackedAchievement : BaseAchievement {
        public override void OnInstall() { base.OnInstall(); SetServerTracked(true); }
        public override void OnUninstall() { SetServerTracked(false); base.OnUninstall(); }
    }
    /// <summary>
    /// Each attribute gives the identifier, the unlockable it grants, no prerequisite, the number 5
    /// and the server class; the classes add nothing to their base.
    /// </summary>
    [RegisterAchievement("EvrotorNoirMage", "Skins.Evrotor.EvrotorNoirMage", null, 5, typeof(NoirServer))] public class NoirMage : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorSkLiftOff", "Skins.Evrotor.EvrotorSkLiftOff", null, 5, typeof(SkillServer))] public class SkLiftOffAchievement : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorSkPierce", "Skins.Evrotor.EvrotorSkPierce", null, 5, typeof(SkillServer))] public class SkPierceAchievement : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorSummerRailgunner", "Skins.Evrotor.EvrotorSummerRailgunner", null, 5, typeof(SummerServer))] public class SummerRailAchievement : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorSkBurstFire", "Skins.Evrotor.EvrotorSkBurstFire", null, 5, typeof(SkillServer))] public class SkBurstFireAchievement : ServerTrackedAchievement { }
    /// <summary>
    /// The one entry that derives from JudgementAchievement rather than ServerTrackedAchievement.
    /// </summary>
    [RegisterAchievement("EvrotorJudgementMerc", "Skins.Evrotor.EvrotorJudgementMerc", null, 5, typeof(JudgementServer))] public class JudgementMerc : JudgementAchievement { }
    [RegisterAchievement("EvrotorNoirDrifter", "Skins.Evrotor.EvrotorNoirDrifter", null, 5, typeof(NoirServer))] public class NoirDrifter : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorFreereinSeeker", "Skins.Evrotor.EvrotorFreereinSeeker", null, 5, typeof(FreereinServer))] public class FreereinAchievement : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorSkUprooting", "Skins.Evrotor.EvrotorSkUprooting", null, 5, typeof(SkillServer))] public class SkUprootingAchievement : ServerTrackedAchievement { }
    [RegisterAchievement("EvrotorSkWaterBolt", "Skins.Evrotor.EvrotorSkWaterBolt", null, 5, typeof(SkillServer))] public class SkWaterBoltAchievement : ServerTrackedAchievement { }
    /// <summary>
    /// Server-only postfix on the cooking start; Harmony's __0 is the first argument, the
    /// interactor, whose master is credited toward the chef counter with the value 3. Failures are
    /// logged and not thrown back into the patched method.
    /// </summary>
    [HarmonyPatch(typeof(MealPrepController), "BeginCookingServer")]
    static class CookPatch { static void Postfix(Interactor __0) { try { if (UnityEngine.Networking.NetworkServer.active) Noir.Count("EvrotorNoirChef", Noir.MasterOf(__0), 3); } catch (System.Exception e) { Plugin.Log.LogError(e); } } }
}
