/*
 * Checks that the Judgement's Ending state grants each player the achievement mapped to their
 * survivor, and that a dead player's survivor is taken from their chosen body.
 */
using System.Linq;
using EnemiesReturns.ModdedEntityStates.Judgement.Mission;
using RoR2;
using Xunit;

namespace ChallengingUnlocks.Tests
{
    public class JudgementTests
    {
        public JudgementTests() { Game.Start(); }

        [Fact]
        public void DefeatingTheJudgementGrantsEachSurvivorItsOwnAchievement()
        {
            // Joins one player for each JudgementBodies entry, keyed by achievement id, so each
            // player can be checked against its own key.
            var players = Plugin.JudgementBodies.ToDictionary(e => e.Key, e => Game.Join(e.Value));
            new Ending().OnEnter();
            foreach (var e in players)
            {
                Assert.True(e.Value.Has(e.Key), e.Key);
                // Bodies shared by two entries do not exist here, so each player has exactly one.
                Assert.Single(Plugin.JudgementBodies.Keys, id => e.Value.Has(id));
            }
        }

        [Fact]
        public void OnlyTheMappedBodyOrTheDeadPlayersChoiceCounts()
        {
            var captain = Game.Join("CaptainBody");
            var dead = Game.Join("HuntressBody");
            // With the body cleared, only the user's bodyIndexPreference can identify Huntress,
            // and Captain's body is expected to earn nothing.
            dead.master.body = null;
            dead.user.bodyIndexPreference = BodyCatalog.FindBodyIndex("HuntressBody");
            Ending.onArraignDefeated();
            Assert.DoesNotContain(AchievementManager.grants, g => g.StartsWith(captain.profile.name));
            Assert.True(dead.Has("EvrotorJudgementHuntress"));
        }
    }
}
