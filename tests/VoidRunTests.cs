/*
 * Tests the achievements granted at a void ending. Players join with survivor bodies, the stage is
 * set to the Planetarium (voidraid), and the run ends. Each void-run survivor gets its own
 * achievement only when the ending is VoidEnding and the body played matches the one at the
 * Planetarium. Grants are read per player through Has and through AchievementManager.grants.
 */
using RoR2;
using UnityEngine;
using Xunit;

namespace ChallengingUnlocks.Tests
{
    public class VoidRunTests
    {
        public VoidRunTests() { Game.Start(); }

        [Fact]
        public void AVoidEndingGrantsEachVoidRunSurvivorItsAchievement()
        {
            var acrid = Game.Join("CrocoBody");
            var rex = Game.Join("TreebotBody");
            var captain = Game.Join("CaptainBody");
            var commando = Game.Join("CommandoBody");
            Game.EnterStage("voidraid");
            // A player who died on the way still counts by the body they played.
            captain.master.body = null;
            Game.End("VoidEnding");
            Assert.True(acrid.Has("EvrotorShackledAcrid"));
            Assert.True(rex.Has("EvrotorLunarVoidRex"));
            Assert.True(captain.Has("EvrotorBondrewdCaptain"));
            Assert.False(rex.Has("EvrotorShackledAcrid"));
            // Grant entries begin with the profile name, so none may begin with Commando's, which
            // has no void-run achievement.
            Assert.DoesNotContain(AchievementManager.grants, g => g.StartsWith(commando.profile.name));
        }

        [Fact]
        public void AnotherEndingGrantsNothing()
        {
            var acrid = Game.Join("CrocoBody");
            Game.EnterStage("voidraid");
            Game.End("MainEnding");
            Assert.False(acrid.Has("EvrotorShackledAcrid"));
        }

        [Fact]
        public void TheBodyMustBeTheSameAtThePlanetariumAndTheEnding()
        {
            var p = Game.Join("CommandoBody");
            Game.EnterStage("voidraid");
            // Switches to Acrid after the Planetarium, so the body at the ending differs from the
            // one seen there.
            p.body = Game.Spawn("CrocoBody", p.master);
            Game.End("VoidEnding");
            Assert.False(p.Has("EvrotorShackledAcrid"));
            // A new run forgets the Planetarium, so only the body at the ending is checked.
            Game.NewRun();
            Game.End("VoidEnding");
            Assert.True(p.Has("EvrotorShackledAcrid"));
        }
    }
}
