/*
 * Exercises the Noir challenges, one per survivor, each driven through the game hook it listens
 * to: cloaked chests, pings, corruption time, quick kills, scrapping, cooking, item inspection, a
 * distant boss kill and the ending. It checks thresholds, that progress on another survivor never
 * grants, that counts reset with a new run, and how Void Fiend's sixty seconds of corruption
 * restart or stop.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace ChallengingUnlocks.Tests
{
    public class NoirTests
    {
        public NoirTests() { Game.Start(); }

        /// <summary>
        /// Each call stands for opening one cloaked chest, identified by the interactable's object
        /// name.
        /// </summary>
        static void OpenCloakedChests(Player p, int n) { for (int i = 0; i < n; i++) Game.Interact(p.body, new GameObject("Chest1StealthedVariant")); }

        /// <summary>
        /// Moves fixed time forward in one jump and fires a single fixed update, so one call can
        /// cover many seconds of corruption.
        /// </summary>
        static void AdvanceCorruption(float seconds)
        {
            Time.fixedTime += seconds;
            RoR2Application.onFixedUpdate?.Invoke();
        }

        [Fact]
        public void EachNoirChallengeGrantsItsSurvivorsAchievement()
        {
            foreach (var id in Plugin.NoirBodies.Keys) Assert.NotNull(AchievementManager.GetAchievementDef(id));

            var bandit = Game.Join("Bandit2Body");
            OpenCloakedChests(bandit, 3);

            var rex = Game.Join("TreebotBody");
            // Thirty pings, each at a freshly spawned monster-team Beetle. PingsOfAlliesDoNotCount
            // shows that drones pinged the same number of times earn nothing.
            var pinger = rex.master.gameObject.AddComponent<PingerController>();
            for (int i = 0; i < 30; i++)
                pinger.CmdPing(new PingerController.PingInfo { targetGameObject = Game.Spawn("BeetleBody", null, TeamIndex.Monster).gameObject });

            var fiend = Game.Join("VoidSurvivorBody");
            fiend.body.AddBuff(DLC1Content.Buffs.VoidSurvivorCorruptMode);
            AdvanceCorruption(60f);

            var merc = Game.Join("MercBody");
            // Twenty Game.Kill calls on Mercenary's body, spaced 0.2 seconds apart.
            for (int i = 0; i < 20; i++) { Time.time += 0.2f; Game.Kill(merc.body); }

            var drifter = Game.Join("DrifterBody");
            var scrapper = new GameObject("Scrapper").AddComponent<ScrapperController>();
            scrapper.interactor = drifter.body.GetComponent<Interactor>();
            // Ten scraps, each started with Drifter's interactor.
            for (int i = 0; i < 10; i++) scrapper.BeginScrapping(new UniquePickup());

            var chef = Game.Join("ChefBody");
            var meal = new GameObject("MealPrep").AddComponent<MealPrepController>();
            for (int i = 0; i < 3; i++) meal.BeginCookingServer(chef.body.GetComponent<Interactor>());

            var falseSon = Game.Join("FalseSonBody");
            var panel = new GameObject("Inspect").AddComponent<InspectPanelController>();
            for (int i = 0; i < 25; i++)
            {
                // Each pass registers a new pickup whose index equals the catalogue count before
                // adding, then inspects it, so 25 distinct items are shown.
                PickupCatalog.entries.Add(new PickupDef { pickupIndex = new PickupIndex(PickupCatalog.entries.Count), internalName = "Item" + PickupCatalog.entries.Count, itemIndex = (ItemIndex)i });
                panel.Show(new InspectInfo { isDynamicInspectInfo = true, dynamicInspectPickupIndex = new PickupIndex(PickupCatalog.entries.Count - 1) });
            }

            var rail = Game.Join("RailgunnerBody");
            var boss = Game.Spawn("BeetleQueenBody", null, TeamIndex.Monster);
            // The boss sits 150 units from the origin when Railgunner kills it.
            boss.corePosition = new Vector3(0, 0, 150);
            Game.Kill(rail.body, boss, boss: true);

            var acrid = Game.Join("CrocoBody");
            // MainEnding is played with karma 8 while Acrid is in the game.
            Game.End("MainEnding", karma: 8);

            Assert.True(bandit.Has("EvrotorNoirBandit"));
            Assert.True(rex.Has("EvrotorNoirRex"));
            Assert.True(fiend.Has("EvrotorNoirVoidfiend"));
            Assert.True(merc.Has("EvrotorNoirMerc"));
            Assert.True(drifter.Has("EvrotorNoirDrifter"));
            Assert.True(chef.Has("EvrotorNoirChef"));
            Assert.True(falseSon.Has("EvrotorNoirFalseson"));
            Assert.True(rail.Has("EvrotorNoirRailgunner"));
            Assert.True(acrid.Has("EvrotorNoirAcrid"));
            // Nobody got another survivor's Noir achievement.
            Assert.Equal(9, AchievementManager.grants.Count);
        }

        [Fact]
        public void ACountBelowItsThresholdGrantsNothingAndTheWrongSurvivorNever()
        {
            var bandit = Game.Join("Bandit2Body");
            var commando = Game.Join("CommandoBody");
            // Bandit's two chests fall one short of three, and Commando's three count for nothing
            // toward Bandit's challenge.
            OpenCloakedChests(bandit, 2);
            OpenCloakedChests(commando, 3);
            Assert.False(bandit.Has("EvrotorNoirBandit"));
            Assert.False(commando.Has("EvrotorNoirBandit"));
            // The third chest brings Bandit to three and grants the achievement.
            OpenCloakedChests(bandit, 1);
            Assert.True(bandit.Has("EvrotorNoirBandit"));
        }

        [Fact]
        public void CountsStartAgainWithANewRun()
        {
            var bandit = Game.Join("Bandit2Body");
            OpenCloakedChests(bandit, 2);
            Game.NewRun();
            // Without the reset, these four chests would pass three; after NewRun only two count.
            OpenCloakedChests(bandit, 2);
            Assert.False(bandit.Has("EvrotorNoirBandit"));
        }

        [Fact]
        public void LosingCorruptionRestartsTheSixtySeconds()
        {
            var fiend = Game.Join("VoidSurvivorBody");
            var corrupt = DLC1Content.Buffs.VoidSurvivorCorruptMode;
            fiend.body.AddBuff(corrupt);
            // After 40 seconds the buff is lost and regained, which restarts the timer. Another 40
            // seconds is not enough, but 20 more reaches 60 seconds since it was regained.
            AdvanceCorruption(40f);
            fiend.body.RemoveBuff(corrupt);
            fiend.body.AddBuff(corrupt);
            AdvanceCorruption(40f);
            Assert.False(fiend.Has("EvrotorNoirVoidfiend"));
            AdvanceCorruption(20f);
            Assert.True(fiend.Has("EvrotorNoirVoidfiend"));
        }

        [Fact]
        public void AVoidFiendWhoseBodyIsDestroyedWhileCorruptedIsNotGranted()
        {
            var gone = Game.Join("VoidSurvivorBody");
            var living = Game.Join("VoidSurvivorBody");
            foreach (var p in new[] { gone, living }) p.body.AddBuff(DLC1Content.Buffs.VoidSurvivorCorruptMode);
            AdvanceCorruption(30f);
            // Destroying one body after 30 seconds stops its timer. The other Void Fiend reaches
            // 60 seconds and is granted.
            Object.Destroy(gone.body.gameObject);
            AdvanceCorruption(30f);
            Assert.False(gone.Has("EvrotorNoirVoidfiend"));
            Assert.True(living.Has("EvrotorNoirVoidfiend"));
        }
    }
}
