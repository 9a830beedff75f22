// Stand-in for the game (RoR2 and its sub-namespaces): catalogs, bodies, masters, runs, achievements
// and the global events the plug-in listens to, with only the members the plug-in calls. Events are
// plain delegate fields so a host (test or example) can raise them; methods the plug-in patches with
// Harmony are real methods with the game's names. Not the game: no simulation, networking or UI.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.Achievements;
using RoR2.ContentManagement;
using RoR2.Skills;
using RoR2.Stats;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Lunar, Void }
    public enum SceneIndex { Invalid = -1 }
    public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16 }
    public enum ProcType { Behemoth, ChainLightning = 3 }
    public struct ProcChainMask
    {
        public ulong mask;
        public bool HasProc(ProcType p) => (mask & (1UL << (int)p)) != 0;
    }
    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission }
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard }
    [Flags] public enum DamageType : uint { Generic = 0, Freeze2s = 1 << 8, IgniteOnHit = 1 << 7, ResetCooldownsOnKill = 1 << 10 }

    public struct DamageTypeCombo { public DamageType damageType; public DamageSource damageSource; }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool isValid => value >= 0;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object o) => o is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
    }

    public struct UniquePickup { public PickupIndex pickupIndex; public UniquePickup(PickupIndex p) { pickupIndex = p; } }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public static class PickupCatalog
    {
        public static readonly List<PickupDef> entries = new List<PickupDef>();
        public static PickupDef GetPickupDef(PickupIndex i) => i.value >= 0 && i.value < entries.Count ? entries[i.value] : null;
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Sprite iconSprite;
        public Color buffColor;
        public bool canStack, isDebuff;
    }

    public static class BuffCatalog
    {
        public static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        public static BuffIndex FindBuffIndex(string name)
        {
            int i = buffDefs.FindIndex(b => b.name == name);
            return i < 0 ? BuffIndex.None : (BuffIndex)i;
        }
        public static BuffDef GetBuffDef(BuffIndex i) => (int)i >= 0 && (int)i < buffDefs.Count ? buffDefs[(int)i] : null;
        public static void Register(BuffDef def) { def.buffIndex = (BuffIndex)buffDefs.Count; buffDefs.Add(def); }
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef AffixBlue = Make("AffixBlue"), OnFire = Make("OnFire"), Poisoned = Make("Poisoned"), Blight = Make("Blight"), Cloak = Make("Cloak"), SureProc = Make("SureProc");
        }
        internal static BuffDef Make(string name) { var b = new BuffDef { name = name }; BuffCatalog.Register(b); return b; }
    }

    public static class DLC1Content
    {
        public static class Buffs { public static BuffDef VoidSurvivorCorruptMode = RoR2Content.Make("VoidSurvivorCorruptMode"), StrongerBurn = RoR2Content.Make("StrongerBurn"); }
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public Sprite achievementIcon;
        public bool hidden;
        public Func<string> getHowToUnlockString;
        public Func<string> getUnlockedString;
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public UnlockableDef unlockableDef;
    }

    public class ModelSkinController : MonoBehaviour { public SkinDef[] skins = new SkinDef[0]; public int currentSkinIndex = -1; }
    public class ModelLocator : MonoBehaviour { public Transform modelTransform; }

    public static class BodyCatalog
    {
        public static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        public static readonly Dictionary<BodyIndex, SkinDef[]> skins = new Dictionary<BodyIndex, SkinDef[]>();
        public static int bodyCount => bodyPrefabs.Count;
        public static IEnumerable<GameObject> allBodyPrefabs => bodyPrefabs;
        public static BodyIndex FindBodyIndex(string name)
        {
            int i = bodyPrefabs.FindIndex(p => p.name == name);
            return i < 0 ? BodyIndex.None : (BodyIndex)i;
        }
        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => bodyPrefab ? FindBodyIndex(bodyPrefab.name) : BodyIndex.None;
        public static GameObject FindBodyPrefab(string name) => bodyPrefabs.FirstOrDefault(p => p.name == name);
        public static GameObject GetBodyPrefab(BodyIndex i) => (int)i >= 0 && (int)i < bodyPrefabs.Count ? bodyPrefabs[(int)i] : null;
        public static string GetBodyName(BodyIndex i) => GetBodyPrefab(i)?.name;
        public static SkinDef[] GetBodySkins(BodyIndex i) => skins.TryGetValue(i, out var s) ? s : new SkinDef[0];

        /// <summary>Host helper: catalogues a body prefab whose model carries the given skins.</summary>
        public static BodyIndex Add(string name, params SkinDef[] bodySkins)
        {
            var go = new GameObject(name);
            var body = go.AddComponent<CharacterBody>();
            body.bodyIndex = (BodyIndex)bodyPrefabs.Count;
            var model = new GameObject(name.Replace("Body", "") + "Model");
            model.transform.SetParent(go.transform);
            model.AddComponent<ModelSkinController>().skins = bodySkins;
            go.AddComponent<ModelLocator>().modelTransform = model.transform;
            bodyPrefabs.Add(go);
            return body.bodyIndex;
        }
    }

    public static class SkinCatalog
    {
        /// <summary>Reads each body model's skin controller into the body catalog's skin lists.</summary>
        public static void Init()
        {
            BodyCatalog.skins.Clear();
            foreach (var prefab in BodyCatalog.bodyPrefabs)
            {
                var loc = prefab.GetComponent<ModelLocator>();
                var controller = loc && loc.modelTransform ? loc.modelTransform.GetComponent<ModelSkinController>() : null;
                BodyCatalog.skins[BodyCatalog.FindBodyIndex(prefab.name)] = controller ? controller.skins.ToArray() : new SkinDef[0];
            }
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public string displayNameToken;
        public UnlockableDef unlockableDef;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
    }

    public static class SurvivorCatalog
    {
        public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) => survivorDefs.FirstOrDefault(s => s.bodyPrefab == body);
    }

    public class Language
    {
        public static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            { "UNLOCK_VIA_ACHIEVEMENT_FORMAT", "Complete the \"{0}\" challenge: {1}" },
            { "UNLOCKED_FORMAT", "Unlocked with \"{0}\": {1}" },
        };
        public static Language currentLanguage = new Language();
        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token ?? "", out var s) ? s : token;
        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);
        public static string GetStringFormatted(string token, params object[] args) => string.Format(GetString(token), args);
    }

    public static class RoR2Application
    {
        public static Action onLoad;
        public static Action onFixedUpdate;
    }

    public class NetworkUser : NetworkBehaviour
    {
        public CharacterMaster master;
        public LocalUser localUser;
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;
    }

    public class LocalUser
    {
        public NetworkUser currentNetworkUser;
        public UserProfile userProfile = new UserProfile();
        public CharacterBody cachedBody => currentNetworkUser ? currentNetworkUser.GetCurrentBody() : null;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => localUsersList;
    }

    public class UserProfile
    {
        public string name = "Player";
        public string fileName = "profile";
        public readonly List<string> achievementsList = new List<string>();
        public StatSheet statSheet = new StatSheet();
        public bool HasAchievement(string id) => achievementsList.Contains(id);
        public void AddAchievement(string id, bool isExternal) { if (!achievementsList.Contains(id)) achievementsList.Add(id); }
        public void ApplyDeltaStatSheet(StatSheet deltaStatSheet) { statSheet.Apply(deltaStatSheet); }
    }

    public class MinionOwnership : MonoBehaviour { public CharacterMaster ownerMaster; }

    public struct EquipmentState { public EquipmentIndex equipmentIndex; public EquipmentState(EquipmentIndex i) { equipmentIndex = i; } }

    public class Inventory : MonoBehaviour
    {
        public EquipmentIndex alternateEquipmentIndex = EquipmentIndex.None;
        public readonly List<EquipmentState> equipmentSlots = new List<EquipmentState>();
        public uint GetEquipmentSlotCount() => (uint)equipmentSlots.Count;
        public EquipmentState GetEquipment(uint slot) => slot < equipmentSlots.Count ? equipmentSlots[(int)slot] : new EquipmentState(EquipmentIndex.None);
        public EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public NetworkUser networkUser;
        public void Awake() { instances.Add(this); }
    }

    public class GenericOwnership : MonoBehaviour { public GameObject ownerObject; }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
        public static TeamIndex GetObjectTeam(GameObject go) { var t = go ? go.GetComponent<TeamComponent>() : null; return t ? t.teamIndex : TeamIndex.None; }
    }

    public class InputBankTest : MonoBehaviour { public Vector3 aimDirection = new Vector3(0, 0, 1); }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn, SuperBleed }
        public readonly List<DotIndex> active = new List<DotIndex>();
        public bool HasDotActive(DotIndex i) => active.Contains(i);
        public static DotController FindDotController(GameObject go) => go ? go.GetComponent<DotController>() : null;
    }

    public static class Util
    {
        /// <summary>
        /// Checks only that the object exists and that a server or client is running; the game's
        /// version asks the object's network identity whether this side has authority over it.
        /// </summary>
        public static bool HasEffectiveAuthority(GameObject go) => go && (NetworkServer.active || NetworkClient.active);
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation;
        public GameObject networkedObject;
        public void SetNetworkedObjectReference(GameObject go) { networkedObject = go; }
    }

    public static class EffectManager
    {
        public static readonly List<EffectData> spawned = new List<EffectData>();
        /// <summary>
        /// Only records the effect data; unlike the game's EffectManager, nothing is instantiated
        /// and nothing is sent to clients.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) { spawned.Add(effectData); }
    }

    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static IReadOnlyList<CharacterMaster> readOnlyInstancesList => instancesList;
        public TeamIndex teamIndex = TeamIndex.Player;
        public CharacterBody body;
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public MinionOwnership minionOwnership;
        public bool hasBody => body;
        public CharacterBody GetBody() => body;
        public void Awake() { minionOwnership = gameObject.GetComponent<MinionOwnership>() ?? gameObject.AddComponent<MinionOwnership>(); instancesList.Add(this); }
        /// <summary>Seed of Life / Dio revive: the game revives the body here.</summary>
        public void RespawnExtraLifeHealAndRevive() { }
        /// <summary>An ally's Seed of Life brings the master back without its own extra life.</summary>
        public void Revive() { }
    }

    public class CharacterMotor : MonoBehaviour { public bool isGrounded = true; }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public bool alive = true;
        public float health = 100f, fullHealth = 100f, barrier;
        /// <summary>
        /// Equal to fullHealth in this stub; the game's value also counts the full shield, so a
        /// body here never has shield.
        /// </summary>
        public float fullCombinedHealth => fullHealth;
        public bool isInFrozenState { get { return frozen; } }
        public static Action<HealthComponent, float, ProcChainMask> onCharacterHealServer;
        public float combinedHealthFraction => fullHealth > 0 ? health / fullHealth : 0;
        /// <summary>
        /// The event always gets an empty proc mask and the requested amount, whereas the game's
        /// Heal takes the caller's proc mask and passes it on.
        /// </summary>
        public void Heal(float amount) { health = Math.Min(fullHealth, health + amount); onCharacterHealServer?.Invoke(this, amount, default); }
        public bool frozen;
        public void Awake() { body = gameObject.GetComponent<CharacterBody>(); }
        public void TakeDamage(DamageInfo damageInfo) { TakeDamageProcess(damageInfo); }
        /// <summary>
        /// Subtracts the raw damage and nothing else: unlike the game, no armor, shield, barrier or
        /// on-hit events apply. Any hit carrying Freeze2s sets the frozen flag, even when the
        /// victim survives with health left.
        /// </summary>
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive) return;
            health -= damageInfo.damage;
            if ((damageInfo.damageType.damageType & DamageType.Freeze2s) != 0) frozen = true;
            if (health <= 0f) alive = false;
        }
        public void ProcParry(DamageInfo damageInfo) { }
    }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker;
        public GameObject inflictor;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public CharacterBody attackerBody, victimBody;
        public CharacterMaster attackerMaster, victimMaster;
        public TeamIndex attackerTeamIndex = TeamIndex.Player, victimTeamIndex = TeamIndex.Monster;
        public bool victimIsBoss;
        public float damageDealt;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill secondary;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
        public SkillDef skillDef;
        public string skillName;
        public int stock;
        public int maxStock = 1;
        public float rechargeStopwatch;
        public float GetFinalRechargeInterval() => skillDef ? skillDef.baseRechargeInterval : 0f;
        public void RunRecharge(float dt)
        {
            rechargeStopwatch += dt;
            float interval = GetFinalRechargeInterval();
            while (stock < maxStock && interval > 0 && rechargeStopwatch >= interval) { rechargeStopwatch -= interval; stock++; }
        }
        public void Reset() { stock = maxStock; rechargeStopwatch = 0; }
    }

    public class CharacterBody : MonoBehaviour
    {
        public static Action<CharacterBody> onBodyStartGlobal;
        public static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public BodyIndex bodyIndex = BodyIndex.None;
        public CharacterMaster master;
        public TeamIndex teamIndex = TeamIndex.Player;
        public Texture portraitIcon;
        public bool isBoss, isElite;
        public float radius = 1f, damage = 12f;
        /// <summary>
        /// Read from the health component here; in the game it is a body stat that RecalculateStats
        /// recomputes.
        /// </summary>
        public float maxHealth => healthComponent ? healthComponent.fullHealth : 0f;
        public bool hasCloakBuff => HasBuff(RoR2Content.Buffs.Cloak);
        public TeamComponent teamComponent => gameObject.GetComponent<TeamComponent>();
        public InputBankTest inputBank => gameObject.GetComponent<InputBankTest>();
        public Vector3 corePosition;
        public readonly List<BuffIndex> activeBuffs = new List<BuffIndex>();
        public SkillLocator skillLocator => gameObject.GetComponent<SkillLocator>();
        public HealthComponent healthComponent => gameObject.GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => gameObject.GetComponent<CharacterMotor>();
        public bool HasBuff(BuffIndex b) => activeBuffs.Contains(b);
        public bool HasBuff(BuffDef b) => b && HasBuff(b.buffIndex);
        public int GetBuffCount(BuffDef b) => b ? activeBuffs.Count(x => x == b.buffIndex) : 0;
        /// <summary>
        /// Adds a stack locally with no server check or network sync, both of which the game's
        /// AddBuff has.
        /// </summary>
        public void AddBuff(BuffDef b) { bool first = !HasBuff(b); activeBuffs.Add(b.buffIndex); if (first) OnBuffFirstStackGained(b); }
        public void RemoveBuff(BuffDef b) { activeBuffs.Remove(b.buffIndex); if (!HasBuff(b)) OnBuffFinalStackLost(b); }
        public void OnBuffFirstStackGained(BuffDef buffDef) { UpdateAllTemporaryVisualEffects(); }
        public void OnBuffFinalStackLost(BuffDef buffDef) { UpdateAllTemporaryVisualEffects(); }
        public bool sureProcEffect;
        /// <summary>
        /// Only tracks the SureProc buff as a flag; the game's version switches many temporary
        /// visual effects on the body on and off.
        /// </summary>
        public void UpdateAllTemporaryVisualEffects() { sureProcEffect = HasBuff(RoR2Content.Buffs.SureProc); }
        public void Start() { instancesList.Add(this); onBodyStartGlobal?.Invoke(this); }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo { public Renderer renderer; public Material defaultMaterial; }
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public CharacterBody body;
        /// <summary>
        /// Empty in this stub, so no overlay is ever applied or removed, unlike in the game.
        /// </summary>
        public void UpdateOverlays() { }
        public void UpdateOverlayStates() { }
    }

    public interface IInteractable { }
    public class Interactor : MonoBehaviour { }

    public static class GlobalEventManager
    {
        public static Action<DamageReport> onCharacterDeathGlobal;
        public static Action<DamageReport> onServerDamageDealt;
        public static Action<DamageReport> onDeathProcServer;
        public static Action<Interactor, IInteractable, GameObject> OnInteractionsGlobal;
    }

    public class DifficultyDef { public float scalingValue; public string nameToken; public DifficultyDef(float scaling) { scalingValue = scaling; } }

    public static class DifficultyCatalog
    {
        public static readonly Dictionary<DifficultyIndex, DifficultyDef> defs = new Dictionary<DifficultyIndex, DifficultyDef>
        {
            { DifficultyIndex.Easy, new DifficultyDef(1f) }, { DifficultyIndex.Normal, new DifficultyDef(2f) }, { DifficultyIndex.Hard, new DifficultyDef(3f) },
        };
        public static DifficultyDef GetDifficultyDef(DifficultyIndex i) => defs.TryGetValue(i, out var d) ? d : null;
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static Action<Run> onRunStartGlobal;
        public static Action<Run, GameEndingDef> onServerGameOver;
        public static Action<Run, GameEndingDef> onClientGameOver;
        public int karma;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
    }

    public class GameEndingDef : ScriptableObject { public string cachedName; }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public string baseSceneName => cachedName;
        public SceneType sceneType = SceneType.Stage;
        public int stageOrder;
    }

    public static class SceneCatalog
    {
        public static SceneDef mostRecentSceneDef;
        public static readonly List<SceneDef> sceneDefs = new List<SceneDef>();
        public static SceneIndex FindSceneIndex(string sceneName)
        {
            int i = sceneDefs.FindIndex(d => d.cachedName == sceneName);
            return i < 0 ? SceneIndex.Invalid : (SceneIndex)i;
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance;
        public static Action<Stage> onServerStageBegin;
        public SceneDef sceneDef;
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance;
        public static Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static Action<TeleporterInteraction> onTeleporterChargedGlobal;
    }

    public class PortalStatueBehavior : MonoBehaviour { }
    public class SummonMasterBehavior : MonoBehaviour { }
    public class SeerStationController : MonoBehaviour { }
    public class PurchaseInteraction : MonoBehaviour, IInteractable { public string displayNameToken; }
    public class ChestBehavior : MonoBehaviour { }

    public class EquipmentSlot : MonoBehaviour
    {
        public CharacterBody characterBody;
        public bool ready = true;
        public bool FireScanner() => ready;

        /// <summary>Keeps a Seed of Life revive pending until its delay runs out.</summary>
        public class HealAndReviveLock : MonoBehaviour
        {
            public float age;
            public float delayDuration = 1f;
            public void FixedUpdate()
            {
                age += Time.fixedDeltaTime;
                if (age >= delayDuration)
                {
                    var master = GetComponent<CharacterMaster>();
                    if (master) master.Revive();
                    Destroy(this);
                }
            }
        }
    }

    public class PingerController : MonoBehaviour
    {
        public struct PingInfo { public bool active; public Vector3 origin; public Vector3 normal; public GameObject targetGameObject; }
        public PingInfo currentPing;
        /// <summary>
        /// Stores the ping at once; in the game this is a networking command that runs on the
        /// server.
        /// </summary>
        public void CmdPing(PingInfo incomingPing) { currentPing = incomingPing; }
    }

    public class ScrapperController : MonoBehaviour
    {
        public Interactor interactor;
        /// <summary>
        /// Empty in this stub: no item is taken and no scrap is produced, unlike in the game.
        /// </summary>
        public void BeginScrapping(UniquePickup uniquePickup) { }
    }

    public class MealPrepController : MonoBehaviour
    {
        public Interactor interactor;
        public void BeginCookingServer(Interactor activator) { interactor = activator; }
    }

    public class CharacterSelectController : MonoBehaviour
    {
        public void Awake() { }
    }

    public class AchievementDef
    {
        public string identifier;
        public string unlockableRewardIdentifier;
        public string prerequisiteAchievementIdentifier;
        public string nameToken;
        public string descriptionToken;
        public string[] childAchievementIdentifiers = new string[0];
        public Type type;
        public Type serverTrackerType;
        public ServerAchievementIndex serverIndex = new ServerAchievementIndex { intValue = -1 };
        public AchievementIndex index;
        public uint lunarCoinReward;
        public Sprite achievedIcon;
        public void SetAchievedIcon(Sprite icon) { achievedIcon = icon; }
    }

    public struct AchievementIndex { public int intValue; }
}
