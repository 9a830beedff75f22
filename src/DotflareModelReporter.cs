/*
 * Logs the mesh and material of each mesh or skinned mesh renderer under the object, once per root
 * object and skin, but only for skins whose name token starts with DOTFLARE_SKIN_. Update waits
 * until the skin index has stayed the same for three seconds of unscaled time before reporting.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RoR2;
using UnityEngine;

namespace ChallengingUnlocks {
    // Strictly diagnostic: nothing is changed.
    internal class DotflareModelReporter : MonoBehaviour {
        /// <summary>
        /// Shared by all instances, so each pair of root name and skin token is logged only once.
        /// </summary>
        static readonly HashSet<string> done = new HashSet<string>();
        ModelSkinController msc;
        /// <summary>
        /// -2 differs from any index, including -1, so the first Update always starts a wait; a
        /// reportAt of -1 means no report is pending.
        /// </summary>
        int lastSkin = -2;
        float reportAt = -1;

        void Awake() { msc = GetComponent<ModelSkinController>(); }

        void Update() {
            if (!msc) return;
            int skin = msc.currentSkinIndex;
            if (skin != lastSkin) { lastSkin = skin; reportAt = Time.unscaledTime + 3f; }
            if (reportAt < 0 || Time.unscaledTime < reportAt) return;
            reportAt = -1;
            if (skin < 0 || msc.skins == null || skin >= msc.skins.Length) return;
            SkinDef sd = msc.skins[skin];
            if (!sd || sd.nameToken == null || !sd.nameToken.StartsWith("DOTFLARE_SKIN_")) return;
            string key = transform.root.name + "|" + sd.nameToken;
            if (!done.Add(key)) return;

            StringBuilder sb = new StringBuilder();
            sb.Append("dotflare model report ").Append(transform.root.name).Append(" wearing ").Append(sd.nameToken).Append(':');
            // Inactive children are included, so hidden parts are listed with active=false.
            Renderer[] all = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in all) {
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                Mesh mesh = (r is SkinnedMeshRenderer smr) ? smr.sharedMesh
                    : (r.GetComponent<MeshFilter>() ? r.GetComponent<MeshFilter>().sharedMesh : null);
                Material mat = r.sharedMaterial;
                sb.Append("\n   ").Append(r.name)
                  .Append(": active=").Append(r.gameObject.activeInHierarchy)
                  .Append(" enabled=").Append(r.enabled)
                  .Append(" mesh=").Append(mesh ? mesh.name : "none")
                  .Append(" material=").Append(mat ? mat.name : "none");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }
    }
}
