// Stand-in for the SkillsReturns mod: Merc's parry states (Focused Strike), which FocusedStrikeTweaks
// and MercSkillColors patch. FireAttackServer grants the 0.3 s immunity that the tweak lengthens.
using EntityStates;
using RoR2;
using UnityEngine;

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
