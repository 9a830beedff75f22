// Test host: does the loader's and the game's part once per test run (the plug-in's Awake and its
// Harmony patches are process-wide), then gives each test fresh players and a fresh run.
using System;
using System.Collections.Generic;
using System.Linq;
using ChallengingUnlocks;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChallengingUnlocks.Tests
{
    /// <summary>
    /// Holds the objects that Join links together; the profile comes from the LocalUser, and Has
    /// asks that profile for an achievement.
    /// </summary>
    internal sealed class Player
    {
        public NetworkUser user;
        public CharacterMaster master;
        public CharacterBody body;
        public LocalUser local;
        public UserProfile profile => local.userProfile;
        public bool Has(string id) => profile.HasAchievement(id);
    }

    internal static class Game
    {
        public static void Interact(CharacterBody who, GameObject what) =>
            GlobalEventManager.OnInteractionsGlobal?.Invoke(who.GetComponent<Interactor>(), null, what);

        public static void OpenChest(Player p, string name)
        {
            // The chest's name alone tells the chest kinds apart (for example Chest1, GoldChest,
            // or GoldChest(Clone)).
            var chest = new GameObject(name);
            chest.AddComponent<PurchaseInteraction>();
            Interact(p.body, chest);
        }

        /// <summary>The run ends with the given ending, seen by the server and the client.</summary>
        public static void End(string ending, int karma = 0)
        {
            // Karma is stored on the run before either event fires, so the handlers read the value
            // given here.
            Run.instance.karma = karma;
            var def = new GameEndingDef { cachedName = ending };
            // The server event fires before the client event and both share one ending def; if no
            // handler is attached, each event is skipped.
            Run.onServerGameOver?.Invoke(Run.instance, def);
            Run.onClientGameOver?.Invoke(Run.instance, def);
        }

        public static void EnterStage(string scene, int order = 1)
        {
            var stage = new GameObject("Stage").AddComponent<Stage>();
            // The Stage's sceneDef and SceneCatalog.mostRecentSceneDef point to the same def
            // before onServerStageBegin fires, so a handler can read either of them.
            SceneCatalog.mostRecentSceneDef = stage.sceneDef = new SceneDef { cachedName = scene, stageOrder = order };
            Stage.onServerStageBegin?.Invoke(stage);
        }

        /// <summary>
        /// A 2 by 2 sprite serves as the icon for every test skill and skin.
        /// </summary>
        static Sprite Icon() => Sprite.Create(new Texture2D(2, 2, TextureFormat.RGBA32, false), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));

        public static DamageReport Kill(CharacterBody attacker, CharacterBody victim = null, bool boss = false)
        {
            // With no victim given, a fresh monster-team beetle is killed.
            victim = victim ?? Spawn("BeetleBody", null, TeamIndex.Monster);
            // A null attacker leaves both the attacker master and damageInfo.attacker null; the
            // victim's master, team and the boss flag come from the arguments.
            var r = new DamageReport { attackerBody = attacker, attackerMaster = attacker ? attacker.master : null, victimBody = victim,
                victimMaster = victim.master, victimIsBoss = boss, victimTeamIndex = victim.teamIndex, damageInfo = new DamageInfo { attacker = attacker ? attacker.gameObject : null } };
            // The same report goes first to onCharacterDeathGlobal and then to onDeathProcServer.
            GlobalEventManager.onCharacterDeathGlobal?.Invoke(r);
            GlobalEventManager.onDeathProcServer?.Invoke(r);
            return r;
        }

        public static Plugin plugin;
        /// <summary>
        /// The skin name tokens for each body; a body not listed here is registered with an empty
        /// skin array.
        /// </summary>
        static readonly Dictionary<string, string[]> BodySkins = new Dictionary<string, string[]>
        {
            { "MercBody", new[] { "ORBITAL_SKIN_HONOR_NAME", "ORBITAL_SKIN_MALICE_NAME", "SKIN_MERC_DEFAULT" } },
            { "Bandit2Body", new[] { "BIGBADPIGEON_SKIN_NOIRBANDIT_NAME" } },
            { "TreebotBody", new[] { "DOTFLARE_SKIN_SREX_NAME", "SKIN_TREEBOT_DEFAULT" } },
        };
        /// <summary>
        /// Filled by Skin, keyed by name token; a second Skin call with the same token replaces the
        /// entry.
        /// </summary>
        public static readonly Dictionary<string, SkinDef> Skins = new Dictionary<string, SkinDef>();
        /// <summary>
        /// Merged with the plug-in's three body lists through Distinct, so a body found in more
        /// than one list is registered once.
        /// </summary>
        static readonly string[] ExtraBodies = { "MercBody", "CommandoBody", "VoidSurvivorBody", "FalseSonBody", "MageBody", "RailgunnerBody",
            "CaptainBody", "SeekerBody", "DrifterBody", "AcolyteBody", "EngiBody", "BrotherBody", "SuperRoboBallBossBody", "HuntressBody", "MinerBody", "ToolbotBody", "Executioner2Body", "RocketSurvivorBody" };

        /// <summary>
        /// Filled by Skill, keyed by name token; Start looks up the parry skill here and hands all
        /// the values to SkillCatalog.
        /// </summary>
        public static readonly Dictionary<string, SkillDef> SkillDefs = new Dictionary<string, SkillDef>();
        /// <summary>Family name, then its body, then its skills' name tokens.</summary>
        static readonly Dictionary<string, string[]> SkillSlots = new Dictionary<string, string[]>
        {
            { "CommandoPrimary", new[] { "CommandoBody", "COMMANDO_PRIMARY_NAME", "COMMANDO_SKILLSMAS_HEAVYBULLETS_NAME", "COMMANDO_SKILLSMAS_TRUEFMJ_NAME", "COMMANDO_SKILLSMAS_RAPIDFIREWITHRELOAD_NAME" } },
            { "CommandoUtility", new[] { "CommandoBody", "COMMANDO_UTILITY_NAME", "COMMANDO_SKILLSMAS_JETUP_NAME" } },
            { "HuntressPrimary", new[] { "HuntressBody", "HUNTRESS_PRIMARY_NAME", "HUNTRESS_SKILLSMAS_MANUALAIM_NAME", "HUNTRESS_SKILLSMAS_TRACKERGLAIVE_NAME" } },
            { "MagePrimary", new[] { "MageBody", "MAGE_PRIMARY_NAME", "MAGE_SKILLSMAS_PRIMARY_WATER_NAME" } },
            { "MageUtility", new[] { "MageBody", "MAGE_UTILITY_WALL_NAME", "MAGE_SKILLSMAS_UTILITY_WATER_NAME", "MAGE_UTILITY_ICE_NAME" } },
            { "MageSpecial", new[] { "MageBody", "MAGE_SPECIAL_NAME", "MAGE_SKILLSMAS_SPECIAL_WATER_NAME" } },
            { "MercUtility", new[] { "MercBody", "MERC_UTILITY_NAME", "MERC_SKILLSMAS_BLADEROLL_NAME" } },
            { "MercSecondary", new[] { "MercBody", "MERC_SECONDARY_SKILLSRETURNS_PARRY_NAME" } },
            { "TreebotUtility", new[] { "TreebotBody", "TREEBOT_UTILITY_NAME", "TREEBOT_SKILLSMAS_WALKINGHEALER_NAME" } },
            { "CaptainUtility", new[] { "CaptainBody", "CAPTAIN_UTILITY_NAME", "CAPTAIN_SKILLSMAS_LENDMICROBOTS_NAME" } },
        };

        public static SkillDef Skill(string token)
        {
            var d = ScriptableObject.CreateInstance<SkillDef>();
            // The skill's name and its name token are both set to the token.
            d.skillName = d.skillNameToken = token;
            d.icon = Icon();
            return SkillDefs[token] = d;
        }

        public static SkinDef Skin(string token)
        {
            var s = ScriptableObject.CreateInstance<SkinDef>();
            s.name = token; s.nameToken = token;
            s.icon = Icon();
            return Skins[token] = s;
        }

        /// <summary>Starts the plug-in and loads the game once; later calls only reset the session.</summary>
        public static void Start()
        {
            // Both network flags are set on every call, not only on the first.
            NetworkServer.active = true; NetworkClient.active = true;
            // plugin is static, so the loading below happens once per test process; test
            // parallelization is disabled at assembly level because every test class shares this
            // state.
            if (plugin == null)
            {
                // A new temporary config folder on each process run means no config from an
                // earlier run is read.
                BepInEx.Paths.ConfigPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cu-tests-" + Guid.NewGuid().ToString("N"));
                // The loader loads the installed mods' assemblies, creates the hard dependency first, then this plug-in.
                foreach (var mod in new[] { "OptionalMods", "DullerBanditCape" }) System.Reflection.Assembly.Load(mod);
                var manager = new GameObject("BepInEx_Manager");
                // The dependency plug-in is added before Plugin, and the stub's AddComponent calls
                // each one's Awake at that moment, so Plugin's Awake runs after the dependency's.
                manager.AddComponent<EnemiesReturns.EnemiesReturnsPlugin>();
                plugin = manager.AddComponent<Plugin>();
                var bodies = Plugin.NoirBodies.Values.Concat(Plugin.JudgementBodies.Values).Concat(Plugin.VoidRunBodies.Values).Concat(ExtraBodies).Distinct();
                foreach (var b in bodies)
                    BodyCatalog.Add(b, BodySkins.TryGetValue(b, out var tokens) ? tokens.Select(Skin).ToArray() : new SkinDef[0]);
                // Captain is unlocked by one of the game's achievements; Rocket by another mod's unlock.
                SurvivorCatalog.survivorDefs.Add(new SurvivorDef { bodyPrefab = BodyCatalog.FindBodyPrefab("CaptainBody"), unlockableDef = new UnlockableDef { cachedName = "Characters.Captain" } });
                SurvivorCatalog.survivorDefs.Add(new SurvivorDef { bodyPrefab = BodyCatalog.FindBodyPrefab("RocketSurvivorBody"), unlockableDef = new UnlockableDef { cachedName = "Characters.Rocket" } });
                BuffCatalog.Register(new BuffDef { name = "BuffFear" });
                // A survivor's display prefab carries its own skin controller.
                var display = new GameObject("TreebotDisplay");
                display.AddComponent<ModelSkinController>().skins = new[] { Skin("DOTFLARE_SKIN_SREX_NAME"), Skin("SKIN_TREEBOT_DISPLAY") };
                SurvivorCatalog.survivorDefs.Add(new SurvivorDef { bodyPrefab = BodyCatalog.FindBodyPrefab("TreebotBody"), displayPrefab = display });
                // A skill mod is installed, and its skills sit in the bodies' families.
                BepInEx.Bootstrap.Chainloader.PluginInfos[SkillLocks.Skillsmas] = new BepInEx.PluginInfo();
                var families = new List<SkillFamily>();
                foreach (var slot in SkillSlots)
                {
                    var family = ScriptableObject.CreateInstance<SkillFamily>();
                    family.name = slot.Key;
                    // Skip(1) drops the body name; each remaining token becomes a new SkillDef
                    // wrapped in one variant, in the listed order.
                    family.variants = slot.Value.Skip(1).Select(t => new SkillFamily.Variant { skillDef = Skill(t) }).ToArray();
                    // Each family gets its own GenericSkill on the body prefab, so Mage, for
                    // example, ends up with three.
                    BodyCatalog.FindBodyPrefab(slot.Value[0]).AddComponent<GenericSkill>().skillFamily = family;
                    families.Add(family);
                }
                // This lookup needs the Mercenary parry token to have been created by the family
                // loop above.
                SkillDefs["MERC_SECONDARY_SKILLSRETURNS_PARRY_NAME"].activationState = new EntityStates.SerializableEntityStateType(typeof(SkillsReturns.SkillStates.Merc.Parry.PrepParry));
                BuffCatalog.Register(SkillsReturns.SkillStates.Merc.Parry.FireParry.parryBuff = new BuffDef { name = "MercParry" });
                // The summit stages are installed; the tropics are not.
                SceneCatalog.sceneDefs.Add(new SceneDef { cachedName = "hollowsummit_wormsworms" });
                ContentManager.skillFamilies = families.ToArray();
                SkillCatalog.SetSkillFamilies(ContentManager.skillFamilies);
                // Both skill catalogs are filled before content loads and achievements are
                // collected.
                SkillCatalog.SetSkillDefs(SkillDefs.Values.ToArray());
                UnityEngine.AddressableAssets.Addressables.Assets["RoR2/Base/Merc/MercExposeConsumeEffect.prefab"] = new GameObject("MercExposeConsumeEffect");
                ContentManager.LoadContent();
                // Achievement defs are collected from Plugin's assembly and from the base game's.
                AchievementManager.CollectAchievementDefs(typeof(Plugin).Assembly, typeof(RoR2.Achievements.BaseAchievement).Assembly);
                SkinCatalog.Init();
                // onLoad is raised last, after every catalog has been filled.
                RoR2Application.onLoad?.Invoke();
            }
            // This runs on every call: achievement state and the master and body instance lists
            // are cleared, and a new run starts. Catalogs, Skins, SkillDefs and Time are kept.
            AchievementManager.Reset();
            PlayerCharacterMasterController.instances.Clear();
            CharacterMaster.instancesList.Clear();
            CharacterBody.instancesList.Clear();
            NewRun();
        }

        public static Run NewRun()
        {
            var run = new GameObject("Run").AddComponent<Run>();
            // Run.instance is set before onRunStartGlobal fires, so the handlers can read the new
            // run through it.
            Run.instance = run;
            Run.onRunStartGlobal?.Invoke(run);
            return run;
        }

        /// <summary>A signed-in player whose master has a live body of the given name.</summary>
        public static Player Join(string bodyName)
        {
            var p = new Player();
            p.user = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            var mgo = new GameObject("PlayerMaster");
            p.master = mgo.AddComponent<CharacterMaster>();
            // The master's controller points to the network user, and the user points back to the
            // master, so the player can be reached from either side.
            mgo.AddComponent<PlayerCharacterMasterController>().networkUser = p.user;
            p.user.master = p.master;
            p.local = new LocalUser { currentNetworkUser = p.user };
            // The network id plus a GUID makes each profile name unique, and no name can be a
            // prefix of another; the StartsWith checks on AchievementManager.grants depend on
            // this.
            p.local.userProfile.name = p.local.userProfile.fileName = "player" + p.user.netId.Value + "-" + Guid.NewGuid().ToString("N");
            // The local user is registered with AchievementManager before the body is spawned.
            AchievementManager.AddLocalUser(p.local);
            p.body = Spawn(bodyName, p.master);
            return p;
        }

        public static CharacterBody Spawn(string bodyName, CharacterMaster master = null, TeamIndex team = TeamIndex.Player)
        {
            var go = new GameObject(bodyName);
            var body = go.AddComponent<CharacterBody>();
            go.AddComponent<HealthComponent>();
            go.AddComponent<CharacterMotor>();
            // The team is stored both on the TeamComponent and on the body.
            go.AddComponent<TeamComponent>().teamIndex = team;
            body.bodyIndex = BodyCatalog.FindBodyIndex(bodyName);
            body.teamIndex = team;
            // A given master is linked both ways to the body and gets the body prefab found by the
            // same name.
            if (master) { body.master = master; master.body = body; master.bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName); }
            go.AddComponent<Interactor>();
            // Start is called by hand, because the stub's AddComponent invokes only Awake.
            body.Start();
            return body;
        }
    }
}
