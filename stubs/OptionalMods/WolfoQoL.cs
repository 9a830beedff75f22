// Stand-in for the WolfoQoL_Client mod: the effect replacer that MercSkillColors hands Merc's skill
// effects to; it records each effect it recolours.
using System.Collections.Generic;
using UnityEngine;

namespace WolfoQoL_Client.Skins
{
    public static class EffectReplacer
    {
        public static readonly List<string> activated = new List<string>();
        public static void ActivateMerc(GameObject effect, GameObject owner) { activated.Add(effect.name + "@" + owner.name); }
    }
}
