// Stand-in for the Duller Bandit Cape mod: its assembly (named DullerBanditCape) and its main class's
// static asset bundle, holding the two dull textures that DullerCapeKeeper loads as blank placeholders.
using UnityEngine;

namespace DullerBanditCape
{
    public class DullerBanditCapeMain
    {
        public static AssetBundle assetBundle = Load();

        static AssetBundle Load()
        {
            var bundle = new AssetBundle();
            foreach (var name in new[] { "texBanditAltSkinDiffuseMergedDull", "texBanditAltSkinDiffuseMergedEmissiveDull" })
                bundle.assets[name] = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
            return bundle;
        }
    }
}
