/*
 * Sets up the plugin when BepInEx loads it, with LethalLib required. Awake stores the logger and
 * config, runs the netcode initializers, loads the asset bundle from beside the plugin DLL,
 * registers the box, and finally applies every Harmony patch.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ShotgunAmmoBox;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log;
    internal static BoxConfig Cfg;

    private void Awake()
    {
        Log = Logger;
        Cfg = new BoxConfig(Config);

        // Runs before the box prefab is created.
        InitNetcodePatcher();
        BoxAssets.Load(Path.Combine(Path.GetDirectoryName(Info.Location), "shotgunammobox"));
        // Must run after assets load, because Register uses the box model when it is present.
        BoxRegistry.Register();

        new Harmony(MyPluginInfo.PLUGIN_GUID).PatchAll();
        Log.LogInfo($"{MyPluginInfo.PLUGIN_NAME} {MyPluginInfo.PLUGIN_VERSION} loaded.");
    }

    /// <summary>
    /// Looks through every type in the assembly and calls each non-public static method that has
    /// RuntimeInitializeOnLoadMethod.
    /// </summary>
    private static void InitNetcodePatcher()
    {
        // Runs every non-public static method marked to initialize on load.
        foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
        foreach (var method in type.GetMethods(BindingFlags.NonPublic | BindingFlags.Static))
            if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length > 0)
                method.Invoke(null, null);
    }
}
