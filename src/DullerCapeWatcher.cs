/*
 * Each LateUpdate, passes every skinned mesh's shared material and every base renderer's default
 * material on this model to DullerCapeKeeper.Fix. The renderer list is cached and rebuilt only on
 * a skin change or after a timer runs out.
 */
using RoR2;
using UnityEngine;

namespace ChallengingUnlocks {
    internal class DullerCapeWatcher : MonoBehaviour {
        CharacterModel model;
        ModelSkinController msc;
        SkinnedMeshRenderer[] renderers = new SkinnedMeshRenderer[0];
        /// <summary>
        /// -2 differs from every skin index and from the -1 used when there is no skin controller,
        /// so the first frame always rescans.
        /// </summary>
        int lastSkin = -2;
        float refreshAt;

        void Awake() { model = GetComponent<CharacterModel>(); msc = GetComponent<ModelSkinController>(); }

        void LateUpdate() {
            try {
                int si = msc ? msc.currentSkinIndex : -1;
                // The list is rescanned on a skin change or every half second of unscaled time, so
                // slowed or paused game time does not stop refreshes.
                if (si != lastSkin || Time.unscaledTime >= refreshAt) {
                    lastSkin = si;
                    refreshAt = Time.unscaledTime + 0.5f;
                    renderers = GetComponentsInChildren<SkinnedMeshRenderer>();
                }
                // Destroyed renderers fail Unity's object truth check and are skipped.
                for (int i = 0; i < renderers.Length; i++) if (renderers[i]) DullerCapeKeeper.Fix(renderers[i].sharedMaterial);
                if (model && model.baseRendererInfos != null)
                    for (int i = 0; i < model.baseRendererInfos.Length; i++) DullerCapeKeeper.Fix(model.baseRendererInfos[i].defaultMaterial);
            } catch { }
        }
    }
}
