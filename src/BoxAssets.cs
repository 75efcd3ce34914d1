/*
 * Loads the ammo box model from an asset bundle file into BoxModel, leaving it null if the file,
 * bundle or AmmoBox asset is missing, and logs the outcome.
 */
using System.IO;
using UnityEngine;

namespace ShotgunAmmoBox
{
    internal static class BoxAssets
    {
        public static GameObject BoxModel;

        public static void Load(string path)
        {
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning($"No asset bundle at {path}; using a placeholder box.");
                return;
            }
            var bundle = AssetBundle.LoadFromFile(path);
            BoxModel = bundle != null ? bundle.LoadAsset<GameObject>("AmmoBox") : null;
            Plugin.Log.LogInfo($"Loaded ammo box model: {BoxModel != null}");
        }
    }
}
