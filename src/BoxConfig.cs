/*
 * Binds the store prices and box capacity to BepInEx config entries with defaults and allowed
 * ranges, which other code reads through each entry's Value.
 */
using BepInEx.Configuration;

namespace ShotgunAmmoBox
{
    internal class BoxConfig
    {
        public readonly ConfigEntry<int> ShellPrice;
        public readonly ConfigEntry<int> BoxPrice;
        public readonly ConfigEntry<int> Capacity;

        public BoxConfig(ConfigFile cfg)
        {
            ShellPrice = cfg.Bind("Store", "ShellPrice", 100,
                new ConfigDescription(
                    "Credits per shotgun shell in the terminal store ('buy ammo'). Requires restart.",
                    new AcceptableValueRange<int>(0, 10000)));
            BoxPrice = cfg.Bind("Store", "BoxPrice", 400,
                new ConfigDescription(
                    "Credits for an ammo box in the terminal store ('buy ammo box'). Requires restart.",
                    new AcceptableValueRange<int>(0, 10000)));
            // The 1 to 99 range keeps the shell count within the 7 low bits AmmoBoxItem uses in
            // its save data.
            Capacity = cfg.Bind("Box", "Capacity", 20,
                new ConfigDescription(
                    "Shells one box holds. The host's value is used in multiplayer.",
                    new AcceptableValueRange<int>(1, 99)));
        }
    }
}
