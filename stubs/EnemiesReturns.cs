// Stand-in for the EnemiesReturns add-on: its plug-in with its own "Enable Anointed Skins" setting,
// and the Judgement mission's ending state whose event is raised when the Arraign boss is defeated.
using System;
using BepInEx;
using BepInEx.Configuration;

namespace EnemiesReturns
{
    [BepInPlugin(GUID, "EnemiesReturns", "0.0.0")]
    public class EnemiesReturnsPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.Viliger.EnemiesReturns";
        public static ConfigEntry<bool> EnableAnointedSkins;
        public void Awake() { EnableAnointedSkins = Config.Bind("Anointed", "Enable Anointed Skins", true, "Generates Anointed skins."); }
    }
}

namespace EnemiesReturns.ModdedEntityStates.Judgement.Mission
{
    public class Ending : EntityStates.EntityState
    {
        public static Action onArraignDefeated;
        public override void OnEnter() { base.OnEnter(); onArraignDefeated?.Invoke(); }
    }
}
