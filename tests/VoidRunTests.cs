using RoR2;
using UnityEngine;
using Xunit;

namespace ChallengingUnlocks.Tests
{
    public class VoidRunTests
    {
        public VoidRunTests() { Game.Start(); }

        static void EnterPlanetarium()
        {
            var stage = new GameObject("Stage").AddComponent<Stage>();
            stage.sceneDef = new SceneDef { cachedName = "voidraid" };
            Stage.onServerStageBegin?.Invoke(stage);
        }

        static void End(string ending) => Run.onServerGameOver?.Invoke(Run.instance, new GameEndingDef { cachedName = ending });

        [Fact]
        public void AVoidEndingGrantsEachVoidRunSurvivorItsAchievement()
        {
            var acrid = Game.Join("CrocoBody");
            var rex = Game.Join("TreebotBody");
            var captain = Game.Join("CaptainBody");
            var commando = Game.Join("CommandoBody");
            EnterPlanetarium();
            // A player who died on the way still counts by the body they played.
            captain.master.body = null;
            End("VoidEnding");
            Assert.True(acrid.Has("EvrotorShackledAcrid"));
            Assert.True(rex.Has("EvrotorLunarVoidRex"));
            Assert.True(captain.Has("EvrotorBondrewdCaptain"));
            Assert.False(rex.Has("EvrotorShackledAcrid"));
            Assert.DoesNotContain(AchievementManager.grants, g => g.StartsWith(commando.profile.name));
        }

        [Fact]
        public void AnotherEndingGrantsNothing()
        {
            var acrid = Game.Join("CrocoBody");
            EnterPlanetarium();
            End("MainEnding");
            Assert.False(acrid.Has("EvrotorShackledAcrid"));
        }

        [Fact]
        public void TheBodyMustBeTheSameAtThePlanetariumAndTheEnding()
        {
            var p = Game.Join("CommandoBody");
            EnterPlanetarium();
            p.body = Game.Spawn("CrocoBody", p.master);
            End("VoidEnding");
            Assert.False(p.Has("EvrotorShackledAcrid"));
            // A new run forgets the Planetarium, so only the body at the ending is checked.
            Game.NewRun();
            End("VoidEnding");
            Assert.True(p.Has("EvrotorShackledAcrid"));
        }
    }
}
