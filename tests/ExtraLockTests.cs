/*
 * Tests the extra unlocks: kills by an Engineer's turret, kills by the Executioner on victims
 * carrying given buffs, and a quick run of kills made in the air. The first test meets every
 * condition and expects each grant. The second test misses each one, through the default
 * difficulty, the wrong survivor or kill steps that are too far apart, and expects no grant at
 * all. The third test checks that the Rocket survivor keeps this plug-in's unlockable after
 * character select starts, and that a skin achievement is placed under its character's main-ending
 * achievement.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace ChallengingUnlocks.Tests
{
    public class ExtraLockTests
    {
        public ExtraLockTests() { Game.Start(); }

        /// <summary>
        /// The turret's master is owned by the Engineer's master, which is what links the turret's
        /// kills to the Engineer player.
        /// </summary>
        static CharacterBody Turret(Player engi)
        {
            var master = new GameObject("EngiTurretMaster").AddComponent<CharacterMaster>();
            master.minionOwnership.ownerMaster = engi.master;
            return Game.Spawn("EngiTurretBody", master);
        }

        /// <summary>
        /// Victims are monster-team bodies; a buff is added only when one is given, because a null
        /// BuffDef converts to false.
        /// </summary>
        static CharacterBody Victim(BuffDef buff = null, string name = "BeetleBody")
        {
            var v = Game.Spawn(name, null, TeamIndex.Monster);
            if (buff) v.AddBuff(buff);
            return v;
        }

        [Fact]
        public void EachExtraChallengeGrantsItsSurvivor()
        {
            var engi = Game.Join("EngiBody");
            var turret = Turret(engi);
            // Each of the 250 calls kills a new default beetle.
            for (int i = 0; i < 250; i++) Game.Kill(turret);
            // The difficulty is set to Hard before the Mithrix kill; the second test makes the
            // same kill at the default difficulty and expects nothing.
            Run.instance.selectedDifficulty = DifficultyIndex.Hard;
            Game.Kill(turret, Victim(name: "BrotherHurtBody"));
            var exe = Game.Join("Executioner2Body");
            var fear = BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex("BuffFear"));
            for (int i = 0; i < 10; i++) Game.Kill(exe.body, Victim(RoR2Content.Buffs.AffixBlue));
            for (int i = 0; i < 30; i++) Game.Kill(exe.body, Victim(fear));
            var rocket = Game.Join("CommandoBody");
            rocket.body.characterMotor.isGrounded = false;
            // Six airborne kills spaced 0.01 apart in fixed time span 0.05 in all; the second test
            // spaces them 0.05 apart (0.25 in all) and expects no grant. Time.fixedTime is static
            // and Game.Start does not reset it.
            for (int i = 0; i < 6; i++) { Time.fixedTime += 0.01f; Game.Kill(rocket.body); }

            Assert.True(engi.Has("EvrotorTF2Engineer"));
            Assert.True(engi.Has("EvrotorTF2EngineerMonsoon"));
            Assert.True(exe.Has("EvrotorExecutionerTaser"));
            Assert.True(exe.Has("EvrotorExecutionerConsecration"));
            Assert.True(rocket.Has("EvrotorRocketUnlock"));
        }

        [Fact]
        public void ExtraChallengesNeedTheirDifficultySurvivorAndBurst()
        {
            var engi = Game.Join("EngiBody");
            Game.Kill(Turret(engi), Victim(name: "BrotherHurtBody"));
            var commando = Game.Join("CommandoBody");
            // The same ten Overloading-buffed kills as in the first test, made by Commando, are
            // expected to grant nothing.
            for (int i = 0; i < 10; i++) Game.Kill(commando.body, Victim(RoR2Content.Buffs.AffixBlue));
            commando.body.characterMotor.isGrounded = false;
            for (int i = 0; i < 6; i++) { Time.fixedTime += 0.05f; Game.Kill(commando.body); }
            Assert.Empty(AchievementManager.grants);
        }

        [Fact]
        public void RocketKeepsOurUnlockAndSkinsGoUnderTheirCharactersUnlock()
        {
            var rocket = SurvivorCatalog.survivorDefs.First(s => s.bodyPrefab.name == "RocketSurvivorBody");
            // The Rocket survivor starts with this plug-in's unlockable; it is then overwritten
            // with another mod's unlockable, and adding a CharacterSelectController is expected to
            // put the plug-in's back.
            Assert.Same(Plugin.Unlockables["EvrotorRocketUnlock"], rocket.unlockableDef);
            rocket.unlockableDef = new UnlockableDef { cachedName = "Characters.Rocket" };
            new GameObject("CharacterSelect").AddComponent<CharacterSelectController>();
            Assert.Same(Plugin.Unlockables["EvrotorRocketUnlock"], rocket.unlockableDef);

            var noirCaptain = AchievementManager.GetAchievementDef("EvrotorNoirCaptain");
            // The Captain skin achievement is linked both ways: its prerequisite is
            // CompleteMainEnding, and it is listed among that achievement's children.
            Assert.Equal("CompleteMainEnding", noirCaptain.prerequisiteAchievementIdentifier);
            Assert.Contains("EvrotorNoirCaptain", AchievementManager.GetAchievementDef("CompleteMainEnding").childAchievementIdentifiers);
            // Another survivor's skin achievement is left where it was.
            Assert.Null(AchievementManager.GetAchievementDef("EvrotorNoirBandit").prerequisiteAchievementIdentifier);
        }
    }
}
