// Test fixtures: small stand-ins of the optional mods whose code the plug-in patches at load
// (ArtificerExtended, WolfoQoL, Skillsmas, SkillsReturns). The plug-in finds them by name.
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace ArtificerExtended.Unlocks
{
    public class AbsoluteZeroUnlock
    {
        public static bool granted;
        /// <summary>Unlocks when Mithrix dies frozen.</summary>
        public void ExecuteMithrixCheck(DamageReport report, HealthComponent victim, DamageInfo damageInfo)
        {
            granted = victim.isInFrozenState && victim.body.bodyIndex == BodyCatalog.FindBodyIndex("BrotherHurtBody");
        }
    }
}

namespace WolfoQoL_Client.Skins
{
    public static class EffectReplacer
    {
        public static readonly List<string> activated = new List<string>();
        public static void ActivateMerc(GameObject effect, GameObject owner) { activated.Add(effect.name + "@" + owner.name); }
    }
}

namespace Skillsmas.SkillStates.Merc
{
    public class BladeRollState : EntityState
    {
        public static GameObject swirlEffectPrefab = new GameObject("Swirl"), hitEffectPrefab = new GameObject("RollHit");
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }
}

namespace SkillsReturns.SkillStates.Merc.Parry
{
    public class PrepParry : EntityState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class FireParry : EntityState
    {
        public static float damageCoefficient = 3f, perfectDamageCoefficient = 5f;
        public static GameObject startEffect = new GameObject("ParryStart"), impactEffect = new GameObject("ParryImpact"), slashEffect;
        public static BuffDef parryBuff;
        public int parryCount;
        public float immunity;
        public static GameObject startSeen;
        public override void OnEnter() { base.OnEnter(); startSeen = startEffect; }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
        public void FireAttack() { }
        public void FireAttackServer() { immunity = 0.3f; }
    }
}
