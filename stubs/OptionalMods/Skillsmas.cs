// Stand-in for the Skillsmas mod: Merc's Riptide (blade roll) state, whose effects MercSkillColors
// recolours.
using EntityStates;
using UnityEngine;

namespace Skillsmas.SkillStates.Merc
{
    public class BladeRollState : EntityState
    {
        public static GameObject swirlEffectPrefab = new GameObject("Swirl"), hitEffectPrefab = new GameObject("RollHit");
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }
}
