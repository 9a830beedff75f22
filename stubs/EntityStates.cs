// Stand-in for the game's entity states (EntityStates.*): a state machine on a GameObject and the few
// states the plug-in patches or reads, with their patched methods as real methods.
using System;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge { get; set; }
        public GameObject gameObject => outer ? outer.gameObject : null;
        public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
    }

    public class StunState : EntityState { }

    public struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "Body";
        public EntityStates.EntityState state;
        public void SetState(EntityStates.EntityState newState)
        {
            state?.OnExit();
            state = newState;
            if (state != null) { state.outer = this; state.OnEnter(); }
        }
        public static EntityStateMachine FindByCustomName(GameObject go, string name)
        {
            foreach (var m in go.GetComponents<EntityStateMachine>()) if (m.customName == name) return m;
            return null;
        }
    }
}

namespace EntityStates.VoidSurvivor.CorruptMode
{
    public class CorruptMode : EntityState
    {
        /// <summary>
        /// This only advances fixedAge. The game's CorruptMode does its corruption upkeep in this
        /// method, so a patch here sees none of that work.
        /// </summary>
        public override void FixedUpdate() { base.FixedUpdate(); }
    }
}

namespace EntityStates.TimedChest
{
    public class Opening : EntityState
    {
        public static Action onOpened;
        public override void OnEnter() { base.OnEnter(); onOpened?.Invoke(); }
    }
}

namespace EntityStates.Captain.Weapon
{
    public class CallAirstrikeBase : EntityState
    {
        public GameObject projectilePrefab;
        public virtual void ModifyProjectile(ref FireProjectileInfo fireProjectileInfo) { fireProjectileInfo.projectilePrefab = projectilePrefab; }
    }
}

namespace EntityStates.Merc
{
    public class Evis : EntityState { public static GameObject hitEffectPrefab; }
}

namespace EntityStates.FalseSonBoss
{
    public class SkyJumpDeathState : EntityState
    {
        public static event Action falseSonDeathEvent;
        public override void OnEnter() { base.OnEnter(); falseSonDeathEvent?.Invoke(); }
    }
}
