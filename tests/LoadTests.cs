using System.Linq;
using RoR2;
using Xunit;

namespace ChallengingUnlocks.Tests
{
    public class LoadTests
    {
        public LoadTests() { Game.Start(); }

        [Fact]
        public void AwakeDefinesTheAchievementsThatPluginDefines()
        {
            foreach (var id in new[] { "EvrotorMechaFiendDecompile", "EvrotorNoirMerc", "EvrotorJudgementMerc", "EvrotorShackledAcrid", "EvrotorFreereinSeeker" })
            {
                Assert.Equal("Skins.Evrotor." + id, Plugin.Unlockables[id].cachedName);
                Assert.NotNull(AchievementManager.GetAchievementDef(id));
            }
            Assert.Equal("EvrotorJudgementMerc", Plugin.SkinToAchievement["ORBITAL_SKIN_MALICE_NAME"]);
            Assert.Equal("MercBody", Plugin.NoirBodies["EvrotorNoirMerc"]);
        }
    }
}
