// The start: does the mod loader's and the game's part, and no more. The loader creates the plug-in
// (Awake runs), the game collects content packs and achievements, builds its catalogs and raises
// RoR2Application.onLoad. Then it prints what the plug-in defined, attached and patched.
using System;
using System.Linq;
using ChallengingUnlocks;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

NetworkServer.active = true;
BepInEx.Logging.ManualLogSource.Logged += (level, source, text) => Console.WriteLine($"[{level}] {text}");

// The game's bodies and skins, as a skin mod would add them.
SkinDef Skin(string token) { var s = ScriptableObject.CreateInstance<SkinDef>(); s.name = token; s.nameToken = token; s.icon = Sprite.Create(new Texture2D(2, 2, TextureFormat.RGBA32, false), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f)); return s; }
BodyCatalog.Add("MercBody", Skin("ORBITAL_SKIN_HONOR_NAME"), Skin("ORBITAL_SKIN_MALICE_NAME"), Skin("SKIN_MERC_DEFAULT"));
BodyCatalog.Add("Bandit2Body", Skin("BIGBADPIGEON_SKIN_NOIRBANDIT_NAME"));

// The loader: a fresh config folder, the installed mods' assemblies listed under their GUIDs, the hard dependency first, then this plug-in.
BepInEx.Paths.ConfigPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cu-example-" + Guid.NewGuid().ToString("N"));
foreach (var mod in new[] { "OptionalMods", "DullerBanditCape" }) System.Reflection.Assembly.Load(mod);
foreach (var guid in new[] { "Wolfo.WolfoQoL_Client", "com.themysticsword.skillsmas", "com.Forced_Reassembly.SkillsReturns", "com.Borbo.ArtificerExtended" })
    BepInEx.Bootstrap.Chainloader.PluginInfos[guid] = new BepInEx.PluginInfo();
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<EnemiesReturns.EnemiesReturnsPlugin>();
Console.WriteLine($"EnemiesReturns Anointed skins before Awake: {EnemiesReturns.EnemiesReturnsPlugin.EnableAnointedSkins.Value}");
var plugin = manager.AddComponent<Plugin>();
Console.WriteLine($"EnemiesReturns Anointed skins after Awake: {EnemiesReturns.EnemiesReturnsPlugin.EnableAnointedSkins.Value}");

// The game's load.
ContentManager.LoadContent();
AchievementManager.CollectAchievementDefs(typeof(Plugin).Assembly, typeof(RoR2.Achievements.BaseAchievement).Assembly);
SkinCatalog.Init();
RoR2Application.onLoad?.Invoke();

Console.WriteLine();
Console.WriteLine($"Defined: {Plugin.Unlockables.Count} unlockables, {AchievementManager.allAchievementDefs.Length} achievements registered, {ContentManager.loadedContentPacks.Sum(p => p.unlockableDefs.Length)} unlockables in content packs");
for (int i = 0; i < BodyCatalog.bodyCount; i++)
    foreach (var skin in BodyCatalog.GetBodySkins((BodyIndex)i))
        Console.WriteLine($"Skin {skin.nameToken}: {(skin.unlockableDef ? "locked by " + skin.unlockableDef.cachedName + " - " + skin.unlockableDef.getHowToUnlockString() : "left alone")}");
var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToList();
Console.WriteLine($"Patched {patched.Count} methods: {string.Join(", ", patched)}");
