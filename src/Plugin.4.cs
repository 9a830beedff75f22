using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API.Networking;
using R2API.Utils;
using RoR2;
using RoR2.Achievements;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks
{
    [BepInPlugin(Guid, "Challenging Unlocks", "1.9.1")]
    [BepInDependency(R2API.Networking.NetworkingAPI.PluginGUID)]
    [BepInDependency(R2API.R2API.PluginGUID)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInDependency("com.Viliger.EnemiesReturns", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Wolfo.WolfoQoL_Client", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.themysticsword.skillsmas", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.Forced_Reassembly.SkillsReturns", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.Borbo.ArtificerExtended", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "evrotor.challengingunlocks";
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> AnointedEnabled;
        internal static event Action<CharacterMaster> OnSeedRevive;
        /// <summary>
        /// Copying the event into a local first means a handler removed between the null check and
        /// the call can't leave a null delegate to invoke.
        /// </summary>
        internal static void RaiseSeedRevive(CharacterMaster m) { var a = OnSeedRevive; if (a != null) a(m); }
        
        internal static event Action OnVoidRunComplete;
        internal static void RaiseVoidRunComplete() { var a = OnVoidRunComplete; if (a != null) a(); }
        
        internal static readonly Dictionary<string, UnlockableDef> Unlockables = new Dictionary<string, UnlockableDef>();
        internal static readonly Dictionary<string, string> SkinToAchievement = new Dictionary<string, string>();
        internal static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        internal static readonly Dictionary<string, string> JudgementBodies = new Dictionary<string, string>();
        internal static readonly Dictionary<string, string> VoidRunBodies = new Dictionary<string, string>();
        internal static readonly Dictionary<string, string> NoirBodies = new Dictionary<string, string>();

        internal static void Define(string id, string name, string desc, params string[] skinTokens)
        {
            var def = ScriptableObject.CreateInstance<UnlockableDef>();
            def.cachedName = "Skins.Evrotor." + id;
            // With no skin tokens, nameToken is empty and no skin is mapped to this id here.
            def.nameToken = skinTokens.Length > 0 ? skinTokens[0] : "";
            Unlockables[id] = def;
            foreach (var t in skinTokens) SkinToAchievement[t] = id;

            // Token keys use the upper-cased id, for example
            // "ACHIEVEMENT_EVROTORZENITHFALSESON_NAME". AttachToSkins rebuilds the same keys, so
            // the two must stay in step.
            string key = id.ToUpperInvariant();
            Tokens["ACHIEVEMENT_" + key + "_NAME"] = name;
            Tokens["ACHIEVEMENT_" + key + "_DESCRIPTION"] = desc;
        }

        void Awake()
        {
            Log = Logger;
            
            AnointedEnabled = Config.Bind("EnemiesReturns", "Enable Anointed Skins", false,
                "EnemiesReturns' generated Anointed skins. Off by default. This mod controls EnemiesReturns' own Anointed setting, so change it here.");
            // This runs in Awake. EnemiesReturns is a hard dependency, so BepInEx has already
            // loaded it and its config exists.
            ApplyAnointedSetting();
            
			Define("EvrotorMechaFiendDecompile", "「V??oid Fiend』: Leaked Memory", "As 「V??oid Fiend』, accept the offering of the Collective.",
				"KRONONCONPSIRATOR_SKIN_MECHAFIENDSKINDEF_NAME");
			Define("EvrotorZenithFalseSon", "False Son: Zenith", "As False Son, survive The Judgement.",
                "CRAZYHAMSTER_SKIN_ZENITH_NAME");
            JudgementBodies["EvrotorZenithFalseSon"] = "FalseSonBody";
            Define("EvrotorBiomassFalseSon", "False Son: Second Bloom", "As False Son, return from death with a Seed of Life.",
                "ORBITAL_SKIN_FALSESON_NAME");
			Define("EvrotorShackledAcrid", "Acrid: Shackled", "As Acrid, defeat Voidling and escape the Planetarium.",
				"ORBITAL_SKIN_SHACKLED_NAME");
			VoidRunBodies["EvrotorShackledAcrid"] = "CrocoBody";
			Define("EvrotorLunarVoidRex", "REX: Lunar Void", "As REX, defeat Voidling and escape the Planetarium.",
				"HILLIURN_SKIN_LUNARVOID_REX_SKIN_NAME");
			VoidRunBodies["EvrotorLunarVoidRex"] = "TreebotBody";
			Define("EvrotorBondrewdCaptain", "Captain: Made in Abyss", "As Captain, defeat Voidling and escape the Planetarium.",
				"FROSTY_ANGRIER_SKIN_SKINDEF_NAME");
			VoidRunBodies["EvrotorBondrewdCaptain"] = "CaptainBody";
			
            // Text is built from the parts, for example "Bandit: Hidden in Plain Sight" with "As
            // Bandit, open 3 Cloaked Chests in a single run."
            DefineNoir("EvrotorNoirBandit",     "Bandit",     "Bandit2Body",     "Hidden in Plain Sight", "open 3 Cloaked Chests in a single run.",      "BIGBADPIGEON_SKIN_NOIRBANDIT_NAME");
            DefineNoir("EvrotorNoirCommando",   "Commando",   "CommandoBody",    "The Scoop",             "open the Timed Security Chest.",              "BIGBADPIGEON_SKIN_NOIRCOMMANDO_NAME");
            DefineNoir("EvrotorNoirEngi",       "Engineer",   "EngiBody",        "Surveillance",          "use a Radar Scanner on 3 different stages in a single run.", "BIGBADPIGEON_SKIN_NOIRENGI_NAME");
            DefineNoir("EvrotorNoirRex",        "REX",        "TreebotBody",     "Stakeout",              "ping 30 enemies in a single run.",            "BIGBADPIGEON_SKIN_NOIRREX_NAME");
            DefineNoir("EvrotorNoirHuntress",   "Huntress",   "HuntressBody",    "On the Trail",          "activate 3 Newt Altars in a single run.",     "BIGBADPIGEON_SKIN_NOIRHUNTRESS_NAME");
            DefineNoir("EvrotorNoirCaptain",    "Captain",    "CaptainBody",     "The Family",            "have 5 allies alive at once.",                "BIGBADPIGEON_SKIN_NOIRCAPTAIN_NAME");
            DefineNoir("EvrotorNoirLoader",     "Loader",     "LoaderBody",      "Protection Detail",     "finish a teleporter event without an ally dying.", "BIGBADPIGEON_SKIN_NOIRLOADER_NAME");
            DefineNoir("EvrotorNoirMage",       "Artificer",  "MageBody",        "Infiltration",          "visit 2 hidden realms in a single run (any realm, including DLC ones).", "BIGBADPIGEON_SKIN_NOIRMAGE_NAME");
            DefineNoir("EvrotorNoirVoidfiend",  "「V??oid Fiend』",  "VoidSurvivorBody","Unmasked",      "stay corrupted for 60 seconds straight.",     "BIGBADPIGEON_SKIN_NOIRVOIDFIEND_NAME");
            DefineNoir("EvrotorNoirMerc",       "Mercenary",  "MercBody",        "No Witnesses",          "kill 20 enemies within 5 seconds.",           "BIGBADPIGEON_SKIN_NOIRMERC_NAME");
            DefineNoir("EvrotorNoirDrifter",    "Drifter",    "DrifterBody",     "Sticky Fingers",        "scrap 10 items in a single run.",             "BIGBADPIGEON_SKIN_NOIRDRIFTER_NAME");
            DefineNoir("EvrotorNoirDronetech",  "Operator",   "DroneTechBody",   "Stolen Clearance",      "buy or repair 5 drones in a single run.",     "BIGBADPIGEON_SKIN_NOIRDRONETECH_NAME");
            DefineNoir("EvrotorNoirToolbot",    "MUL-T",      "ToolbotBody",     "Paper Trail",           "open 3 Rusted Lockboxes in a single run.",    "BIGBADPIGEON_SKIN_NOIRTOOLBOT_NAME");
            DefineNoir("EvrotorNoirSeeker",     "Seeker",     "SeekerBody",      "Second Sight",          "use a Lunar Seer in the Bazaar Between Time.", "BIGBADPIGEON_SKIN_NOIRSEEKER_NAME");
            DefineNoir("EvrotorNoirRailgunner", "Railgunner", "RailgunnerBody",  "Long Lens",             "kill a boss from over 100m away.",            "BIGBADPIGEON_SKIN_NOIRRAILGUNNER_NAME");
            DefineNoir("EvrotorNoirFalseson",   "False Son",   "FalseSonBody",    "Examine the Evidence",  "inspect 25 different items.", "BIGBADPIGEON_SKIN_NOIRFALSESON_NAME");
            DefineNoir("EvrotorNoirAcrid",      "Acrid",      "CrocoBody",    "Cold Case",    "defeat the final boss after earning 8 karma.", "BIGBADPIGEON_SKIN_NOIRACRID_NAME"); 
            DefineNoir("EvrotorNoirChef",		  "CHEF",		"ChefBody",		"Secret Recipe", "cook 3 meals in a single run.",				"BIGBADPIGEON_SKIN_NOIRCHEF_NAME");
            
            Define("EvrotorFenrisCaptainAtlas", "Captain: Fire for Effect", "As Captain, kill Mithrix with an orbital strike.");
            Define("EvrotorFenrisRailPyro", "Railgunner: Trial by Fire", "As Railgunner, kill a boss that is burning.");
            Define("EvrotorFenrisRailKinetic", "Railgunner: Kinetic Impact", "As Railgunner, kill a boss while airborne.");
            Define("EvrotorSummerRailgunner", "Railgunner: Beach Day", "As Railgunner, open a Legendary Chest.",
                "BIGBADPIGEON_SKIN_SUMMERRAILGUNNER_NAME");
            Define("EvrotorSummerVoidFiend", "「V??oid Fiend』: Beach Day", "As 「V??oid Fiend』, open a Legendary Chest.",
                "BIGBADPIGEON_SKIN_SUMMERVOIDFIEND_NAME");
            Define("EvrotorSolusRailgunnerPurge", "Railgunner: Purge", "As Railgunner, reject the offering of the Collective.",
                "KRONONCONSPIRATOR_SKIN_SOLUSGUNNER_NAME");
            Define("EvrotorSteelConvictionCaptain", "Captain: Steel Conviction", "As Captain, defeat the Alloy Worship Unit.",
                "SHEPD_SKIN_TANIKSCAPTIAN_NAME");
            Define("EvrotorFreereinSeeker", "Seeker: Season's Greedings", "As Seeker, open 3 Legendary Chests in a single run.",
                "SHEP_SKIN_FESTIVESEEKER_NAME");
            Define("EvrotorAdornedFalseSon", "False Son: Memento Mori", "As False Son, defeat what lies beyond the door of Soulbound Threshold.",
                "ORBITAL_SKIN_ADORNED_NAME");
            Define("EvrotorMimikyuDrifter", "Drifter: Memento Mori", "As Drifter, defeat what lies beyond the door of Soulbound Threshold.",
                "CRAZYHAMSTER_SKIN_MIMIKYUSKIN_NAME");
            DefineJudgement("EvrotorJudgementCommando", "Commando", "CommandoBody", "ORBITAL_SKIN_MKII_NAME");
            DefineJudgement("EvrotorJudgementHuntress", "Huntress", "HuntressBody", "ORBITAL_SKIN_URBAN_NAME");
            DefineJudgement("EvrotorJudgementAcrid", "Acrid", "CrocoBody", "ORBITAL_SKIN_CHIMAERA_NAME");
            DefineJudgement("EvrotorJudgementLoader", "Loader", "LoaderBody", "ORBITAL_SKIN_REFURBISHED_NAME");
            DefineJudgement("EvrotorJudgementEngi", "Engineer", "EngiBody", "ORBITAL_SKIN_CHRONTECH_NAME");
            // Two skins share one achievement, so one unlock opens both.
            DefineJudgement("EvrotorJudgementMerc", "Mercenary", "MercBody", "ORBITAL_SKIN_HONOR_NAME", "ORBITAL_SKIN_MALICE_NAME");
            DefineJudgement("EvrotorJudgementBandit", "Bandit", "Bandit2Body", "ORBITAL_SKIN_INFAMY_NAME");
            DefineJudgement("EvrotorJudgementArtificer", "Artificer", "MageBody", "ORBITAL_SKIN_AMBER_NAME");
            DefineJudgement("EvrotorJudgementDrifter", "Drifter", "DrifterBody", "ORBITAL_SKIN_VAGABOND_NAME");

            // All Define calls finish in Awake, so Unlockables is complete before the content pack
            // provider copies it.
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

            ContentManager.collectContentPackProviders += add =>
            {
                add(new ContentProvider());
            };
            RoR2Application.onLoad += AttachToSkins;

            // The onLoad lambdas below capture this instance, so it has to exist before they are
            // added.
            var harmony = new Harmony(Guid);            
            SafeGrant.Init(Config);
            RoR2Application.onLoad += DotflareDisable.Recheck;
            RoR2Application.onLoad += DullerCapeKeeper.Install;
            RoR2Application.onLoad += () =>
            {
                // These share one try, so an exception in an earlier call skips the later ones.
                try { SkillLocks.ApplyScenes(); SkillTweaks.SwapIcons(); SkillLocks.Attach(); }
                catch (Exception e) { Log.LogError(e); }
            };
            
            RoR2Application.onLoad += () => PolarVortexFix.Install(harmony);
            RoR2Application.onLoad += () => MercSkillColors.Install(harmony);
            RoR2Application.onLoad += () => FocusedStrikeTweaks.Install(harmony);

			// Each attributed class is patched on its own, so one failing patch doesn't stop the
			// rest. Only class-level HarmonyPatch attributes are checked. SeedPatches has none and
			// is patched by hand below.
			foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.LogError("Couldn't apply " + type.Name + ": " + e.Message); }
            }

            // HealAndReviveLock is found by name as a nested type of EquipmentSlot.
            // AccessTools.Inner gives null when it isn't there.
            var healLock = AccessTools.Inner(typeof(EquipmentSlot), "HealAndReviveLock");
            if (healLock != null)
                harmony.Patch(AccessTools.Method(healLock, "FixedUpdate"),
                    prefix: new HarmonyMethod(typeof(SeedPatches), nameof(SeedPatches.LockPrefix)),
                    postfix: new HarmonyMethod(typeof(SeedPatches), nameof(SeedPatches.LockPostfix)));
            else
                Log.LogWarning("Couldn't find HealAndReviveLock; ally Seed of Life revives won't count.");
        }

        static void DefineNoir(string id, string survivor, string body, string title, string desc, string skin)
        {
            Define(id, survivor + ": " + title, "As " + survivor + ", " + desc, skin);
            NoirBodies[id] = body;
        }
        
        static void ApplyAnointedSetting()
        {
            try
            {
                // This quietly does nothing if EnemiesReturns or its instance can't be found.
                if (!Chainloader.PluginInfos.TryGetValue("com.Viliger.EnemiesReturns", out var info) || info.Instance == null) return;
                foreach (var kvp in info.Instance.Config.Keys)
                {
                    // The entry is matched by key name alone, in any section.
                    if (kvp.Key != "Enable Anointed Skins") continue;
                    var entry = info.Instance.Config[kvp] as ConfigEntry<bool>;
                    // It only writes when the values differ, so an unchanged setting is neither
                    // saved nor logged.
                    if (entry != null && entry.Value != AnointedEnabled.Value)
                    {
                        entry.Value = AnointedEnabled.Value;
                        Log.LogInfo("EnemiesReturns Anointed skins " + (AnointedEnabled.Value ? "enabled." : "disabled."));
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("Couldn't change the Anointed skins setting: " + e.Message); }
        }

        /// <summary>
        /// For example, Mercenary gets "Mercenary: Returned" with "As Mercenary, survive The
        /// Judgement."
        /// </summary>
        static void DefineJudgement(string id, string survivor, string body, params string[] skins)
        {
            Define(id, survivor + ": Returned", "As " + survivor + ", survive The Judgement.", skins);
            JudgementBodies[id] = body;
        }

        /// <summary>
        /// This runs on RoR2Application.onLoad, after BodyCatalog holds every body's skins.
        /// </summary>
        static void AttachToSkins()
        {
            bool wolfo = Chainloader.PluginInfos.ContainsKey("Wolfo.WolfoQoL_Client");
            int locked = 0;
            for (int b = 0; b < BodyCatalog.bodyCount; b++)
            {
                var skins = BodyCatalog.GetBodySkins((BodyIndex)b);
                if (skins == null) continue;
                foreach (var skin in skins)
                {
                    if (skin == null || skin.nameToken == null) continue;
                    if (!SkinToAchievement.TryGetValue(skin.nameToken, out var id)) continue;
                    // This throws if a token maps to an id that isn't in Unlockables.
                    var def = Unlockables[id];
                    skin.unlockableDef = def;
                    // The EndsWith check keeps the suffix from being added twice if this runs
                    // again.
                    if (skin.nameToken == "ORBITAL_SKIN_MALICE_NAME" && wolfo && !skin.name.EndsWith("Red"))
                        skin.name += "Red";
                    // The first skin with an icon supplies the achievement icon, and later skins
                    // for the same id leave it alone.
                    if (def.achievementIcon == null && skin.icon != null)
                    {
                        def.achievementIcon = skin.icon;
                        var ach = AchievementManager.GetAchievementDef(id);
                        if (ach != null) ach.SetAchievedIcon(skin.icon);
                    }
                    // This counts skins, not achievements, so Mercenary's two skins add 2.
                    locked++;
                }
            }
            foreach (var kvp in Unlockables)
            {
                string k = kvp.Key.ToUpperInvariant();
                string nameTok = "ACHIEVEMENT_" + k + "_NAME";
                string descTok = "ACHIEVEMENT_" + k + "_DESCRIPTION";
                var def = kvp.Value;
                // The lambdas capture per-iteration locals, so each def keeps its own tokens.
                // Strings are looked up when shown, so they follow the current language.
                def.getHowToUnlockString = () => Language.GetStringFormatted("UNLOCK_VIA_ACHIEVEMENT_FORMAT", Language.GetString(nameTok), Language.GetString(descTok));
                def.getUnlockedString = () => Language.GetStringFormatted("UNLOCKED_FORMAT", Language.GetString(nameTok), Language.GetString(descTok));
            }
            Log.LogInfo("Locked " + locked + " skins behind achievements.");
            // The other mods' locks attach after this mod's own skin loop has run.
            FenrisLocks.Attach();
            ExtraLocks.Attach();
            Summer.DetectTropics();
            Dotflare.DetectStages();
            
            DotflareFix.Apply();
        }
    }

    class ContentProvider : IContentPackProvider
    {
        readonly ContentPack pack = new ContentPack();
        public string identifier => Plugin.Guid;

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // Unlockables is copied as it stands when content loads, so defs added later are not
            // registered. Concentrated is read here, not in Awake.
            pack.unlockableDefs.Add(new List<UnlockableDef>(Plugin.Unlockables.Values).ToArray());
            pack.buffDefs.Add(new[] { FocusedStrikeTweaks.Concentrated });
            args.ReportProgress(1f);
            yield break;
        }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }

    [HarmonyPatch(typeof(Language), nameof(Language.GetLocalizedStringByToken))]
    static class LanguagePatch
    {
        internal static readonly Dictionary<string, string> ValueRenames = new Dictionary<string, string>();
        
        internal static readonly Dictionary<string, string> Renames = new Dictionary<string, string>
        {
        	{ "DOTFLARE_SKIN_MAGE_CELTIEL_-_HOOD_NAME", "Lunar Zealot" },
			{ "FROSTY_ANGRIER_SKIN_SKINDEF_NAME", "Bondrewd" },
        };
        
        /// <summary>
        /// __0 is the token argument, taken by position. The order sets priority: an exact token
        /// rename wins first, then a rename of the resolved text whatever its token. This mod's own
        /// texts fill in only when the lookup gave null or returned the token unchanged, so a real
        /// translation takes precedence over them.
        /// </summary>
        static void Postfix(string __0, ref string __result)
        {
            if (__0 == null) return;
            if (Renames.TryGetValue(__0, out var renamed)) { __result = renamed; return; }
            if (__result != null && ValueRenames.TryGetValue(__result, out var overRenamed)) { __result = overRenamed; return; }
            if (__result == null || __result == __0)
                if (Plugin.Tokens.TryGetValue(__0, out var t)) __result = t;
        }
    }

    internal static class Util2
    {
        /// <summary>
        /// The live body is preferred. The saved body preference is used only when there is no
        /// body, such as while dead. An unknown body name always gives false.
        /// </summary>
        internal static bool PlaysAs(NetworkUser user, string bodyName)
        {
            if (user == null) return false;
            var idx = BodyCatalog.FindBodyIndex(bodyName);
            if (idx == BodyIndex.None) return false;
            var body = user.GetCurrentBody();
            if (body != null) return body.bodyIndex == idx;
            return user.bodyIndexPreference == idx;
        }
    }

    /// <summary>
    /// The arguments are the achievement id, the unlockable name from Define, the prerequisite
    /// achievement, and the reward amount.
    /// </summary>
    [RegisterAchievement("EvrotorMechaFiendDecompile", "Skins.Evrotor.EvrotorMechaFiendDecompile", "CompleteVoidEnding", 5)]
    public class MechaFiendAchievement : BasePerSurvivorDecompileAchievement
    {
        protected override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex("VoidSurvivorBody");
        }
    }

    [RegisterAchievement("EvrotorZenithFalseSon", "Skins.Evrotor.EvrotorZenithFalseSon", "UnlockFalseSon", 5, typeof(JudgementServer))]
    public class ZenithAchievement : ServerTrackedAchievement { }

    /// <summary>
    /// Server tracking starts the server-side type named in RegisterAchievement. It is stopped
    /// before the base uninstall, the reverse of install order.
    /// </summary>
    public abstract class ServerTrackedAchievement : BaseAchievement
    {
        public override void OnInstall() { base.OnInstall(); SetServerTracked(true); }
        public override void OnUninstall() { SetServerTracked(false); base.OnUninstall(); }
    }

    [RegisterAchievement("EvrotorBiomassFalseSon", "Skins.Evrotor.EvrotorBiomassFalseSon", "UnlockFalseSon", 5, typeof(BiomassServer))]
    public class BiomassAchievement : ServerTrackedAchievement { }

    public class BiomassServer : BaseServerAchievement
    {
        /// <summary>
        /// The event is static, so it would keep a reference to this tracker if the handler weren't
        /// removed on uninstall.
        /// </summary>
        public override void OnInstall() { base.OnInstall(); Plugin.OnSeedRevive += Handle; }
        public override void OnUninstall() { Plugin.OnSeedRevive -= Handle; base.OnUninstall(); }
        void Handle(CharacterMaster master)
        {
            // Revives are raised for every master, so only the one belonging to this tracker's own
            // user counts.
            if (master == null || networkUser == null || networkUser.master != master) return;
            if (Util2.PlaysAs(networkUser, "FalseSonBody")) Grant();
        }
    }

    static class SeedPatches
    {
        /// <summary>
        /// This predicts whether this FixedUpdate is the tick where age reaches delayDuration, so
        /// the postfix fires once, on the revive tick. For example, age 1.99 plus a step of 0.02
        /// gives 2.01, which is over a delay of 2, so it's true. The fields are read by name, and
        /// any failure leaves __state false, so nothing is raised.
        /// </summary>
        internal static void LockPrefix(MonoBehaviour __instance, out bool __state)
        {
            __state = false;
            try
            {
                var t = Traverse.Create(__instance);
                float age = t.Field("age").GetValue<float>();
                float delay = t.Field("delayDuration").GetValue<float>();
                __state = age + Time.fixedDeltaTime > delay;
            }
            catch { }
        }
        internal static void LockPostfix(MonoBehaviour __instance, bool __state)
        {
            // Only the server raises the event, matching the server-side achievement trackers.
            if (!__state || !NetworkServer.active) return;
            try
            {
                var master = __instance.GetComponent<CharacterMaster>();
                // The event is raised only once the revived master has a body again.
                if (master != null && master.hasBody) Plugin.RaiseSeedRevive(master);
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    [HarmonyPatch]
    static class SeedSelfPatchHost
    {
        /// <summary>
        /// This is the Seed of Life revive on the carrier itself. Ally revives go through
        /// HealAndReviveLock above.
        /// </summary>
        [HarmonyPatch(typeof(CharacterMaster), "RespawnExtraLifeHealAndRevive")]
        [HarmonyPostfix]
        static void Postfix(CharacterMaster __instance)
        {
            try { if (NetworkServer.active) Plugin.RaiseSeedRevive(__instance); }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }
}
