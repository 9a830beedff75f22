/*
 * Tests the tweaks to Artificer and Mercenary content against the Game test harness. They check
 * swapped skill icons, the Absolute Zero unlock check and its new description, Mercenary effects
 * handed to the effect replacer, and the parry rules. Under those rules three perfect parries in a
 * row give a Concentrated buff, and a parry shortens or resets the Focused Strike cooldown. The
 * InState helper puts a state on a body's state machine and returns it. Each test then sets the
 * state's fields and calls its methods directly, in place of real input and timing.
 */
using ArtificerExtended.Unlocks;
using RoR2;
using Skillsmas.SkillStates.Merc;
using SkillsReturns.SkillStates.Merc.Parry;
using UnityEngine;
using WolfoQoL_Client.Skins;
using Xunit;

namespace ChallengingUnlocks.Tests
{
    public class TweakTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from a fresh
        /// Game.Start().
        /// </summary>
        public TweakTests() { Game.Start(); }

        /// <summary>
        /// Reuses the body's state machine or adds one, then enters the new state so its OnEnter
        /// runs. It returns the state so callers can set fields such as parryCount.
        /// </summary>
        static T InState<T>(CharacterBody body) where T : EntityStates.EntityState, new()
        {
            var machine = body.GetComponent<EntityStateMachine>() ?? body.gameObject.AddComponent<EntityStateMachine>();
            var state = new T();
            machine.SetState(state);
            return state;
        }

        [Fact]
        public void TheTwoListedSkillsGetTheEmbeddedIcons()
        {
            Assert.Equal(TextureWrapMode.Clamp, Game.SkillDefs["MAGE_SKILLSMAS_PRIMARY_WATER_NAME"].icon.texture.wrapMode);
            Assert.Equal(TextureWrapMode.Clamp, Game.SkillDefs["MAGE_SKILLSMAS_SPECIAL_WATER_NAME"].icon.texture.wrapMode);
            // The utility skill has no icon embedded for it and keeps Repeat, so only the two
            // listed skills are changed.
            Assert.Equal(TextureWrapMode.Repeat, Game.SkillDefs["MAGE_SKILLSMAS_UTILITY_WATER_NAME"].icon.texture.wrapMode);
        }

        [Fact]
        public void PolarVortexCountsAnIceKillOfAnyFinalBoss()
        {
            var check = new AbsoluteZeroUnlock();
            var mage = Game.Spawn("MageBody");
            var crab = Game.Spawn("VoidRaidCrabBody", null, TeamIndex.Monster);
            // Gives the crab an index one past the catalog and adds a prefab with a boss name at
            // that slot. The check then resolves the index to that name, and the finally block
            // removes the prefab again for later tests.
            crab.bodyIndex = (BodyIndex)BodyCatalog.bodyCount;
            BodyCatalog.bodyPrefabs.Add(new GameObject("VoidRaidCrabBody"));
            try
            {
                // An inflictor named as an ice wall pillar clone counts as an ice kill.
                check.ExecuteMithrixCheck(null, crab.healthComponent, new DamageInfo { attacker = mage.gameObject, inflictor = new GameObject("MageIcewallPillar(Clone)") });
                Assert.True(AbsoluteZeroUnlock.granted);
                // When the inflictor is the Mage itself, granted drops back to false, so the flag
                // reflects only the latest check.
                check.ExecuteMithrixCheck(null, crab.healthComponent, new DamageInfo { attacker = mage.gameObject, inflictor = mage.gameObject });
                Assert.False(AbsoluteZeroUnlock.granted);
            }
            finally { BodyCatalog.bodyPrefabs.RemoveAt(BodyCatalog.bodyPrefabs.Count - 1); }
            Assert.Equal(PolarVortexFix.NewDesc, Language.GetString(PolarVortexFix.DescToken));
        }

        [Fact]
        public void MercSkillEffectsAreHandedToTheEffectReplacer()
        {
            var merc = Game.Spawn("MercBody");
            // Clears earlier activations so only those from this state are compared, in order.
            EffectReplacer.activated.Clear();
            InState<BladeRollState>(merc);
            Assert.Equal(new[] { "Swirl@MercBody", "RollHit@MercBody" }, EffectReplacer.activated);
            var parry = InState<FireParry>(merc);
            // The start effect is swapped while OnEnter runs and put back after.
            Assert.Equal("MercExposeConsumeEffect", FireParry.startSeen.name);
            Assert.Equal("ParryStart", FireParry.startEffect.name);
            Assert.Contains("ParryImpact@MercBody", EffectReplacer.activated);
        }

