/*
 * Keeps the recoloured Plagued Bandit cape textures from another add-on. Install finds that
 * add-on's assembly by reflection, reads its static asset bundle and loads two textures. If the
 * main one loads, it attaches a DullerCapeWatcher to every skin controller on the Bandit body and
 * display prefabs. Fix puts those textures onto any material whose name starts with the Plagued
 * material name. The file also holds a scrapper hook that reports scrapping players to Noir.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks
{
    internal static class DullerCapeKeeper
    {
        internal static Texture Main;
        internal static Texture Emissive;
        private const string MaterialName = "matBandit2AltSkinHallowBody";

        internal static void Install()
        {
            try
            {
                Type main = null;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetName().Name != "DullerBanditCape") continue;
                    foreach (Type tp in asm.GetTypes()) { if (tp.Name == "DullerBanditCapeMain") { main = tp; break; } }
                }
                if (main == null) return;
                // The field is looked up as both public and non-public static, so either access
                // level is read.
                FieldInfo field = main.GetField("assetBundle", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                AssetBundle bundle = field == null ? null : field.GetValue(null) as AssetBundle;
                if (!bundle)
                {
                    Plugin.Log.LogWarning("Duller Bandit Cape found but its textures couldn't be read; Plagued may show its original colors.");
                    return;
                }
                Main = bundle.LoadAsset<Texture>("texBanditAltSkinDiffuseMergedDull");
                Emissive = bundle.LoadAsset<Texture>("texBanditAltSkinDiffuseMergedEmissiveDull");
                // Without the main texture no watchers are attached; a missing emissive texture
                // only skips the emissive swap.
                if (!Main) return;

                Add(BodyCatalog.FindBodyPrefab("Bandit2Body"));
                foreach (SurvivorDef def in SurvivorCatalog.allSurvivorDefs)
                    if (def && def.bodyPrefab && def.bodyPrefab.name == "Bandit2Body" && def.displayPrefab) Add(def.displayPrefab);
                Plugin.Log.LogInfo("Duller Bandit Cape detected: keeping its textures on Plagued.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Duller Bandit Cape support skipped: " + e.Message); }
        }

        private static void Add(GameObject root)
        {
            if (!root) return;
            foreach (ModelSkinController c in root.GetComponentsInChildren<ModelSkinController>(true))
            {
                // The check stops a second Install call from adding a second watcher to the same
                // controller.
                if (!c.GetComponent<DullerCapeWatcher>()) c.gameObject.AddComponent<DullerCapeWatcher>();
            }
        }

        /// <summary>
        /// Caches per material instance whether it is a Plagued material with _MainTex, so the name
        /// and property checks run once per material.
        /// </summary>
        private static readonly Dictionary<int, bool> isPlagued = new Dictionary<int, bool>();
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int EmTexId = Shader.PropertyToID("_EmTex");

        internal static void Fix(Material m)
        {
            if (!m) return;
            int id = m.GetInstanceID();
            bool plagued;
            if (!isPlagued.TryGetValue(id, out plagued))
            {
                // StartsWith also matches runtime copies, which Unity names with an added "
                // (Instance)".
                plagued = m.name.StartsWith(MaterialName) && m.HasProperty(MainTexId);
                isPlagued[id] = plagued;
            }
            // Materials that already use the kept texture are left alone, so repeated calls don't
            // set the textures again.
            if (!plagued || m.GetTexture(MainTexId) == Main) return;
            m.SetTexture(MainTexId, Main);
            if (Emissive && m.HasProperty(EmTexId)) m.SetTexture(EmTexId, Emissive);
        }
    }

    [HarmonyPatch(typeof(RoR2.ScrapperController), "BeginScrapping", new Type[] { typeof(RoR2.UniquePickup) })]
    internal static class ScrapPatch
    {
        private static void Postfix(RoR2.ScrapperController __instance)
        {
            try
            {
                if (NetworkServer.active)
                {
                    // interactor is read through Traverse, which reaches members without public
                    // access. The scrap is credited to the master that Noir.MasterOf finds for
                    // that interactor.
                    Interactor player = Traverse.Create(__instance).Field("interactor").GetValue<Interactor>();
                    Noir.Count("EvrotorNoirDrifter", Noir.MasterOf(player), 10);
                }
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }
}
