/*
 * Tests the Dotflare unlocks end to end: each test gets a fresh session from Game.Start, drives
 * its players through kills, interactions, stage entries and run endings, then asks each player's
 * profile which achievements it holds. The first test puts every trigger into one run, so each
 * grant is checked alongside the others, and it also checks that a grant stays with its own
 * survivor. The other tests cover the stage rule behind Cryopath, the karma, ending and survivor
 * rules, and the removal of listed skins by DotflareDisable.Recheck.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace ChallengingUnlocks.Tests
{
    public class DotflareTests
    {
        public DotflareTests() { Game.Start(); }

        [Fact]
        public void EachDotflareChallengeGrantsItsSurvivor()
        {
            var huntress = Game.Join("HuntressBody");
            for (int i = 0; i < 10; i++)
            {
                var far = Game.Spawn("BeetleBody", null, TeamIndex.Monster);
                // Each of the ten beetles is moved to z 60 before the Huntress kills it; the
                // EvrotorDfSherwood assertion below depends on these distant kills.
                far.corePosition = new Vector3(0, 0, 60);
                Game.Kill(huntress.body, far);
            }
            var mage = Game.Join("MageBody");
            for (int i = 0; i < 25; i++)
            {
                var frozen = Game.Spawn("BeetleBody", null, TeamIndex.Monster);
                // Each of the 25 victims has its health component flagged as frozen before the
                // Artificer kills it.
                frozen.healthComponent.frozen = true;
                Game.Kill(mage.body, frozen);
            }
            Game.Kill(huntress.body, Game.Spawn("TitanGoldBody", null, TeamIndex.Monster));
            var commando = Game.Join("CommandoBody");
            // Each of the 100 interactions uses a new GameObject carrying a ChestBehavior, so no
            // chest is reused.
            for (int i = 0; i < 100; i++) Game.Interact(commando.body, new GameObject("Chest1").AddComponent<ChestBehavior>().gameObject);
            var miner = Game.Join("MinerBody");
            // The stage order is 5 and the scene is registered in Game.Start; the skymeadow test
            // below uses the same order with an unregistered scene and expects no grant.
            Game.EnterStage("hollowsummit_wormsworms", order: 5);
            Game.OpenChest(miner, "GoldChest");
            var merc = Game.Join("MercBody");
            Game.EnterStage("goolake");
            // Both elder kills are made by the Huntress on goolake, after the Mercenary has
            // joined; the Mercenary is still expected to earn EvrotorDfShaitan below.
            foreach (var elder in new[] { "LemurianBruiserMasterFire", "LemurianBruiserMasterIce" })
            {
                var master = new GameObject(elder).AddComponent<CharacterMaster>();
                Game.Kill(huntress.body, Game.Spawn("LemurianBruiserBody", master, TeamIndex.Monster));
            }
            var fiend = Game.Join("VoidSurvivorBody");
            Game.Kill(fiend.body, Game.Spawn("SuperRoboBallBossBody", null, TeamIndex.Monster));
            huntress.body.healthComponent.fullHealth = 1000f;
            // The host has no game loop, so the 25 fixed updates are raised by hand after the
            // Huntress's full health is set to 1000.
            for (int i = 0; i < 25; i++) RoR2Application.onFixedUpdate();
            // Karma 8 is used because the third test shows that 7 is not enough for EvrotorDfGrad.
            Game.End("MainEnding", karma: 8);

            Assert.True(huntress.Has("EvrotorDfSherwood"));
            Assert.True(huntress.Has("EvrotorDfLovestruck"));
            Assert.True(mage.Has("EvrotorDfJollymancer"));
            Assert.True(mage.Has("EvrotorDfNoble"));
            Assert.True(commando.Has("EvrotorDfSnowmando"));
            Assert.True(commando.Has("EvrotorDfDressedToKill"));
            Assert.True(mage.Has("EvrotorDfLunarDevotee"));
            Assert.True(miner.Has("EvrotorDfCryopath"));
            Assert.True(merc.Has("EvrotorDfShaitan"));
            Assert.True(fiend.Has("EvrotorDfDeepDemon"));
            // The Huntress took part in the same run but must not receive the Artificer's
            // EvrotorDfNoble.
            Assert.False(huntress.Has("EvrotorDfNoble"));
        }

        [Fact]
        public void WithTheSummitStagesInstalledCryopathNamesAndCountsOnlyThem()
        {
            // The description names Hollow Summit because Game.Start registers
            // hollowsummit_wormsworms in SceneCatalog.sceneDefs.
            Assert.Contains("Hollow Summit", Language.GetString("ACHIEVEMENT_EVROTORDFCRYOPATH_DESCRIPTION"));
            var miner = Game.Join("MinerBody");
            // skymeadow has the same stage order as in the first test but is not registered, so
            // the Cryopath grant is expected to fail.
            Game.EnterStage("skymeadow", order: 5);
            Game.OpenChest(miner, "GoldChest");
            Game.End("MainEnding", karma: 8);
            Assert.False(miner.Has("EvrotorDfCryopath"));
        }

        [Fact]
        public void KarmaAndWinEndingsNeedEnoughKarmaTheRightEndingAndSurvivor()
        {
            var mult = Game.Join("ToolbotBody");
            var merc = Game.Join("MercBody");
            // Karma 7 with MainEnding gives MUL-T nothing.
            Game.End("MainEnding", karma: 7);
            Assert.False(mult.Has("EvrotorDfGrad"));
            // UltimaEnding at karma 0 still grants the Mercenary's achievement, so that ending
            // does not depend on karma.
            Game.End("UltimaEnding", karma: 0);
            Assert.True(merc.Has("EvrotorDfShugoki"));
            // Grants are checked by the player's profile-name prefix, so no grant of any kind may
            // go to MUL-T yet.
            Assert.DoesNotContain(AchievementManager.grants, g => g.StartsWith(mult.profile.name));
            Game.End("MainEnding", karma: 8);
            Assert.True(mult.Has("EvrotorDfGrad"));
            // The Mercenary was also in the run with karma 8 but does not earn the MUL-T
            // achievement.
            Assert.False(merc.Has("EvrotorDfGrad"));
        }

        [Fact]
        public void ListedSkinsAreRemovedAndOthersKept()
        {
            // Game.BodySkins gives TreebotBody two skins; only the default is expected to remain.
            var rex = BodyCatalog.GetBodySkins(BodyCatalog.FindBodyIndex("TreebotBody")).Select(s => s.nameToken);
            Assert.Equal(new[] { "SKIN_TREEBOT_DEFAULT" }, rex);
            // In Game.Start, only the Treebot survivor def is given a display prefab, so First
            // finds that one.
            var display = SurvivorCatalog.survivorDefs.First(d => d.displayPrefab).displayPrefab.GetComponent<ModelSkinController>();
            display.skins = new[] { Game.Skin("DOTFLARE_SKIN_PCAP_NAME"), Game.Skin("SKIN_TREEBOT_DISPLAY") };
            DotflareDisable.Recheck();
            // The listed skin is dropped from the display controller's array and the other skin
            // keeps its place.
            Assert.Equal(new[] { "SKIN_TREEBOT_DISPLAY" }, display.skins.Select(s => s.nameToken));
            var untouched = display.skins;
            DotflareDisable.Recheck();
            // When there is nothing left to remove, Recheck leaves the very same array instance in
            // place.
            Assert.Same(untouched, display.skins);
        }
    }
}
