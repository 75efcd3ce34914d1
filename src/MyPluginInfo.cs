/*
 * Holds the plugin's GUID, name and version as constants.
 */
namespace ShotgunAmmoBox;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "ShotgunAmmoBox";
    public const string PLUGIN_NAME = "ShotgunAmmoBox";
    public const string PLUGIN_VERSION = "0.1.0";
}
