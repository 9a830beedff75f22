using EntityStates.FalseSonBoss;
using EnemiesReturns.ModdedEntityStates.Judgement.Mission;
using RoR2;
using RoR2.Stats;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace ChallengingUnlocks.Tests
{
    public class SingleSkinTests
    {
        public SingleSkinTests() { Game.Start(); }

        static void AllySeed(Player p)
        {
            var seed = p.master.gameObject.AddComponent<EquipmentSlot.HealAndReviveLock>();
            // Starting age half a fixed step short of delayDuration means the one FixedUpdate call
            // crosses the delay.
            seed.age = seed.delayDuration - Time.fixedDeltaTime / 2;
            seed.FixedUpdate();
        }

        [Fact]
        public void TheCollectivesOfferingGrantsBySurvivorAndChoice()
        {
            var fiend = Game.Join("VoidSurvivorBody");
            var rail = Game.Join("RailgunnerBody");
            var acolyte = Game.Join("AcolyteBody");
            Game.End("DecompileEnding");
            Assert.True(fiend.Has("EvrotorMechaFiendDecompile"));
            Assert.False(rail.Has("EvrotorSolusRailgunnerPurge"));
            Game.End("PurgeEnding");
            Assert.True(rail.Has("EvrotorSolusRailgunnerPurge"));
            Assert.True(acolyte.Has("EvrotorTechAcolytePurge"));
            new SkyJumpDeathState().OnEnter();
            Assert.True(acolyte.Has("EvrotorSnowLeopardAcolyte"));
            Assert.False(fiend.Has("EvrotorSnowLeopardAcolyte"));
            Assert.Equal(4, AchievementManager.grants.Count);
        }

        [Fact]
        public void FalseSonReturningWithASeedOfLifeGrantsSecondBloom()
        {
            var own = Game.Join("FalseSonBody");
            var ally = Game.Join("FalseSonBody");
            // False Son's own extra life counts, and so does an ally's seed.
            own.master.RespawnExtraLifeHealAndRevive();
            AllySeed(ally);
            Assert.True(own.Has("EvrotorBiomassFalseSon"));
            Assert.True(ally.Has("EvrotorBiomassFalseSon"));
        }

        [Fact]
        public void ASeedOfLifeCountsOnlyForFalseSonOnTheServer()
        {
            var commando = Game.Join("CommandoBody");
            var falseSon = Game.Join("FalseSonBody");
            // Commando's seed does not count, and False Son's seed and revive do not count while
            // the server is inactive.
            AllySeed(commando);
            NetworkServer.active = false;
            AllySeed(falseSon);
            falseSon.master.RespawnExtraLifeHealAndRevive();
            NetworkServer.active = true;
            Assert.Empty(AchievementManager.grants);
        }

        [Fact]
        public void TheOtherSingleSkinChallengesGrantTheirSurvivor()
        {
            var falseSon = Game.Join("FalseSonBody");
            var drifter = Game.Join("DrifterBody");
            var captain = Game.Join("CaptainBody");
            var seeker = Game.Join("SeekerBody");
            new Ending().OnEnter();
            Game.End("UltimaEnding");
            // A stat delta of one kill against SuperRoboBallBossBody, applied to Captain's
            // profile, stands for the boss kill.
            var delta = new StatSheet();
            delta.PushStatValue(PerBodyStatDef.killsAgainst.FindStatDef("SuperRoboBallBossBody"), 1);
            captain.profile.ApplyDeltaStatSheet(delta);
            // Three gold chests opened within one run.
            for (int i = 0; i < 3; i++) Game.OpenChest(seeker, "GoldChest");

            Assert.True(falseSon.Has("EvrotorZenithFalseSon"));
            Assert.True(falseSon.Has("EvrotorAdornedFalseSon"));
            Assert.True(drifter.Has("EvrotorMimikyuDrifter"));
            Assert.True(captain.Has("EvrotorSteelConvictionCaptain"));
            Assert.True(seeker.Has("EvrotorFreereinSeeker"));
            Assert.False(drifter.Has("EvrotorAdornedFalseSon"));
        }

        [Fact]
        public void CountsAndKillsBelowTheGoalOrOnAnotherSurvivorGrantNothing()
        {
            var seeker = Game.Join("SeekerBody");
            var commando = Game.Join("CommandoBody");
            Game.OpenChest(seeker, "GoldChest");
            Game.OpenChest(seeker, "GoldChest");
            // Two gold chests, a new run, then one more: the count restarts, so three over two
            // runs is not enough. Commando's kill stat delta also grants nothing.
            Game.NewRun();
            Game.OpenChest(seeker, "GoldChest");
            var delta = new StatSheet();
            delta.PushStatValue(PerBodyStatDef.killsAgainst.FindStatDef("SuperRoboBallBossBody"), 1);
            commando.profile.ApplyDeltaStatSheet(delta);
            Assert.Empty(AchievementManager.grants);
        }
    }
}
