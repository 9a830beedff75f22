/*
 * Registers the EvrotorMimikyuDrifter unlock. The inherited achievement logic decides when it is
 * granted; this class only supplies the body index looked up by the name DrifterBody.
 */
using RoR2;
using RoR2.Achievements;
using Object = UnityEngine.Object;

namespace ChallengingUnlocks {
    [RegisterAchievement("EvrotorMimikyuDrifter", "Skins.Evrotor.EvrotorMimikyuDrifter", null, 5u, typeof(MimikyuDrifterAchievement.ProvidenceServer))]
    public class MimikyuDrifterAchievement : BasePerSurvivorClearUltimaAchievement {
        protected override BodyIndex LookUpRequiredBodyIndex() {
            return BodyCatalog.FindBodyIndex("DrifterBody");
        }

        /// <summary>
        /// This empty subclass exists so the attribute above can name a server tracker type nested
        /// inside this achievement.
        /// </summary>
        protected class ProvidenceServer : BasePerSurvivorClearUltimaAchievement.BasePerSurvivorClearUltimaServerAchievement {
        }
    }
}