        [Fact]
        public void ThreePerfectParriesGiveConcentratedWhichTheNextSkillHitSpends()
        {
            // The perfect parry hits for 20 times damage.
            Assert.Equal(20f, FireParry.perfectDamageCoefficient);
            var merc = Game.Spawn("MercBody");
            for (int i = 0; i < 3; i++)
            {
                var parry = InState<FireParry>(merc);
                // A parryCount of 1 marks the parry as perfect.
                parry.parryCount = 1;
                parry.FireAttackServer();
                Assert.Equal(0.65f, parry.immunity);
            }
            Assert.True(merc.HasBuff(FocusedStrikeTweaks.Concentrated));
            // Refreshing the visual effects must show the sure-proc effect while Concentrated is
            // held.
            merc.UpdateAllTemporaryVisualEffects();
            Assert.True(merc.sureProcEffect);
            var enemy = Game.Spawn("BeetleBody", null, TeamIndex.Monster);
            // A hit whose damage source is Secondary spends Concentrated and turns it into
            // SureProc.
            enemy.healthComponent.TakeDamage(new DamageInfo { attacker = merc.gameObject, damage = 1, damageType = new DamageTypeCombo { damageSource = DamageSource.Secondary } });
            Assert.False(merc.HasBuff(FocusedStrikeTweaks.Concentrated));
            Assert.True(merc.HasBuff(RoR2Content.Buffs.SureProc));
        }

        [Fact]
        public void AParryOfOnlyOwnDamageShortensFocusedStrikeAndAnEnemyHitResetsIt()
        {
            var merc = Game.Spawn("MercBody");
            var skill = merc.gameObject.AddComponent<GenericSkill>();
            skill.skillDef = Game.SkillDefs["MERC_SECONDARY_SKILLSRETURNS_PARRY_NAME"];
            foreach (var attacker in new[] { merc, Game.Spawn("BeetleBody", null, TeamIndex.Monster) })
            {
                skill.stock = 0;
                skill.rechargeStopwatch = 0;
                InState<PrepParry>(merc);
                // The parry buff is only held while the hit lands, so the damage counts as
                // parried.
                merc.AddBuff(FireParry.parryBuff);
                merc.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = 1 });
                merc.RemoveBuff(FireParry.parryBuff);
                var parry = InState<FireParry>(merc);
                parry.parryCount = 1;
                parry.FireAttackServer();
                parry.FixedUpdate();
                InState<PrepParry>(merc);
                // After the Mercenary's own hit, the charge stays at 0 and the recharge jumps to 5
                // seconds. After the Beetle's hit, the final assert expects a full charge back.
                if (attacker == merc) { Assert.Equal(0, skill.stock); Assert.Equal(5f, skill.rechargeStopwatch); }
            }
            Assert.Equal(1, skill.stock);
        }

        [Fact]
        public void OnAClientAFailedParryStartsTheResetLimitAgain()
        {
            var merc = Game.Spawn("MercBody");
            var skill = merc.gameObject.AddComponent<GenericSkill>();
            skill.skillDef = Game.SkillDefs["MERC_SECONDARY_SKILLSRETURNS_PARRY_NAME"];
            // Runs the parries as a client, and the finally block turns the server flag back on
            // for the other tests.
            UnityEngine.Networking.NetworkServer.active = false;
            try
            {
                // Three perfect parries, then a failed one (count 0), then a perfect one. The
                // test's name ties the failure to starting the reset limit again, and the last
                // parry must give the charge back.
                foreach (var count in new[] { 1, 1, 1, 0, 1 })
                {
                    skill.stock = 0;
                    var parry = InState<FireParry>(merc);
                    parry.parryCount = count;
                    parry.FixedUpdate();
                }
            }
            finally { UnityEngine.Networking.NetworkServer.active = true; }
            Assert.Equal(1, skill.stock);
        }

        [Fact]
        public void AnImperfectParryBreaksTheStreak()
        {
            var merc = Game.Spawn("MercBody");
            // Three perfect parries in all, but the 0 breaks the run, so no three come in a row.
            foreach (var count in new[] { 1, 1, 0, 1 })
            {
                var parry = InState<FireParry>(merc);
                parry.parryCount = count;
                parry.FireAttackServer();
            }
            Assert.False(merc.HasBuff(FocusedStrikeTweaks.Concentrated));
        }
    }
}
