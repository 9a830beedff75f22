// Stand-in for the EnemiesReturns add-on: the Judgement mission's ending state and its event, raised
// when the Arraign boss is defeated.
using System;

namespace EnemiesReturns
{
    public static class EnemiesReturnsPlugin { public const string GUID = "com.Viliger.EnemiesReturns"; }
}

namespace EnemiesReturns.ModdedEntityStates.Judgement.Mission
{
    public class Ending : EntityStates.EntityState
    {
        public static Action onArraignDefeated;
        public override void OnEnter() { base.OnEnter(); onArraignDefeated?.Invoke(); }
    }
}
