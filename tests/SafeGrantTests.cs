/*
 * Checks how grants travel from server to client. It expects one network message per player and
 * achievement, carrying the user's net id and then the achievement id, sent only while the server
 * is active and sent again after a new run. Index-based server completions and messages for
 * unknown users or achievements must grant nothing.
 */
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace ChallengingUnlocks.Tests
{
    public class SafeGrantTests
    {
        public SafeGrantTests() { Game.Start(); }

        /// <summary>
        /// Sets the scene to bazaar and interacts with a new Seer station, the action Seeker's Noir
        /// challenge watches.
        /// </summary>
        static void UseSeer(Player p)
        {
            SceneCatalog.mostRecentSceneDef = new SceneDef { cachedName = "bazaar" };
            Game.Interact(p.body, new GameObject("SeerStation").AddComponent<SeerStationController>().gameObject);
        }

        [Fact]
        public void AServerGrantReachesItsPlayerAsAMessageOnce()
        {
            var seeker = Game.Join("SeekerBody");
            var other = Game.Join("SeekerBody");
            int sent = NetworkingAPI.Sent.Count;
            UseSeer(seeker);
            UseSeer(seeker);
            // Two uses send one message, and its payload is read back in the order it was written.
            Assert.Equal(sent + 1, NetworkingAPI.Sent.Count);
            var reader = new NetworkReader(NetworkingAPI.Sent.Last());
            Assert.Equal(seeker.user.netId, reader.ReadNetworkId());
            Assert.Equal("EvrotorNoirSeeker", reader.ReadString());
            Assert.True(seeker.Has("EvrotorNoirSeeker"));
            Assert.False(other.Has("EvrotorNoirSeeker"));
            Assert.Single(AchievementManager.grants);
        }

        [Fact]
        public void EveryTrackerFollowsOurAchievementsAndIndexMessagesAreDropped()
        {
            var commando = Game.Join("CommandoBody");
            var tracker = commando.user.GetComponent<ServerAchievementTracker>();
            // Not asked for by the client (not Acolyte), still tracked on the host.
            Assert.True(tracker.IsTracked("EvrotorSnowLeopardAcolyte"));
            var def = AchievementManager.GetAchievementDef("EvrotorSnowLeopardAcolyte");
            // Delivering the achievement through the game's server index route adds nothing to
            // grants.
            AchievementManager.GetUserAchievementManager(commando.local).HandleServerAchievementCompleted(def.serverIndex);
            Assert.Empty(AchievementManager.grants);
        }

        [Fact]
        public void AGameCheckOnTheWrongBodyAndAMessageForSomeoneElseGrantNothing()
        {
            var drifter = Game.Join("DrifterBody");
            var falseSon = Game.Join("FalseSonBody");
            int sent = NetworkingAPI.Sent.Count;
            Game.End("UltimaEnding");
            // Drifter's tracker runs False Son's Ultima check too, but nothing is sent for it.
            Assert.Equal(sent + 2, NetworkingAPI.Sent.Count);
            // Drifter ran False Son's check, but is not granted False Son's achievement.
            Assert.False(drifter.Has("EvrotorAdornedFalseSon"));
            // A message for a net id no user has, and one naming an unknown achievement, each add
            // no grant.
            new GrantMessage(new NetworkInstanceId(9999), "EvrotorNoirSeeker").Send(NetworkDestination.Clients);
            new GrantMessage(drifter.user.netId, "NoSuchAchievement").Send(NetworkDestination.Clients);
            Assert.Equal(new[] { falseSon.profile.name + "|EvrotorAdornedFalseSon", drifter.profile.name + "|EvrotorMimikyuDrifter" }.OrderBy(g => g),
                AchievementManager.grants.OrderBy(g => g));
        }

        [Fact]
        public void ANewRunMaySendAgainAndAClientSendsNothing()
        {
            var seeker = Game.Join("SeekerBody");
            // While NetworkServer.active is false, the seer use sends nothing. Back on the server,
            // the first use sends once, and NewRun allows one more send, yet grants still hold a
            // single entry.
            NetworkServer.active = false;
            int sent = NetworkingAPI.Sent.Count;
            UseSeer(seeker);
            NetworkServer.active = true;
            Assert.Equal(sent, NetworkingAPI.Sent.Count);
            UseSeer(seeker);
            Game.NewRun();
            UseSeer(seeker);
            Assert.Equal(sent + 2, NetworkingAPI.Sent.Count);
            Assert.Single(AchievementManager.grants);
        }
    }
}
