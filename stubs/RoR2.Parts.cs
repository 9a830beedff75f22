// Stand-in for the game's skill, stat, content, UI and projectile parts (RoR2.Skills, RoR2.Stats,
// RoR2.ContentManagement, RoR2.UI, RoR2.Projectile): catalogs and records with only the members the
// plug-in calls. Content providers are run by ContentManager.LoadContent, as the game's loader would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public EntityStates.SerializableEntityStateType activationState;
        public float baseRechargeInterval;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
        }
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
    }

    public static class SkillCatalog
    {
        private static SkillFamily[] skillFamilies = new SkillFamily[0];
        private static SkillDef[] skillDefs = new SkillDef[0];
        public static IEnumerable<SkillDef> allSkillDefs => skillDefs;
        public static void SetSkillFamilies(SkillFamily[] newSkillFamilies) { skillFamilies = newSkillFamilies.ToArray(); }
        public static void SetSkillDefs(SkillDef[] newSkillDefs) { skillDefs = newSkillDefs.ToArray(); }
    }
}

namespace RoR2.Stats
{
    public class StatDef { public string name; public StatDef(string name) { this.name = name; } }

    public class PerBodyStatDef
    {
        public static readonly PerBodyStatDef killsAgainst = new PerBodyStatDef("killsAgainst");
        private readonly string prefix;
        private readonly Dictionary<string, StatDef> defs = new Dictionary<string, StatDef>();
        private PerBodyStatDef(string prefix) { this.prefix = prefix; }
        public StatDef FindStatDef(string bodyName)
        {
            if (BodyCatalog.FindBodyIndex(bodyName) == BodyIndex.None) return null;
            if (!defs.TryGetValue(bodyName, out var d)) defs[bodyName] = d = new StatDef(prefix + "." + bodyName);
            return d;
        }
    }

    public class StatSheet
    {
        private readonly Dictionary<StatDef, double> values = new Dictionary<StatDef, double>();
        public double GetStatValueAsDouble(StatDef def) => def != null && values.TryGetValue(def, out var v) ? v : 0;
        public void PushStatValue(StatDef def, double value) { values[def] = GetStatValueAsDouble(def) + value; }
        public void Apply(StatSheet delta) { foreach (var p in delta.values) PushStatValue(p.Key, p.Value); }
    }
}

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T>
    {
        private readonly List<T> items = new List<T>();
        public void Add(T[] newItems) { items.AddRange(newItems); }
        public T[] ToArray() => items.ToArray();
        public int Length => items.Count;
    }

    public class ContentPack
    {
        public string identifier;
        public NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        /// <summary>
        /// Copies only the identifier, unlockables and buffs, the only collections this stub's pack
        /// has; the game's ContentPack.Copy carries over every asset collection.
        /// </summary>
        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.unlockableDefs.Add(src.unlockableDefs.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray());
        }
    }

    public class LoadStaticContentAsyncArgs { public float progress; public void ReportProgress(float p) { progress = p; } }
    public class GetContentPackAsyncArgs { public float progress; public ContentPack output = new ContentPack(); public void ReportProgress(float p) { progress = p; } }
    public class FinalizeAsyncArgs { public float progress; public void ReportProgress(float p) { progress = p; } }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static CollectContentPackProvidersDelegate collectContentPackProviders;
        public static SkillFamily[] skillFamilies = new SkillFamily[0];
        public static readonly List<ContentPack> loadedContentPacks = new List<ContentPack>();

        /// <summary>Collects every provider and runs its three steps; registers the buffs it gives.</summary>
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var p in providers)
            {
                Run(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var args = new GetContentPackAsyncArgs();
                Run(p.GenerateContentPackAsync(args));
                Run(p.FinalizeAsync(new FinalizeAsyncArgs()));
                // Only buffs that have no index yet are catalogued here; unlockables stay in the
                // pack, whereas the game's loader feeds every kind of content in each pack into
                // its catalogs.
                foreach (var b in args.output.buffDefs.ToArray()) if (b && b.buffIndex == BuffIndex.None) BuffCatalog.Register(b);
                loadedContentPacks.Add(args.output);
            }
        }
        /// <summary>
        /// Drains the enumerator at once and ignores what it yields, where the game's loader steps
        /// providers over several frames.
        /// </summary>
        private static void Run(IEnumerator e) { while (e.MoveNext()) { } }
    }
}

namespace RoR2.UI
{
    public class InspectInfo { public bool isDynamicInspectInfo; public PickupIndex dynamicInspectPickupIndex; }

    public class InspectPanelController : MonoBehaviour
    {
        public InspectInfo shown;
        public void Show(InspectInfo info, bool dynamic = false) { shown = info; }
    }

    public class AchievementListPanelController : MonoBehaviour
    {
        private static readonly List<string> order = new List<string>();
        private static void BuildAchievementListOrder()
        {
            order.Clear();
            order.AddRange(AchievementManager.allAchievementDefs.Select(d => d.identifier));
        }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo { public GameObject projectilePrefab; public GameObject owner; public float damage; }
}
