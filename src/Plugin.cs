/*
 * Ties cosmetic skins to challenge achievements and adjusts skill lists while the game loads.
 * Awake binds the config, copies the Anointed setting into the other add-on, and fills the static
 * dictionaries through Define and its two wrappers. It then runs the helper classes' Define and
 * Init calls and queues work for RoR2Application.onLoad. At load, AttachToSkins matches each
 * catalogued skin's name token against SkinToAchievement, assigns the unlockable, borrows the skin
 * icon and installs unlock-text delegates. The achievement classes subscribe to static events only
 * while their required body is in play. A Harmony prefix trims and reorders skill families before
 * they are catalogued, keeping each family's default, and SwapIcons replaces two skill icons with
 * embedded images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.Utils;
using RoR2;
using RoR2.Achievements;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks
{
    /// <summary>
    /// Every player must run this exact version. The enemies add-on is a hard dependency; the soft
    /// ones are only ordered to load first when they are present.
    /// </summary>
    [BepInPlugin(Plugin.Guid, "Challenging Unlocks", "1.9.5")]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInDependency("com.Viliger.EnemiesReturns", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Wolfo.WolfoQoL_Client", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.themysticsword.skillsmas", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.Forced_Reassembly.SkillsReturns", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.Borbo.ArtificerExtended", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the Harmony instance created in Awake, so every patch applied here shares
        /// this id.
        /// </summary>
        public const string Guid = "evrotor.challengingunlocks";
        internal static ManualLogSource Log;
        /// <summary>
        /// Read by ApplyAnointedSetting during Awake, so it has to be bound before that call.
        /// </summary>
        internal static ConfigEntry<bool> AnointedEnabled;
        internal static event Action<CharacterMaster> OnSeedRevive;
        internal static event Action OnVoidRunComplete;
        /// <summary>
        /// The null checks make raising with no subscribers a no-op; each subscribed achievement
        /// instance receives every raise.
        /// </summary>
        internal static void RaiseSeedRevive(CharacterMaster m) { if (OnSeedRevive != null) OnSeedRevive(m); }
        internal static void RaiseVoidRunComplete() { if (OnVoidRunComplete != null) OnVoidRunComplete(); }
        /// <summary>
        /// Keyed by achievement id. Each def's cachedName is "Skins.Evrotor." plus the id, which
        /// matches the reward string in the RegisterAchievement attributes below.
        /// </summary>
        internal static readonly Dictionary<string, UnlockableDef> Unlockables = new Dictionary<string, UnlockableDef>();
        /// <summary>
        /// Maps a skin name token to an achievement id. Several tokens may share one id (the
        /// Mercenary Judgement entry passes two), and a later Define with the same token replaces
        /// the earlier id.
        /// </summary>
        internal static readonly Dictionary<string, string> SkinToAchievement = new Dictionary<string, string>();
        /// <summary>
        /// Holds achievement names and descriptions keyed by the token names that Define builds.
        /// AttachToSkins rebuilds the same token names to read them back.
        /// </summary>
        internal static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        /// <summary>
        /// Maps an achievement id to the body name its challenge applies to; the next two maps work
        /// the same way for the Void-run and Noir challenges.
        /// </summary>
        internal static readonly Dictionary<string, string> JudgementBodies = new Dictionary<string, string>();
        internal static readonly Dictionary<string, string> VoidRunBodies = new Dictionary<string, string>();
        internal static readonly Dictionary<string, string> NoirBodies = new Dictionary<string, string>();

        /// <summary>
        /// Creates one UnlockableDef per id and records its texts. With no skin tokens, as with the
        /// three Fenris entries, nameToken is set from no token and nothing goes into
        /// SkinToAchievement, so AttachToSkins links no skin to that id. It still gets unlock-text
        /// delegates, though, because that loop covers every Unlockables entry. Calling Define
        /// twice with one id replaces the def and both texts.
        /// </summary>
        internal static void Define(string id, string name, string desc, params string[] skinTokens)
        {
            var def = ScriptableObject.CreateInstance<UnlockableDef>();
            def.cachedName = "Skins.Evrotor." + id;
            def.nameToken = skinTokens.Length == 0 ? "" : skinTokens[0];
            Unlockables[id] = def;
            foreach (var token in skinTokens) SkinToAchievement[token] = id;

            // For example, "EvrotorNoirMerc" gives the tokens "ACHIEVEMENT_EVROTORNOIRMERC_NAME"
            // and "ACHIEVEMENT_EVROTORNOIRMERC_DESCRIPTION".
            string root = id.ToUpperInvariant();
            Tokens["ACHIEVEMENT_" + root + "_NAME"] = name;
            Tokens["ACHIEVEMENT_" + root + "_DESCRIPTION"] = desc;
        }

        void Awake()
        {
            // Set first so every step below, including the catch blocks, can log.
            Log = Logger;
            AnointedEnabled = Config.Bind("EnemiesReturns", "Enable Anointed Skins", false,
                "EnemiesReturns' generated Anointed skins. Off by default. This mod controls EnemiesReturns' own Anointed setting, so change it here.");
            ApplyAnointedSetting();
            // Each id passed here has to equal an id in a RegisterAchievement attribute, so the
            // achievement and the unlockable refer to the same def.
            Define("EvrotorMechaFiendDecompile", "「V??oid Fiend』: Leaked Memory", "As 「V??oid Fiend』, accept the offering of the Collective.", "KRONONCONPSIRATOR_SKIN_MECHAFIENDSKINDEF_NAME");
            Define("EvrotorZenithFalseSon", "False Son: Zenith", "As False Son, survive The Judgement.", "CRAZYHAMSTER_SKIN_ZENITH_NAME");
            // Body maps are filled after Define; the id is the key shared with Unlockables.
            JudgementBodies["EvrotorZenithFalseSon"] = "FalseSonBody";
            Define("EvrotorBiomassFalseSon", "False Son: Second Bloom", "As False Son, return from death with a Seed of Life.", "ORBITAL_SKIN_FALSESON_NAME");
            Define("EvrotorShackledAcrid", "Acrid: Shackled", "As Acrid, defeat Voidling and escape the Planetarium.", "ORBITAL_SKIN_SHACKLED_NAME");
            VoidRunBodies["EvrotorShackledAcrid"] = "CrocoBody";
            Define("EvrotorLunarVoidRex", "REX: Lunar Void", "As REX, defeat Voidling and escape the Planetarium.", "HILLIURN_SKIN_LUNARVOID_REX_SKIN_NAME");
            VoidRunBodies["EvrotorLunarVoidRex"] = "TreebotBody";
            Define("EvrotorBondrewdCaptain", "Captain: Made in Abyss", "As Captain, defeat Voidling and escape the Planetarium.", "FROSTY_ANGRIER_SKIN_SKINDEF_NAME");
            VoidRunBodies["EvrotorBondrewdCaptain"] = "CaptainBody";

            // Each DefineNoir call gives the survivor's display name, body name, title, challenge
            // text and skin token, in that order.
            DefineNoir("EvrotorNoirBandit", "Bandit", "Bandit2Body", "Hidden in Plain Sight", "open 3 Cloaked Chests in a single run.", "BIGBADPIGEON_SKIN_NOIRBANDIT_NAME");
            DefineNoir("EvrotorNoirCommando", "Commando", "CommandoBody", "The Scoop", "open the Timed Security Chest.", "BIGBADPIGEON_SKIN_NOIRCOMMANDO_NAME");
            DefineNoir("EvrotorNoirEngi", "Engineer", "EngiBody", "Surveillance", "use a Radar Scanner on 3 different stages in a single run.", "BIGBADPIGEON_SKIN_NOIRENGI_NAME");
            DefineNoir("EvrotorNoirRex", "REX", "TreebotBody", "Stakeout", "ping 30 enemies in a single run.", "BIGBADPIGEON_SKIN_NOIRREX_NAME");
            DefineNoir("EvrotorNoirHuntress", "Huntress", "HuntressBody", "On the Trail", "activate 3 Newt Altars in a single run.", "BIGBADPIGEON_SKIN_NOIRHUNTRESS_NAME");
            DefineNoir("EvrotorNoirCaptain", "Captain", "CaptainBody", "The Family", "have 5 allies alive at once.", "BIGBADPIGEON_SKIN_NOIRCAPTAIN_NAME");
            DefineNoir("EvrotorNoirLoader", "Loader", "LoaderBody", "Protection Detail", "finish a teleporter event without an ally dying.", "BIGBADPIGEON_SKIN_NOIRLOADER_NAME");
            DefineNoir("EvrotorNoirMage", "Artificer", "MageBody", "Infiltration", "visit 2 hidden realms in a single run (any realm, including DLC ones).", "BIGBADPIGEON_SKIN_NOIRMAGE_NAME");
            DefineNoir("EvrotorNoirVoidfiend", "「V??oid Fiend』", "VoidSurvivorBody", "Unmasked", "stay corrupted for 60 seconds straight.", "BIGBADPIGEON_SKIN_NOIRVOIDFIEND_NAME");
            DefineNoir("EvrotorNoirMerc", "Mercenary", "MercBody", "No Witnesses", "kill 20 enemies within 5 seconds.", "BIGBADPIGEON_SKIN_NOIRMERC_NAME");
            DefineNoir("EvrotorNoirDrifter", "Drifter", "DrifterBody", "Sticky Fingers", "scrap 10 items in a single run.", "BIGBADPIGEON_SKIN_NOIRDRIFTER_NAME");
            DefineNoir("EvrotorNoirDronetech", "Operator", "DroneTechBody", "Stolen Clearance", "buy or repair 5 drones in a single run.", "BIGBADPIGEON_SKIN_NOIRDRONETECH_NAME");
            DefineNoir("EvrotorNoirToolbot", "MUL-T", "ToolbotBody", "Paper Trail", "open 3 Rusted Lockboxes in a single run.", "BIGBADPIGEON_SKIN_NOIRTOOLBOT_NAME");
            DefineNoir("EvrotorNoirSeeker", "Seeker", "SeekerBody", "Second Sight", "use a Lunar Seer in the Bazaar Between Time.", "BIGBADPIGEON_SKIN_NOIRSEEKER_NAME");
            DefineNoir("EvrotorNoirRailgunner", "Railgunner", "RailgunnerBody", "Long Lens", "kill a boss from over 100m away.", "BIGBADPIGEON_SKIN_NOIRRAILGUNNER_NAME");
            DefineNoir("EvrotorNoirFalseson", "False Son", "FalseSonBody", "Examine the Evidence", "inspect 25 different items.", "BIGBADPIGEON_SKIN_NOIRFALSESON_NAME");
            DefineNoir("EvrotorNoirAcrid", "Acrid", "CrocoBody", "Cold Case", "defeat the final boss after earning 8 karma.", "BIGBADPIGEON_SKIN_NOIRACRID_NAME");
            DefineNoir("EvrotorNoirChef", "CHEF", "ChefBody", "Secret Recipe", "cook 3 meals in a single run.", "BIGBADPIGEON_SKIN_NOIRCHEF_NAME");
            // These three pass no skin token, so no skin is locked through SkinToAchievement for
            // them.
            Define("EvrotorFenrisCaptainAtlas", "Captain: Fire for Effect", "As Captain, kill Mithrix with an orbital strike.");
            Define("EvrotorFenrisRailPyro", "Railgunner: Trial by Fire", "As Railgunner, kill a boss that is burning.");
            Define("EvrotorFenrisRailKinetic", "Railgunner: Kinetic Impact", "As Railgunner, kill a boss while airborne.");
            Define("EvrotorSummerRailgunner", "Railgunner: Beach Day", "As Railgunner, open a Legendary Chest.", "BIGBADPIGEON_SKIN_SUMMERRAILGUNNER_NAME");
            Define("EvrotorSummerVoidFiend", "「V??oid Fiend』: Beach Day", "As 「V??oid Fiend』, open a Legendary Chest.", "BIGBADPIGEON_SKIN_SUMMERVOIDFIEND_NAME");
            Define("EvrotorSolusRailgunnerPurge", "Railgunner: Purge", "As Railgunner, reject the offering of the Collective.", "KRONONCONSPIRATOR_SKIN_SOLUSGUNNER_NAME");
            Define("EvrotorSteelConvictionCaptain", "Captain: Steel Conviction", "As Captain, defeat the Alloy Worship Unit.", "SHEPD_SKIN_TANIKSCAPTIAN_NAME");
            Define("EvrotorFreereinSeeker", "Seeker: Season's Greedings", "As Seeker, open 3 Legendary Chests in a single run.", "SHEP_SKIN_FESTIVESEEKER_NAME");
            Define("EvrotorAdornedFalseSon", "False Son: Memento Mori", "As False Son, defeat what lies beyond the door of Soulbound Threshold.", "ORBITAL_SKIN_ADORNED_NAME");
            Define("EvrotorMimikyuDrifter", "Drifter: Memento Mori", "As Drifter, defeat what lies beyond the door of Soulbound Threshold.", "CRAZYHAMSTER_SKIN_MIMIKYUSKIN_NAME");
            DefineJudgement("EvrotorJudgementCommando", "Commando", "CommandoBody", "ORBITAL_SKIN_MKII_NAME");
            DefineJudgement("EvrotorJudgementHuntress", "Huntress", "HuntressBody", "ORBITAL_SKIN_URBAN_NAME");
            DefineJudgement("EvrotorJudgementAcrid", "Acrid", "CrocoBody", "ORBITAL_SKIN_CHIMAERA_NAME");
            DefineJudgement("EvrotorJudgementLoader", "Loader", "LoaderBody", "ORBITAL_SKIN_REFURBISHED_NAME");
            DefineJudgement("EvrotorJudgementEngi", "Engineer", "EngiBody", "ORBITAL_SKIN_CHRONTECH_NAME");
            DefineJudgement("EvrotorJudgementMerc", "Mercenary", "MercBody", "ORBITAL_SKIN_HONOR_NAME", "ORBITAL_SKIN_MALICE_NAME");
            DefineJudgement("EvrotorJudgementBandit", "Bandit", "Bandit2Body", "ORBITAL_SKIN_INFAMY_NAME");
            DefineJudgement("EvrotorJudgementArtificer", "Artificer", "MageBody", "ORBITAL_SKIN_AMBER_NAME");
            DefineJudgement("EvrotorJudgementDrifter", "Drifter", "DrifterBody", "ORBITAL_SKIN_VAGABOND_NAME");

            // Every Define call in this group runs before any Init call in the next group.
            ExtraLocks.Define();
            Dotflare.Define();
            SkillLocks.Define();

            VoidRunTracker.Init();
            ExtraLocks.Init();
            Dotflare.Init();
            ParentOrder.Init();
            Noir.Init();
            CorruptTracker.Init();
            FenrisLocks.Init();
            SkillLocks.Init();
            Summer.Init();

            // Adds a new ContentProvider each time the content manager collects its providers.
            ContentManager.collectContentPackProviders += add => add(new ContentProvider());
            // onLoad fires after the game's own skills and achievements are
            // catalogued, so each mod's defs exist by the time we go looking.
            RoR2Application.onLoad += AttachToSkins;

            // This one instance is passed to the onLoad installers below, so all patches share the
            // Guid.
            var harmony = new Harmony(Guid);
            // Patched on its own inside a try, so a failure only logs a warning and the rest of
            // Awake still runs.
            try { harmony.CreateClassProcessor(typeof(RevivedBodyKeep)).Patch(); }
            catch (Exception e) { Log.LogWarning("Revived-body unlock fix skipped: " + e.Message); }

            SafeGrant.Init(Config);
            // Other mods may register their content before onLoad; check again then.
            RoR2Application.onLoad += DotflareDisable.Recheck;
            // onLoad invokes its handlers in the order they were added, so AttachToSkins, added
            // earlier, runs before each of these.
            RoR2Application.onLoad += DullerCapeKeeper.Install;
            // The three calls share one try, so an exception in ApplyScenes also skips SwapIcons
            // and Attach.
            RoR2Application.onLoad += () => { try { SkillLocks.ApplyScenes(); SkillTweaks.SwapIcons(); SkillLocks.Attach(); }   // after every skill mod's skin defs exist
                                       catch (Exception e) { Log.LogError(e); } };
            RoR2Application.onLoad += () => { PolarVortexFix.Install(harmony); };
            RoR2Application.onLoad += () => { MercSkillColors.Install(harmony); };
            RoR2Application.onLoad += () => { FocusedStrikeTweaks.Install(harmony); };

            // Patches every type in this assembly that carries a HarmonyPatch attribute,
            // SkillTweaks included. Each type is patched separately, so one failing class does not
            // stop the others.
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                // With inherit set to false, only attributes declared directly on the type count.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.LogError("Couldn't apply " + type.Name + ": " + e.Message); }
            }

            // The nested type is found by name through reflection. When it is absent, the Seed of
            // Life patches are skipped and a warning is logged.
            var healLock = AccessTools.Inner(typeof(EquipmentSlot), "HealAndReviveLock");
            if (healLock != null)
                harmony.Patch(
                    AccessTools.Method(healLock, "FixedUpdate"),
                    prefix: new HarmonyMethod(typeof(SeedPatches), "LockPrefix"),
                    postfix: new HarmonyMethod(typeof(SeedPatches), "LockPostfix"));
            else
                Log.LogWarning("Couldn't find HealAndReviveLock; ally Seed of Life revives won't count.");
        }

        /// <summary>
        /// For example, ("EvrotorNoirMerc", "Mercenary", …, "No Witnesses", "kill 20 enemies within
        /// 5 seconds.") produces the name "Mercenary: No Witnesses" and the description "As
        /// Mercenary, kill 20 enemies within 5 seconds.".
        /// </summary>
        private static void DefineNoir(string id, string survivor, string body, string title, string desc, string skin)
        {
            Define(id, survivor + ": " + title, "As " + survivor + ", " + desc, skin);
            NoirBodies[id] = body;
        }

        // Changed in place before catalog init, so the game generates its own
        // Anointed skins.
        private static void ApplyAnointedSetting()
        {
            try
            {
                PluginInfo info;
                // Returns quietly when the other add-on is not loaded or has no instance.
                if (!Chainloader.PluginInfos.TryGetValue("com.Viliger.EnemiesReturns", out info) || info.Instance == null)
                    return;

                // Matches on the key name in any section, so every entry called "Enable Anointed
                // Skins" is set.
                foreach (var def in info.Instance.Config.Keys)
                {
                    if (def.Key != "Enable Anointed Skins") continue;
                    // The as-cast gives null for an entry that is not a bool, and such an entry is
                    // skipped.
                    var entry = info.Instance.Config[def] as ConfigEntry<bool>;
                    // Writes and logs only when the values differ, so a matching setting leaves
                    // the other config untouched.
                    if (entry != null && entry.Value != AnointedEnabled.Value)
                    {
                        entry.Value = AnointedEnabled.Value;
                        Log.LogInfo("EnemiesReturns Anointed skins " + (AnointedEnabled.Value ? "enabled." : "disabled."));
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure here is logged as a warning, and Awake carries on with the setting
                // unchanged.
                Log.LogWarning("Couldn't change the Anointed skins setting: " + e.Message);
            }
        }

        /// <summary>
        /// For example, ("EvrotorJudgementCommando", "Commando", …) produces "Commando: Returned"
        /// and "As Commando, survive The Judgement.".
        /// </summary>
        private static void DefineJudgement(string id, string survivor, string body, params string[] skins)
        {
            Define(id, survivor + ": Returned", "As " + survivor + ", survive The Judgement.", skins);
            JudgementBodies[id] = body;
        }

        // Hook our achievements onto the matching skins and use the skin art
        // for the achievement icon.
        private static void AttachToSkins()
        {
            // Checked once before the loop, because the rename below depends on it.
            bool wolfoQol = Chainloader.PluginInfos.ContainsKey("Wolfo.WolfoQoL_Client");
            int count = 0;

            // Walks every body's skins. A skin whose token is not in SkinToAchievement is left as
            // it is.
            for (var i = 0; i < BodyCatalog.bodyCount; i++)
            {
                var skins = BodyCatalog.GetBodySkins((BodyIndex)i);
                if (skins == null) continue;

                foreach (var skin in skins)
                {
                    if (skin == null || skin.nameToken == null) continue;
                    string achievement;
                    if (!SkinToAchievement.TryGetValue(skin.nameToken, out achievement)) continue;
                    // Assigning the unlockable locks the skin. Skins that share an achievement,
                    // such as Mercenary's two, get the same def.
                    var def = skin.unlockableDef = Unlockables[achievement];

                    // With WolfoQoL installed, give the Malice skin a distinct name.
                    if (skin.nameToken == "ORBITAL_SKIN_MALICE_NAME" && wolfoQol
                        && !skin.name.EndsWith("Red"))
                        skin.name += "Red";

                    // Only the first matching skin with an icon sets it; later skins for the same
                    // def find it already set.
                    if (def.achievementIcon == null && skin.icon != null)
                    {
                        def.achievementIcon = skin.icon;

                        // AchievementManager copies the icon out of the
                        // achievement def when the profile loads, before this runs.
                        var achievementDef = AchievementManager.GetAchievementDef(achievement);
                        // GetAchievementDef returns null when no achievement with this id is
                        // registered, and then only the unlockable's icon changes.
                        if (achievementDef != null) achievementDef.SetAchievedIcon(skin.icon);
                    }
                    // Counts skins, not achievements, so Mercenary's two skins add two to the
                    // logged total.
                    count++;
                }
            }

            // The unlock messages read the resolved tokens on demand.
            foreach (var entry in Unlockables)
            {
                // Rebuilds the same token names that Define wrote into Tokens.
                var root = entry.Key.ToUpperInvariant();
                string nameTok = "ACHIEVEMENT_" + root + "_NAME";
                string descTok = "ACHIEVEMENT_" + root + "_DESCRIPTION";
                var def = entry.Value;
                // Each delegate captures the locals of its own loop pass, so every def reads its
                // own tokens. The strings are resolved each time the delegate is called, which
                // means the current language applies.
                def.getHowToUnlockString = delegate {
                    return Language.GetStringFormatted("UNLOCK_VIA_ACHIEVEMENT_FORMAT", Language.GetString(nameTok), Language.GetString(descTok));
                };
                def.getUnlockedString = delegate {
                    return Language.GetStringFormatted("UNLOCKED_FORMAT", Language.GetString(nameTok), Language.GetString(descTok));
                };
            }

            // There is no try in this method, so an exception in the loops above also skips these
            // follow-up calls.
            Log.LogInfo("Locked " + count + " skins behind achievements.");
            FenrisLocks.Attach();
            ExtraLocks.Attach();
            Summer.DetectTropics();
            Dotflare.DetectStages();
            DotflareFix.Apply();
        }
    }

    // Counts this profile's own kills as the game records them.
    [RegisterAchievement("EvrotorSteelConvictionCaptain", "Skins.Evrotor.EvrotorSteelConvictionCaptain", "CompleteMainEnding", 5u)]
    public class SteelCaptainAchievement : BaseAchievement
    {
        /// <summary>
        /// Carries a profile and the stat changes just recorded for it.
        /// </summary>
        internal static event Action<UserProfile, RoR2.Stats.StatSheet> OnStatDelta;
        internal static void RaiseDelta(UserProfile p, RoR2.Stats.StatSheet d) { if (OnStatDelta != null) OnStatDelta(p, d); }

        protected override BodyIndex LookUpRequiredBodyIndex() { return BodyCatalog.FindBodyIndex("CaptainBody"); }
        protected override void OnBodyRequirementMet() { base.OnBodyRequirementMet(); OnStatDelta += Handle; }
        protected override void OnBodyRequirementBroken() { OnStatDelta -= Handle; base.OnBodyRequirementBroken(); }

        private void Handle(UserProfile profile, RoR2.Stats.StatSheet delta)
        {
            try
            {
                // Every subscribed instance receives every profile's deltas. Comparing against
                // userProfile keeps another local player's kills from counting here.
                if (profile != userProfile || delta == null) return;
                // Finds the per-body kills stat for the boss body. The result is null when no such
                // stat exists, and then nothing is granted.
                var kills = RoR2.Stats.PerBodyStatDef.killsAgainst.FindStatDef("SuperRoboBallBossBody");
                // Any positive value in this delta means at least one kill was just recorded.
                if (kills != null && delta.GetStatValueAsDouble(kills) > 0) Grant();
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    /// <summary>
    /// Has no client-side logic of its own; FenrisServer is given as the server tracker type, with
    /// no prerequisite.
    /// </summary>
    [RegisterAchievement("EvrotorFenrisRailPyro", "Skins.Evrotor.EvrotorFenrisRailPyro", null, 5u, typeof(FenrisServer))]
    public class RailPyroAchievement : ServerTrackedAchievement { }

    /// <summary>
    /// The base class tracks the win condition. This subclass only fixes the required body to
    /// MageBody, and KarmaServer gives the attribute a named server tracker type derived from the
    /// base server logic.
    /// </summary>
    [RegisterAchievement("EvrotorDfLunarDevotee", "Skins.Evrotor.EvrotorDfLunarDevotee", null, 5u, typeof(DfLunarDevoteeAchievement.KarmaServer))]
    public class DfLunarDevoteeAchievement : BasePerSurvivorBeatBrotherMaxKarmaAchievement
    {
        protected override BodyIndex LookUpRequiredBodyIndex() { return BodyCatalog.FindBodyIndex("MageBody"); }
        protected class KarmaServer : BasePerSurvivorBeatBrotherMaxKarmaAchievement.BasePerSurvivorBeatBrotherMaxKarmaServerAchievement { }
    }

    /// <summary>
    /// As a prefix, it edits the families before SetSkillFamilies stores them, so the catalog only
    /// ever sees the edited lists.
    /// </summary>
    [HarmonyPatch(typeof(RoR2.Skills.SkillCatalog), "SetSkillFamilies")]
    internal static class SkillTweaks
    {
        /// <summary>
        /// Any variant whose skill name token is in this set is dropped from whichever family holds
        /// it.
        /// </summary>
        internal static readonly HashSet<string> Removed = new HashSet<string>
        {
            "HUNTRESS_SKILLSMAS_MANUALAIM_NAME",
            "CAPTAIN_SKILLSMAS_REUSEABLEBEACON_NAME",
            "BANDIT2_SKILLSMAS_CHAINKILLBUFF_NAME",
            "BANDIT2_SKILLSMAS_SUPERBLEEDBARRAGE_NAME",
            "LOADER_SKILLSMAS_QUICKGRAPPLE_NAME",
            "LOADER_SKILLSMAS_STOPBARRIERDECAY_NAME",
        };

        /// <summary>
        /// Maps a skill name token to an embedded resource name, which Load passes to
        /// GetManifestResourceStream exactly as written.
        /// </summary>
        private static readonly Dictionary<string, string> Icons = new Dictionary<string, string>
        {
            { "MAGE_SKILLSMAS_PRIMARY_WATER_NAME", "WaterBolt.png" },
            { "MAGE_SKILLSMAS_SPECIAL_WATER_NAME", "CrashingWave.png" },
        };

        /// <summary>
        /// Edits a copy of each family's variant list and writes it back only when a skill was
        /// removed or moved.
        /// </summary>
        static void Prefix(RoR2.Skills.SkillFamily[] newSkillFamilies)
        {
            try
            {
                if (newSkillFamilies == null) return;
                foreach (var family in newSkillFamilies)
                {
                    if (family == null || family.variants == null) continue;
                    var variants = new List<RoR2.Skills.SkillFamily.Variant>(family.variants);
                    // Remember the default skill before the indices shift underneath it.
                    var defaultDef = family.defaultVariantIndex >= variants.Count ? null : variants[(int)family.defaultVariantIndex].skillDef;

                    // RemoveAll returns the number removed, so a nonzero value here is what marks
                    // the family as changed.
                    int before = variants.RemoveAll(v => v.skillDef != null && Removed.Contains(v.skillDef.skillNameToken));

                    // Place Rapid Fire With Reload right before Heavy Bullets.
                    int rapid = variants.FindIndex(v => v.skillDef != null && v.skillDef.skillNameToken == "COMMANDO_SKILLSMAS_RAPIDFIREWITHRELOAD_NAME");
                    // FindIndex returns -1 when a skill is missing.
                    int heavy = variants.FindIndex(v => v.skillDef != null && v.skillDef.skillNameToken == "COMMANDO_SKILLSMAS_HEAVYBULLETS_NAME");
                    bool moved = false;
                    // Moves only when both are found and Rapid Fire comes after Heavy Bullets. For
                    // example, [A, Heavy, B, Rapid] gives rapid 3 and heavy 1, and the list
                    // becomes [A, Rapid, Heavy, B]. Removing at the later index first leaves
                    // heavy's index valid for the insert.
                    if (rapid > heavy && heavy >= 0)
                    {
                        var skill = variants[rapid];
                        variants.RemoveAt(rapid);
                        variants.Insert(heavy, skill);
                        moved = true;
                    }

                    // Move the Frost utility to the front of the list.
                    int frost = variants.FindIndex(v => v.skillDef != null && v.skillDef.skillNameToken == "MAGE_UTILITY_ICE_NAME");
                    // Testing for greater than zero skips both the not-found case (-1) and the
                    // case where Frost is already first (0).
                    if (frost > 0)
                    {
                        var skill = variants[frost];
                        variants.RemoveAt(frost);
                        variants.Insert(0, skill);
                        moved = true;
                    }

                    if (before > 0 || moved)
                    {
                        family.variants = variants.ToArray();
                        // The default is found again by reference. In the example above, a default
                        // on Heavy moves from 1 to 2. If the default was removed, FindIndex gives
                        // -1 and Math.Max clamps it to 0; an out-of-range original index also ends
                        // at 0.
                        int keep = defaultDef != null ? variants.FindIndex(v => v.skillDef == defaultDef) : 0;
                        family.defaultVariantIndex = (uint)Math.Max(0, keep);
                        if (before > 0) Plugin.Log.LogInfo("Removed " + before + " skill(s) from " + family.name + ".");
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        // Runs after skill mods have built their icons, so it wins.
        internal static void SwapIcons()
        {
            // Load runs once for each matching def, so two defs with the same token each get their
            // own new sprite.
            foreach (var def in RoR2.Skills.SkillCatalog.allSkillDefs)
            {
                if (def == null) continue;
                string file;
                if (def.skillNameToken == null || !Icons.TryGetValue(def.skillNameToken, out file)) continue;
                var sprite = Load(file);
                // Unity's bool conversion treats a null sprite as false, so a failed load leaves
                // the existing icon in place.
                if (sprite) def.icon = sprite;
            }
        }

        private static Sprite Load(string file)
        {
            try
            {
                // A null stream means no resource has this exact name, and the method returns
                // null.
                using (var stream = typeof(SkillTweaks).Assembly.GetManifestResourceStream(file))
                {
                    if (stream == null) return null;
                    var bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                    // The 2×2 size is only a starting point; LoadImage resizes the texture to the
                    // image's own size when it succeeds.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(tex, bytes)) return null;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    // The sprite covers the whole texture and has a centred pivot.
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't load icon " + file + ": " + e.Message); return null; }
        }
    }
}
