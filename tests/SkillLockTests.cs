/*
 * Covers the skill unlocks. At load, each installed skill variant gets its achievement's
 * unlockable and icon, while skills of absent mods or with no family get no achievement. The
 * damage, kill, heal, airtime, drone and teleporter challenges grant their survivor only when
 * their thresholds are met. Catalogue setup trims and reorders skill families while keeping the
 * default on the same skill, and Mercenary's dash streak needs twenty prompt dashes.
 */
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace ChallengingUnlocks.Tests
{
    public class SkillLockTests
    {
        public SkillLockTests() { Game.Start(); }

        /// <summary>
        /// Returns the first skill family on the body prefab that holds a variant with the given
        /// name token. First throws if none matches.
        /// </summary>
        static SkillFamily FamilyOf(string body, string token) =>
            BodyCatalog.FindBodyPrefab(body).GetComponents<GenericSkill>().Select(g => g.skillFamily).First(f => f.variants.Any(v => v.skillDef.skillNameToken == token));

        /// <summary>
        /// Raises onServerDamageDealt directly with a hand-built report. With no victim given, a
        /// monster-team Beetle is spawned, and inflictor lets a test tag the hit's source.
        /// </summary>
        static void Hit(Player p, float damage, CharacterBody victim = null, GameObject inflictor = null)
        {
            victim = victim ?? Game.Spawn("BeetleBody", null, TeamIndex.Monster);
            GlobalEventManager.onServerDamageDealt?.Invoke(new DamageReport { attackerBody = p.body, attackerMaster = p.master, victimBody = victim,
                damageInfo = new DamageInfo { damage = damage, attacker = p.body.gameObject, inflictor = inflictor }, damageDealt = damage });
        }

        /// <summary>
        /// Names the scene, then fires both teleporter events with a null teleporter, so challenges
        /// that compare state at charge start and charge end see both.
        /// </summary>
        static void ChargeTeleporter(string scene)
        {
            SceneCatalog.mostRecentSceneDef = new SceneDef { cachedName = scene };
            TeleporterInteraction.onTeleporterBeginChargingGlobal?.Invoke(null);
            TeleporterInteraction.onTeleporterChargedGlobal?.Invoke(null);
        }

        [Fact]
        public void AtLoadEachInstalledSkillIsLockedByItsAchievementAndUnusedOnesAreHidden()
        {
            var variant = FamilyOf("CommandoBody", "COMMANDO_SKILLSMAS_HEAVYBULLETS_NAME").variants.First(v => v.skillDef.skillNameToken == "COMMANDO_SKILLSMAS_HEAVYBULLETS_NAME");
            var unlock = Plugin.Unlockables["EvrotorSkHeavyBullets"];
            Assert.Same(unlock, variant.unlockableDef);
            Assert.Same(variant.skillDef.icon, unlock.achievementIcon);
            Assert.Null(FamilyOf("CommandoBody", "COMMANDO_PRIMARY_NAME").variants[0].unlockableDef);
            // A skill of a mod that is not installed, or not in any family, has no achievement.
            Assert.Null(AchievementManager.GetAchievementDef("EvrotorSkCombatKnife"));
            Assert.Null(AchievementManager.GetAchievementDef("EvrotorSkZandatsu"));
        }

        [Fact]
        public void EachSkillChallengeGrantsItsSurvivor()
        {
            var commando = Game.Join("CommandoBody");
            // One 240-damage hit; the next test shows that 239 falls short.
            Hit(commando, 240f);
            var beam = new GameObject("FMJ");
            // Five hits whose inflictor object is named FMJ.
            for (int i = 0; i < 5; i++) Hit(commando, 1f, inflictor: beam);
            commando.body.characterMotor.isGrounded = false;
            // Commando is kept airborne for 751 fixed updates.
            for (int i = 0; i < 751; i++) RoR2Application.onFixedUpdate();
            var huntress = Game.Join("HuntressBody");
            // Three kills 0.1 seconds apart; the next test shows that kills 0.3 seconds apart do
            // not count.
            for (int i = 0; i < 3; i++) { Time.time += 0.1f; Game.Kill(huntress.body); }
            var mage = Game.Join("MageBody");
            mage.body.healthComponent.fullHealth = 3000f;
            mage.body.healthComponent.health = 1f;
            // Heals 2000 onto a Mage at 1 health out of 3000.
            mage.body.healthComponent.Heal(2000f);
            var rex = Game.Join("TreebotBody");
            var captain = Game.Join("CaptainBody");
            for (int i = 0; i < 4; i++)
            {
                // Each drone master is owned by Captain's master, giving Captain four drones.
                var drone = new GameObject("DroneMaster").AddComponent<CharacterMaster>();
                drone.minionOwnership.ownerMaster = captain.master;
                Game.Spawn("Drone1Body", drone);
            }
            // Drones are counted once a second.
            for (int i = 0; i < 51; i++) RoR2Application.onFixedUpdate();
            // Rex's health is left untouched between the two charge events here. The next test
            // lowers it in between, and Rex earns nothing.
            ChargeTeleporter("foggyswamp");

            Assert.True(commando.Has("EvrotorSkHeavyBullets"));
            Assert.True(commando.Has("EvrotorSkPhaseBeam"));
            Assert.True(commando.Has("EvrotorSkLiftOff"));
            Assert.True(huntress.Has("EvrotorSkTrackerGlaive"));
            Assert.True(mage.Has("EvrotorSkWaterBolt"));
            Assert.True(mage.Has("EvrotorSkCumulonimbus"));
            Assert.True(rex.Has("EvrotorSkStimulate"));
            Assert.True(captain.Has("EvrotorSkHelpingHand"));
        }

        [Fact]
        public void ConditionsHoldBackShortHitsSlowKillsHurtPlayersAndOtherSurvivors()
        {
            var commando = Game.Join("CommandoBody");
            var huntress = Game.Join("HuntressBody");
            var rex = Game.Join("TreebotBody");
            // This hit is one short of the 240 that grants. Huntress's large hit comes from the
            // wrong survivor, and her kills 0.3 seconds apart are too slow.
            Hit(commando, 239f);
            Hit(huntress, 10000f);
            for (int i = 0; i < 3; i++) { Time.time += 0.3f; Game.Kill(huntress.body); }
            TeleporterInteraction.onTeleporterBeginChargingGlobal?.Invoke(null);
            // Rex's health drops to 50 between charge start and charge end.
            rex.body.healthComponent.health = 50f;
            TeleporterInteraction.onTeleporterChargedGlobal?.Invoke(null);
            Assert.Empty(AchievementManager.grants);
        }

        [Fact]
        public void CataloguingTrimsAndReordersFamiliesKeepingTheDefault()
        {
            SkillFamily.Variant V(string t) => new SkillFamily.Variant { skillDef = Game.Skill(t) };
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            // The variants are A, HeavyBullets (the default, at index 1), ManualAim and RapidFire.
            // ManualAim is expected to be removed and RapidFire moved ahead of HeavyBullets, with
            // the default following HeavyBullets to index 2.
            family.variants = new[] { V("A"), V("COMMANDO_SKILLSMAS_HEAVYBULLETS_NAME"), V("HUNTRESS_SKILLSMAS_MANUALAIM_NAME"), V("COMMANDO_SKILLSMAS_RAPIDFIREWITHRELOAD_NAME") };
            family.defaultVariantIndex = 1;
            var frost = ScriptableObject.CreateInstance<SkillFamily>();
            // Wall is the default at index 0. Ice is expected to move to the front, so the default
            // follows Wall to index 1.
            frost.variants = new[] { V("MAGE_UTILITY_WALL_NAME"), V("MAGE_UTILITY_ICE_NAME") };
            var removedDefault = ScriptableObject.CreateInstance<SkillFamily>();
            // The default QuickGrapple is expected to be removed, leaving only B, so the default
            // falls back to 0.
            removedDefault.variants = new[] { V("B"), V("LOADER_SKILLSMAS_QUICKGRAPPLE_NAME") };
            removedDefault.defaultVariantIndex = 1;
            SkillCatalog.SetSkillFamilies(new[] { family, frost, removedDefault });

            Assert.Equal(new[] { "A", "COMMANDO_SKILLSMAS_RAPIDFIREWITHRELOAD_NAME", "COMMANDO_SKILLSMAS_HEAVYBULLETS_NAME" }, family.variants.Select(v => v.skillDef.skillNameToken));
            Assert.Equal(2u, family.defaultVariantIndex);
            Assert.Equal("MAGE_UTILITY_ICE_NAME", frost.variants[0].skillDef.skillNameToken);
            Assert.Equal(1u, frost.defaultVariantIndex);
            Assert.Equal(0u, removedDefault.defaultVariantIndex);
            // Restores the game's families so later tests see the normal catalogue.
            SkillCatalog.SetSkillFamilies(RoR2.ContentManagement.ContentManager.skillFamilies);
        }

        /// <summary>Dashes with Mercenary's default secondary, each the given seconds after its charge came back.</summary>
        static void Dash(Player merc, params float[] waits)
        {
            // Adds a SkillLocator and a secondary slot with Mercenary's default secondary only
            // when they are missing, so repeated calls keep one slot.
            var locator = merc.body.GetComponent<SkillLocator>() ?? merc.body.gameObject.AddComponent<SkillLocator>();
            locator.secondary = locator.secondary ?? merc.body.gameObject.AddComponent<GenericSkill>();
            locator.secondary.skillDef = locator.secondary.skillDef ?? Game.Skill("MERC_SECONDARY_NAME");
            foreach (var wait in waits)
            {
                // In each dash, stock 1 plus a fixed update marks the charge back, then the wait
                // passes. Stock 0 plus a fixed update marks the dash used, and 2 seconds pass
                // before the next charge.
                locator.secondary.stock = 1; RoR2Application.onFixedUpdate();
                Time.time += wait;
                locator.secondary.stock = 0; RoR2Application.onFixedUpdate();
                Time.time += 2f;
            }
        }

        [Fact]
        public void TwentyDashesEachAsSoonAsReadyGrantRiptideAndALateOneRestarts()
        {
            var merc = Game.Join("MercBody");
            // Nineteen prompt dashes, then one after 1 second is late and restarts the streak. The
            // 0.5-second dash after it starts a new count of 1, and 19 more bring it to 20.
            Dash(merc, Enumerable.Repeat(0.5f, 19).ToArray());
            Dash(merc, 1f);
            Dash(merc, 0.5f);
            Assert.False(merc.Has("EvrotorSkRiptide"));
            Dash(merc, Enumerable.Repeat(0.5f, 19).ToArray());
            Assert.True(merc.Has("EvrotorSkRiptide"));
        }
    }
}
