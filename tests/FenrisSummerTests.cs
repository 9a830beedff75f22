/*
 * Tests the Fenris kill achievements and the Summer chest achievements. For Captain, the
 * airstrike's projectile is passed through CallAirstrikeBase.ModifyProjectile, and a death report
 * whose inflictor is the spawned "(Clone)" copy then kills Mithrix. The two Railgunner grants
 * depend on the boss kill: a burning boss gives the pyro grant, and an airborne killer of an
 * unburned boss gives the kinetic grant. The chest test gives the Summer grants only to Railgunner
 * and Void Fiend, and only for legendary chests.
 */
using EntityStates.Captain.Weapon;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace ChallengingUnlocks.Tests
{
    public class FenrisSummerTests
    {
        public FenrisSummerTests() { Game.Start(); }

        /// <summary>
        /// A Beetle Queen on the monster team, optionally carrying the OnFire buff; the kill calls
        /// below decide whether it counts as a boss.
        /// </summary>
        static CharacterBody Boss(bool burning)
        {
            var boss = Game.Spawn("BeetleQueenBody", null, TeamIndex.Monster);
            if (burning) boss.AddBuff(RoR2Content.Buffs.OnFire);
            return boss;
        }

        [Fact]
        public void FenrisKillsGrantTheirAchievements()
        {
            var captain = Game.Join("CaptainBody");
            // The airstrike's projectile is noted when it is fired, and its spawned copy kills Mithrix.
            var info = new FireProjectileInfo();
            new CallAirstrikeBase { projectilePrefab = new GameObject("CaptainProbeStrike") }.ModifyProjectile(ref info);
            var report = new DamageReport { attackerMaster = captain.master, attackerBody = captain.body, victimBody = Game.Spawn("BrotherHurtBody", null, TeamIndex.Monster),
                damageInfo = new DamageInfo { inflictor = new GameObject("CaptainProbeStrike(Clone)") } };
            // Only onDeathProcServer is raised here, not onCharacterDeathGlobal as Game.Kill does,
            // and the report carries the strike inflictor.
            GlobalEventManager.onDeathProcServer(report);

            var pyro = Game.Join("RailgunnerBody");
            // The pyro Railgunner's motor is left as spawned, while the kinetic one below is set
            // airborne and kills an unburned boss.
            Game.Kill(pyro.body, Boss(burning: true), boss: true);
            var kinetic = Game.Join("RailgunnerBody");
            kinetic.body.characterMotor.isGrounded = false;
            Game.Kill(kinetic.body, Boss(burning: false), boss: true);

            Assert.True(captain.Has("EvrotorFenrisCaptainAtlas"));
            Assert.True(pyro.Has("EvrotorFenrisRailPyro"));
            Assert.False(pyro.Has("EvrotorFenrisRailKinetic"));
            Assert.True(kinetic.Has("EvrotorFenrisRailKinetic"));
            Assert.False(kinetic.Has("EvrotorFenrisRailPyro"));
        }

        [Fact]
        public void FenrisNeedsABossTheRightSurvivorAndTheStrike()
        {
            var rail = Game.Join("RailgunnerBody");
            rail.body.characterMotor.isGrounded = false;
            // The Railgunner is airborne and the victim is burning, but the kill is not reported
            // as a boss kill, so nothing is expected.
            Game.Kill(rail.body, Boss(burning: true), boss: false);
            var commando = Game.Join("CommandoBody");
            commando.body.characterMotor.isGrounded = false;
            Game.Kill(commando.body, Boss(burning: true), boss: true);
            var captain = Game.Join("CaptainBody");
            // Captain kills Mithrix as a boss without the airstrike inflictor, which is also
            // expected to give nothing.
            Game.Kill(captain.body, Game.Spawn("BrotherHurtBody", null, TeamIndex.Monster), boss: true);
            Assert.Empty(AchievementManager.grants);
        }

        [Fact]
        public void ALegendaryChestGrantsTheSummerSurvivorsOnly()
        {
            var rail = Game.Join("RailgunnerBody");
            var fiend = Game.Join("VoidSurvivorBody");
            var commando = Game.Join("CommandoBody");
            // An ordinary Chest1 does not count; then GoldChest and its spawned "(Clone)" form
            // both count for the two Summer survivors.
            Game.OpenChest(rail, "Chest1");
            Assert.False(rail.Has("EvrotorSummerRailgunner"));
            Game.OpenChest(rail, "GoldChest");
            Game.OpenChest(fiend, "GoldChest(Clone)");
            Game.OpenChest(commando, "GoldChest");
            Assert.True(rail.Has("EvrotorSummerRailgunner"));
            Assert.True(fiend.Has("EvrotorSummerVoidFiend"));
            // Commando opens a GoldChest too but must receive no grant of any kind.
            Assert.DoesNotContain(AchievementManager.grants, g => g.StartsWith(commando.profile.name));
        }
    }
}
