/*
 * Checks what plugin load leaves behind: unlockable and achievement definitions with their lookup
 * maps, Harmony patches on the revive path, language tokens, one content pack, skins locked behind
 * achievements, and the Anointed setting copied into the EnemiesReturns add-on. Game.Start runs in
 * the constructor, and xUnit builds a fresh instance for each test, so every test starts from it.
 */
using System;
using System.Linq;
using System.Reflection;
using EnemiesReturns;
using HarmonyLib;
using RoR2;
using Xunit;

namespace ChallengingUnlocks.Tests
{
    public class LoadTests
    {
        public LoadTests() { Game.Start(); }

        /// <summary>
        /// ApplyAnointedSetting is private and static on Plugin, so it is reached through
        /// reflection with no target and no arguments.
        /// </summary>
        static void ApplyAnointedSetting() => typeof(Plugin).GetMethod("ApplyAnointedSetting", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        [Fact]
        public void AwakeDefinesTheAchievementsThatPluginDefines()
        {
            foreach (var id in new[] { "EvrotorMechaFiendDecompile", "EvrotorNoirMerc", "EvrotorJudgementMerc", "EvrotorShackledAcrid", "EvrotorFreereinSeeker" })
            {
                // Each unlockable's name is its id prefixed with "Skins.Evrotor.", so
                // EvrotorNoirMerc becomes Skins.Evrotor.EvrotorNoirMerc.
                Assert.Equal("Skins.Evrotor." + id, Plugin.Unlockables[id].cachedName);
                Assert.NotNull(AchievementManager.GetAchievementDef(id));
            }
            Assert.Equal("EvrotorJudgementMerc", Plugin.SkinToAchievement["ORBITAL_SKIN_MALICE_NAME"]);
            Assert.Equal("MercBody", Plugin.NoirBodies["EvrotorNoirMerc"]);
        }

        [Fact]
        public void LoadAppliesThePatchesAndCopiesTheAnointedSetting()
        {
            // Awake ran with the add-on's setting on and ours off.
            Assert.False(EnemiesReturnsPlugin.EnableAnointedSkins.Value);
            var revive = Harmony.GetPatchInfo(AccessTools.Method(typeof(CharacterMaster), "RespawnExtraLifeHealAndRevive"));
            // Exactly one prefix from RevivedBodyKeep is registered under the plugin's own Harmony
            // id, so loading does not stack a second copy.
            Assert.Single(revive.Prefixes, p => p.PatchMethod.DeclaringType.Name == "RevivedBodyKeep" && p.owner == Plugin.Guid);
            Assert.Contains(revive.Postfixes, p => p.PatchMethod.DeclaringType.Name == "SeedSelfPatchHost");
            var healLock = Harmony.GetPatchInfo(AccessTools.Method(typeof(EquipmentSlot.HealAndReviveLock), "FixedUpdate"));
            Assert.Single(healLock.Prefixes);
            Assert.Equal("Mercenary: No Witnesses", Language.GetString("ACHIEVEMENT_EVROTORNOIRMERC_NAME"));
            // Exactly one loaded content pack carries as many unlockable definitions as
            // Plugin.Unlockables holds.
            Assert.Single(RoR2.ContentManagement.ContentManager.loadedContentPacks, p => p.unlockableDefs.Length == Plugin.Unlockables.Count);
        }

        [Fact]
        public void TheAnointedSettingFollowsOursAndSkipsAnAbsentAddOn()
        {
            try
            {
                Plugin.AnointedEnabled.Value = true;
                ApplyAnointedSetting();
                Assert.True(EnemiesReturnsPlugin.EnableAnointedSkins.Value);
                Plugin.AnointedEnabled.Value = false;
                var info = BepInEx.Bootstrap.Chainloader.PluginInfos[EnemiesReturnsPlugin.GUID];
                // With the add-on taken out of the chainloader, turning our setting off leaves the
                // add-on's value at true, so the copy is skipped. Once the add-on is put back, the
                // copy happens again.
                BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(EnemiesReturnsPlugin.GUID);
                ApplyAnointedSetting();
                Assert.True(EnemiesReturnsPlugin.EnableAnointedSkins.Value);
                BepInEx.Bootstrap.Chainloader.PluginInfos[EnemiesReturnsPlugin.GUID] = info;
                ApplyAnointedSetting();
                Assert.False(EnemiesReturnsPlugin.EnableAnointedSkins.Value);
            }
            finally { Plugin.AnointedEnabled.Value = false; ApplyAnointedSetting(); }
        }

        [Fact]
        public void AttachLocksListedSkinsWithTheirAchievementAndLeavesOthers()
        {
            var def = Plugin.Unlockables["EvrotorJudgementMerc"];
            // Both Orbital skins listed for EvrotorJudgementMerc share the one unlockable, while
            // the default Mercenary skin stays unlocked.
            Assert.Same(def, Game.Skins["ORBITAL_SKIN_HONOR_NAME"].unlockableDef);
            Assert.Same(def, Game.Skins["ORBITAL_SKIN_MALICE_NAME"].unlockableDef);
            Assert.Null(Game.Skins["SKIN_MERC_DEFAULT"].unlockableDef);
            // The first skin's icon is borrowed, for the unlockable and the achievement.
            Assert.Same(Game.Skins["ORBITAL_SKIN_HONOR_NAME"].icon, def.achievementIcon);
            Assert.Same(def.achievementIcon, AchievementManager.GetAchievementDef("EvrotorJudgementMerc").achievedIcon);
            Assert.Contains("As Mercenary, survive The Judgement.", def.getHowToUnlockString());
            Assert.Contains("Mercenary: Returned", def.getUnlockedString());
        }

        [Fact]
        public void LanguageServesOwnTokensOnlyWhereTheGameHasNone()
        {
            Assert.Equal("Bondrewd", Language.GetString("FROSTY_ANGRIER_SKIN_SKINDEF_NAME"));
            // A game string under the same token must win over the plugin's own text. It is
            // removed afterwards so later tests see the plugin's text again.
            Language.strings["ACHIEVEMENT_EVROTORNOIRREX_NAME"] = "Translated";
            try { Assert.Equal("Translated", Language.GetString("ACHIEVEMENT_EVROTORNOIRREX_NAME")); }
            finally { Language.strings.Remove("ACHIEVEMENT_EVROTORNOIRREX_NAME"); }
            // An unknown token comes back unchanged, the same as the plain game lookup.
            Assert.Equal("NO_SUCH_TOKEN", Language.GetString("NO_SUCH_TOKEN"));
        }
    }
}
