/*
 * Keeps another mod's dull Bandit cape textures on one Bandit skin when that mod is loaded.
 * Install finds the mod's type by reflection, reads its static asset bundle, loads two textures
 * and attaches a DullerCapeWatcher to every ModelSkinController under the Bandit body prefab and
 * its display prefabs. Each watcher passes its renderers' materials to Fix every frame, and Fix
 * writes the stored textures back into any matching material. Fix depends on Main being set, so
 * Install must run first.
 */
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace ChallengingUnlocks;

// Duller Bandit Cape support: keeps that mod's dull textures on the Bandit skin that uses
// matBandit2AltSkinHallowBody.
internal static class DullerCapeKeeper
{
    internal static Texture Main;
    internal static Texture Emissive;

    private const string MaterialName = "matBandit2AltSkinHallowBody";
    /// <summary>
    /// Keyed by material instance ID, so the name and property check runs once per material.
    /// Entries are never removed.
    /// </summary>
    private static readonly Dictionary<int, bool> isPlagued = new Dictionary<int, bool>();
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int EmTexId = Shader.PropertyToID("_EmTex");

    internal static void Install()
    {
        try
        {
            System.Type type = null;
            // If the assembly is absent, type stays null and Install returns before touching any
            // catalog.
            foreach (System.Reflection.Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name != "DullerBanditCape")
                {
                    continue;
                }
                foreach (System.Type t in a.GetTypes())
                {
                    if (t.Name == "DullerBanditCapeMain")
                    {
                        type = t;
                        break;
                    }
                }
            }
            if (type == null)
            {
                return;
            }
            FieldInfo bundleField = type.GetField("assetBundle",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            AssetBundle bundle = bundleField != null ? bundleField.GetValue(null) as AssetBundle : null;
            // Unity's bool conversion is false for both a null and a destroyed AssetBundle.
            if (!bundle)
            {
                Plugin.Log.LogWarning(
                    "Duller Bandit Cape found but its textures couldn't be read; Plagued may show its original colors.");
                return;
            }
            Main = bundle.LoadAsset<Texture>("texBanditAltSkinDiffuseMergedDull");
            Emissive = bundle.LoadAsset<Texture>("texBanditAltSkinDiffuseMergedEmissiveDull");
            // Main is required but Emissive is optional, since Fix only writes the emission
            // texture when it is present.
            if (!Main)
            {
                return;
            }

            // If the catalog returns no prefab, Add returns without doing anything.
            Add(BodyCatalog.FindBodyPrefab("Bandit2Body"));
            // The character-select display models need watching too.
            foreach (SurvivorDef d in SurvivorCatalog.allSurvivorDefs)
            {
                if (d && d.bodyPrefab && d.bodyPrefab.name == "Bandit2Body" && d.displayPrefab)
                {
                    Add(d.displayPrefab);
                }
            }
            Plugin.Log.LogInfo("Duller Bandit Cape detected: keeping its textures on Plagued.");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Duller Bandit Cape support skipped: " + e.Message);
        }
    }

    private static void Add(GameObject root)
    {
        if (!root)
        {
            return;
        }
        foreach (ModelSkinController m in root.GetComponentsInChildren<ModelSkinController>(true))
        {
            // The check keeps repeated Install calls from stacking watchers on the same object.
            if (!m.GetComponent<DullerCapeWatcher>())
            {
                m.gameObject.AddComponent<DullerCapeWatcher>();
            }
        }
    }

    internal static void Fix(Material m)
    {
        if (!m)
        {
            return;
        }
        bool plagued;
        int id = m.GetInstanceID();
        if (!isPlagued.TryGetValue(id, out plagued))
        {
            // StartsWith also matches runtime copies whose names gain a suffix, such as
            // "matBandit2AltSkinHallowBody (Instance)".
            plagued = m.name.StartsWith(MaterialName) && m.HasProperty(MainTexId);
            isPlagued[id] = plagued;
        }
        // Skipping materials that already hold Main keeps the per-frame calls cheap and leaves
        // other materials untouched.
        if (!plagued || m.GetTexture(MainTexId) == Main)
        {
            return;
        }
        m.SetTexture(MainTexId, Main);
        if (Emissive && m.HasProperty(EmTexId))
        {
            m.SetTexture(EmTexId, Emissive);
        }
    }
}

// Attached to each Bandit model that has a ModelSkinController (body prefab and display prefabs).
internal class DullerCapeWatcher : MonoBehaviour
{
    private SkinnedMeshRenderer[] renderers = new SkinnedMeshRenderer[0];
    /// <summary>
    /// -2 cannot equal a missing controller's -1, so the first LateUpdate always collects
    /// renderers.
    /// </summary>
    private int lastSkin = -2;
    private float refreshAt;
    private CharacterModel model;
    private ModelSkinController msc;

    void Awake()
    {
        model = GetComponent<CharacterModel>();
        msc = GetComponent<ModelSkinController>();
    }

    void LateUpdate()
    {
        try
        {
            int skin = msc ? msc.currentSkinIndex : -1;
            if (skin != lastSkin || Time.unscaledTime >= refreshAt)
            {
                lastSkin = skin;
                // The half-second timer catches renderers added or swapped without a skin index
                // change.
                refreshAt = Time.unscaledTime + 0.5f;
                // Re-collect renderers when the skin changes and every half second.
                renderers = GetComponentsInChildren<SkinnedMeshRenderer>();
            }
            for (int i = 0; i < renderers.Length; i++)
            {
                // A destroyed renderer passes null, and Fix returns early.
                DullerCapeKeeper.Fix(renderers[i] ? renderers[i].sharedMaterial : null);
            }
            if (model && model.baseRendererInfos != null)
            {
                for (int i = 0; i < model.baseRendererInfos.Length; i++)
                {
                    // The default materials are fixed too, since CharacterModel reapplies them to
                    // its renderers.
                    DullerCapeKeeper.Fix(model.baseRendererInfos[i].defaultMaterial);
                }
            }
        }
        catch
        {
        }
    }
}
