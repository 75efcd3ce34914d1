// A small working replacement for LethalLib, which no registry serves: network prefabs, shop items and terminal
// keywords, hooked into the game with Harmony. Written from the plug-in's calls.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        // Prefabs live under an inactive holder, out of the world
        static GameObject holder;

        public static GameObject CreateNetworkPrefab(string name)
        {
            if (holder == null)
            {
                holder = new GameObject("LethalLib prefabs");
                holder.SetActive(false);
            }
            var prefab = new GameObject(name);
            prefab.AddComponent<NetworkObject>();
            prefab.transform.SetParent(holder.transform, false);
            Hooks.Prefabs.Add(prefab);
            return prefab;
        }
    }

    public static class Items
    {
        /// <summary>
        /// buyNode1 and buyNode2 are ignored here, and the purchase reply is built in AddKeywords
        /// from the name and price; LethalLib uses the given nodes for the buy prompt and its
        /// confirmation.
        /// </summary>
        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1, TerminalNode buyNode2, TerminalNode itemInfo, int price) =>
            Hooks.Shop[shopItem] = (itemInfo, price);
    }

    public static class TerminalUtils
    {
        public static TerminalKeyword CreateTerminalKeyword(string word, bool isVerb = false, CompatibleNoun[] compatibleNouns = null,
            TerminalNode specialKeywordResult = null, TerminalKeyword defaultVerb = null, bool accessTerminalObjects = false)
        {
            var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.name = keyword.word = word;
            keyword.isVerb = isVerb;
            keyword.compatibleNouns = compatibleNouns;
            keyword.specialKeywordResult = specialKeywordResult;
            keyword.defaultVerb = defaultVerb;
            keyword.accessTerminalObjects = accessTerminalObjects;
            return keyword;
        }
    }

    [HarmonyPatch]
    static class Hooks
    {
        internal static readonly List<GameObject> Prefabs = new();
        internal static readonly Dictionary<Item, (TerminalNode info, int price)> Shop = new();

        // Patched on first use, before the plug-in patches the same methods, so these run first
        static Hooks() => new Harmony("evaisa.lethallib").PatchAll(typeof(Hooks).Assembly);

        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        [HarmonyPostfix]
        static void RegisterPrefabs(GameNetworkManager __instance) =>
            __instance.GetComponent<NetworkManager>()?.NetworkConfig.Prefabs.Prefabs.AddRange(Prefabs.Select(p => new NetworkPrefab { Prefab = p }));

        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        static void AddShopItems(StartOfRound __instance)
        {
            var items = __instance.allItemsList.itemsList;
            items.AddRange(Shop.Keys.Where(i => !items.Contains(i)));
        }

        // "buy" and "info" of each shop item, under its name in lower case with '-' for spaces
        [HarmonyPatch(typeof(Terminal), "Awake")]
        [HarmonyPostfix]
        static void AddKeywords(Terminal __instance)
        {
            var keywords = __instance.terminalNodes.allKeywords.ToList();
            var buy = keywords.FirstOrDefault(k => k.word == "buy");
            var info = keywords.FirstOrDefault(k => k.word == "info");
            if (buy == null) return;
            foreach (var (item, (infoNode, price)) in Shop)
            {
                string word = item.itemName.ToLowerInvariant().Replace(" ", "-");
                if (keywords.Any(k => k.word == word)) continue;
                var noun = TerminalUtils.CreateTerminalKeyword(word, defaultVerb: buy);
                keywords.Add(noun);
                var order = ScriptableObject.CreateInstance<TerminalNode>();
                order.displayText = $"Ordered {item.itemName} for {price} credits.\n";
                buy.compatibleNouns = buy.compatibleNouns.Append(new CompatibleNoun(noun, order)).ToArray();
                if (infoNode != null && info != null)
                    info.compatibleNouns = info.compatibleNouns.Append(new CompatibleNoun(noun, infoNode)).ToArray();
            }
            __instance.terminalNodes.allKeywords = keywords.ToArray();
        }
    }
}
