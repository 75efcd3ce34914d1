/*
 * Builds the ammo box's networked prefab and shop item at plugin load, then fills in
 * shell-dependent details once the game's prefabs are known. Register creates the prefab, its
 * model, collider, sound source, scan node, Item asset and AmmoBoxItem behaviour, and it lists the
 * box in the store. Later hooks call RegisterShellShop to find the shotgun shell and list it too,
 * FixupFromGame to copy the shell's animation, sounds and mixer group and switch materials to
 * HDRP/Lit, AddShellAliases to add terminal words, and KeepBoxLast to reorder the item list. All
 * of them share the static Prefab, BoxItem and ShellItem, so Register must run before the rest.
 */
using System.Linq;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace ShotgunAmmoBox;

internal static class BoxRegistry
{
    /// <summary>
    /// Applied to the prefab root and to every model child, including inactive ones, so the whole
    /// box sits on one layer.
    /// </summary>
    private const int PropsLayer = 6;
    /// <summary>
    /// Layer for the scan node child, kept apart from the props layer of the box body.
    /// </summary>
    private const int ScanNodeLayer = 22;

    public static Item BoxItem;
    public static GameObject Prefab;

    /// <summary>The shell item, found once the game's prefabs are known.</summary>
    public static Item ShellItem;
    /// <summary>
    /// Overwritten with the found shell's ammoType in RegisterShellShop; until a shell is found it
    /// keeps this starting value.
    /// </summary>
    public static int ShellAmmoType = 1410;
    private static readonly string[] ShellAliases = { "shotgun", "shell", "shells" };
    /// <summary>
    /// Set only after a shell is actually found. A search that finds nothing leaves it false, so
    /// the next caller, such as StartOfRound.Awake after the main menu, searches again.
    /// </summary>
    private static bool shellsRegistered;
    /// <summary>
    /// Makes the material swap happen once. It is set only after the HDRP/Lit shader is found, so a
    /// call without the shader is retried later.
    /// </summary>
    private static bool litDone;

    public static void Register()
    {
        Prefab = NetworkPrefabs.CreateNetworkPrefab("ShotgunAmmoBox");
        var net = Prefab.GetComponent<NetworkObject>();
        // Netcode will not sync the box's parent on its own when it is reparented.
        net.AutoObjectParentSync = false;
        Prefab.tag = "PhysicsProp";
        Prefab.layer = PropsLayer;
        // One size drives the placeholder cube's scale, the collider's size and center, and the
        // scan node's height. With a height of 0.224 the center is at y 0.112, so the box's bottom
        // sits at the prefab origin.
        var size = new Vector3(0.304f, 0.224f, 0.142f); // placeholder volume and collider

        var model = BoxAssets.BoxModel != null
            ? Object.Instantiate(BoxAssets.BoxModel, Prefab.transform)
            : Placeholder(size);
        model.name = "Model";
        // With worldPositionStays false the model keeps its local pose under the root.
        model.transform.SetParent(Prefab.transform, false);
        foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = PropsLayer;

        var col = Prefab.AddComponent<BoxCollider>();
        col.center = new Vector3(0, size.y / 2f, 0);
        col.size = size;

        // The box's own sound source; its mixer group is taken from the shell at runtime.
        var boxAudio = Prefab.AddComponent<AudioSource>();
        boxAudio.playOnAwake = false;
        boxAudio.spatialBlend = 1;
        boxAudio.rolloffMode = AudioRolloffMode.Linear;
        boxAudio.minDistance = 1;
        boxAudio.maxDistance = 20;

        // The scan node is a trigger child raised to mid-height of the box.
        var scanObject = new GameObject("ScanNode") { layer = ScanNodeLayer };
        scanObject.transform.SetParent(Prefab.transform, false);
        scanObject.transform.localPosition = new Vector3(0, size.y / 2f, 0);
        var scanCollider = scanObject.AddComponent<BoxCollider>();
        scanCollider.isTrigger = true;
        scanCollider.size = Vector3.one * 0.4f;
        var node = scanObject.AddComponent<ScanNodeProperties>();
        node.maxRange = 13;
        node.minRange = 1;
        node.requiresLineOfSight = true;
        node.headerText = "Ammo box";
        // Starts at zero shells; the count on a live box is set at runtime.
        node.subText = "Shells: 0";
        node.nodeType = 0;

        BoxItem = ScriptableObject.CreateInstance<Item>();
        BoxItem.name = "ShotgunAmmoBoxItem";
        BoxItem.itemName = "Ammo box";
        BoxItem.spawnPrefab = Prefab;
        BoxItem.isScrap = false;
        BoxItem.maxValue = 0;
        BoxItem.minValue = 0;
        // The same config price is passed to RegisterShopItem below, so the item and the store
        // agree.
        BoxItem.creditsWorth = Plugin.Cfg.BoxPrice.Value;
        BoxItem.weight = 1.05f;
        BoxItem.twoHanded = false;
        BoxItem.twoHandedAnimation = false;
        BoxItem.canBeGrabbedBeforeGameStart = true;
        BoxItem.itemSpawnsOnGround = true;
        BoxItem.requiresBattery = false;
        BoxItem.saveItemVariable = true; // saves the packed count
        BoxItem.syncUseFunction = false;
        BoxItem.syncInteractLRFunction = false;
        BoxItem.isConductiveMetal = true;
        BoxItem.canBeInspected = false;
        BoxItem.restingRotation = Vector3.zero;
        BoxItem.verticalOffset = 0.05f;
        BoxItem.positionOffset = new Vector3(-0.04f, 0.06f, -0.12f);
        BoxItem.rotationOffset = new Vector3(0, 90, 0);
        // The tooltips start from an empty box at the configured capacity.
        BoxItem.toolTips = AmmoBoxItem.Tips(0, Plugin.Cfg.Capacity.Value);
        // Empty arrays are used rather than nulls, so the variant and clink lists are valid but
        // hold nothing.
        BoxItem.meshVariants = new Mesh[0];
        BoxItem.materialVariants = new Material[0];
        BoxItem.clinkAudios = new AudioClip[0];

        // The behaviour is linked to BoxItem, whose spawnPrefab is this prefab, so the two point
        // at each other.
        var behaviour = Prefab.AddComponent<AmmoBoxItem>();
        behaviour.itemProperties = BoxItem;
        behaviour.grabbable = true;
        behaviour.grabbableToEnemies = true;

        var info = ScriptableObject.CreateInstance<TerminalNode>();
        info.name = "AmmoBoxInfoNode";
        info.clearPreviousText = true;
        info.maxCharactersToType = 25;
        // The capacity is read into the text once, when the item is registered.
        info.displayText =
            $"A steel ammo can that holds up to {Plugin.Cfg.Capacity.Value} " +
            "shotgun shells.\n\n" +
            "Hold it and press [LMB] while looking at a shell to pack it, or " +
            "with no shell in sight to pack every shell you're carrying. " +
            "[Q] takes one out. A shotgun reloads straight from a box in your " +
            "inventory.\n\n";
        LethalLib.Modules.Items.RegisterShopItem(BoxItem, null, null, info, Plugin.Cfg.BoxPrice.Value);
    }

    /// <summary>
    /// Builds an empty root with a collider-less cube child raised by half its height. The prefab's
    /// own BoxCollider is then the only collider, and the name "Placeholder" lets UseLitMaterials
    /// give the cube its fixed color.
    /// </summary>
    private static GameObject Placeholder(Vector3 size)
    {
        var root = new GameObject();
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.DestroyImmediate(box.GetComponent<Collider>());
        box.name = "Placeholder";
        box.transform.SetParent(root.transform, false);
        box.transform.localPosition = new Vector3(0, size.y / 2f, 0);
        box.transform.localScale = size;
        return root;
    }

    /// <summary>Sells loose shells on the store.</summary>
    public static void RegisterShellShop(System.Collections.Generic.IEnumerable<GameObject> prefabs, string where)
    {
        if (shellsRegistered) return;

        GunAmmo ammo = FindShell(prefabs, where);
        if (ammo == null) return;

        shellsRegistered = true;
        ShellItem = ammo.itemProperties;
        ShellAmmoType = ammo.ammoType;
        // Renames the game's shared shell Item. AddShellAliases builds its terminal word from this
        // name.
        ShellItem.itemName = "Shotgun shell";

        var info = ScriptableObject.CreateInstance<TerminalNode>();
        info.name = "ShotgunShellInfoNode";
        info.clearPreviousText = true;
        info.maxCharactersToType = 25;
        info.displayText = "A single 12-gauge shell for the shotgun.\n\n";
        LethalLib.Modules.Items.RegisterShopItem(ShellItem, null, null, info, Plugin.Cfg.ShellPrice.Value);
        Plugin.Log.LogInfo($"Shotgun shells in the store for {Plugin.Cfg.ShellPrice.Value} " +
                           $"credits (found at {where}, ammo type {ShellAmmoType})");
    }

    /// <summary>
    /// Terminal aliases for the shell: each alias becomes a keyword that buys the
    /// shell, and shows its info where the terminal has an info entry for it.
    /// Hooked to the terminal's Awake.
    /// </summary>
    public static void AddShellAliases(Terminal terminal)
    {
        // With no shell found yet, no terminal words are added.
        if (ShellItem == null) return;

        // A working copy is made; the new keywords are written back as one array at the end.
        var keywords = terminal.terminalNodes.allKeywords.ToList();
        TerminalKeyword buyVerb = keywords.FirstOrDefault(k => k.word == "buy");
        TerminalKeyword infoVerb = keywords.FirstOrDefault(k => k.word == "info");
        // For example, "Shotgun shell" becomes "shotgun-shell", which must match an existing buy
        // noun.
        string word = ShellItem.itemName.ToLowerInvariant().Replace(" ", "-");
        // If there is no buy verb or no matching noun, the method warns and stops, adding no
        // aliases.
        CompatibleNoun itemNoun = buyVerb?.compatibleNouns.FirstOrDefault(n => n.noun != null && n.noun.word == word);
        if (itemNoun == null)
        {
            Plugin.Log.LogWarning($"No '{word}' buy keyword in the terminal; shell aliases skipped.");
            return;
        }
        CompatibleNoun infoNoun = infoVerb?.compatibleNouns.FirstOrDefault(n => n.noun != null && n.noun.word == word);

        foreach (string alias in ShellAliases)
        {
            // Skips any word the terminal already knows, including an alias added by an earlier
            // call.
            if (keywords.Any(k => k.word == alias)) continue;
            var keyword = TerminalUtils.CreateTerminalKeyword(alias, false, null, null, buyVerb, false);
            keywords.Add(keyword);
            // Each alias buys through the same result node as the shell's own noun. The arrays are
            // rebuilt because they have a fixed size.
            buyVerb.compatibleNouns = buyVerb.compatibleNouns
                .Append(new CompatibleNoun(keyword, itemNoun.result)).ToArray();
            // An info alias is added only when the shell already has an info entry.
            if (infoNoun != null)
                infoVerb.compatibleNouns = infoVerb.compatibleNouns
                    .Append(new CompatibleNoun(keyword, infoNoun.result)).ToArray();
        }
        terminal.terminalNodes.allKeywords = keywords.ToArray();
    }

    /// <summary>
    /// The network manager's prefabs and prefab lists, plus every loaded shell
    /// and shotgun.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<GameObject> MenuPrefabs(NetworkManager nm)
    {
        // The list may hold nulls and duplicates; FindShell filters them out.
        var list = new System.Collections.Generic.List<GameObject>();
        if (nm != null)
        {
            list.AddRange(nm.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab));
            foreach (var prefabList in nm.NetworkConfig.Prefabs.NetworkPrefabsLists)
                if (prefabList != null) list.AddRange(prefabList.PrefabList.Select(p => p.Prefab));
        }
        // FindObjectsOfTypeAll also returns loaded assets that are not in any scene.
        list.AddRange(Resources.FindObjectsOfTypeAll<GunAmmo>().Select(a => a.gameObject));
        list.AddRange(Resources.FindObjectsOfTypeAll<ShotgunItem>().Select(g => g.gameObject));
        return list;
    }

    private static GunAmmo FindShell(System.Collections.Generic.IEnumerable<GameObject> prefabs, string where)
    {
        var all = prefabs.Where(p => p != null).Distinct().ToList();
        // Distinct drops the same component when it is reached through duplicate prefabs.
        var ammos = all.Select(p => p.GetComponentInChildren<GunAmmo>(true))
            .Where(a => a != null && a.itemProperties != null).Distinct().ToList();
        ShotgunItem gun = all.Select(p => p.GetComponentInChildren<ShotgunItem>(true)).FirstOrDefault(g => g != null);
        Plugin.Log.LogInfo($"[{where}] {all.Count} prefabs, ammo: " +
            $"{string.Join(", ", ammos.Select(a => $"{a.name}/'{a.itemProperties.itemName}' type {a.ammoType}"))}; " +
            $"shotgun takes {(gun != null ? gun.gunCompatibleAmmoID.ToString() : "?")}");

        // The shell whose ammoType equals the first shotgun's gunCompatibleAmmoID is chosen. With
        // no shotgun or no match, the first shell found is used instead.
        GunAmmo ammo = gun != null ? ammos.FirstOrDefault(a => a.ammoType == gun.gunCompatibleAmmoID) : null;
        ammo ??= ammos.FirstOrDefault();
        if (ammo == null) Plugin.Log.LogWarning($"[{where}] no shotgun shell found yet");
        return ammo;
    }

    /// <summary>
    /// Called from StartOfRound.Awake: sell shells from the store and borrow the
    /// shell's grab animation and sounds.
    /// </summary>
    public static void FixupFromGame(StartOfRound sor)
    {
        RegisterShellShop(sor.allItemsList.itemsList.Where(i => i != null).Select(i => i.spawnPrefab), "StartOfRound.Awake");
        // Runs before the ShellItem check, so materials are swapped even when no shell is found.
        UseLitMaterials();

        if (ShellItem == null)
        {
            Plugin.Log.LogWarning("No vanilla shotgun shell found to borrow sounds and animations from.");
            return;
        }

        BoxItem.grabAnim = ShellItem.grabAnim;
        BoxItem.grabAnimationTime = ShellItem.grabAnimationTime;
        BoxItem.grabSFX = ShellItem.grabSFX;
        BoxItem.dropSFX = ShellItem.dropSFX;
        BoxItem.pocketSFX = ShellItem.pocketSFX;
        // Keeps an icon the box already has and borrows the shell's icon only when there is none.
        BoxItem.itemIcon ??= ShellItem.itemIcon;

        // The box's sounds use the shell's mixer group
        AudioSource shellAudio = ShellItem.spawnPrefab.GetComponentInChildren<AudioSource>();
        if (shellAudio != null)
            Prefab.GetComponent<AudioSource>().outputAudioMixerGroup = shellAudio.outputAudioMixerGroup;
    }

    /// <summary>Moves the box to the end of the game's item list.</summary>
    public static void KeepBoxLast(StartOfRound sor)
    {
        var list = sor.allItemsList.itemsList;
        // If the box is not in the list, nothing is added.
        if (!list.Remove(BoxItem)) return;
        list.Add(BoxItem);
    }

    /// <summary>
    /// Replaces every material on the box with an HDRP/Lit one, keeping the
    /// source color; the placeholder gets a fixed dark green.
    /// </summary>
    private static void UseLitMaterials()
    {
        // The shader is checked before the flag, so litDone stays false until HDRP/Lit can be
        // found.
        Shader lit = Shader.Find("HDRP/Lit");
        if (lit == null || litDone) return;
        litDone = true;

        foreach (var r in Prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            // sharedMaterials returns a copy of the array, so the edited array is assigned back
            // after the loop.
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                Material src = mats[i];
                // A missing material, or any material on the placeholder cube, gets the fixed dark
                // green color.
                bool placeholder = src == null || r.name == "Placeholder";
                // A name containing "Metal" gets a smoothness of 0.5 and a metallic value of 0.8.
                // Other materials get a smoothness of 0.3.
                bool metal = !placeholder && src.name.Contains("Metal");
                var litMaterial = new Material(lit)
                {
                    name = (placeholder ? "AmmoBoxPlaceholder" : src.name) + " (Lit)",
                };
                // The source material's _Color is kept if it has that property; otherwise the
                // color is grey.
                litMaterial.SetColor("_BaseColor",
                    placeholder ? new Color(0.13f, 0.15f, 0.07f)
                                : (src.HasProperty("_Color") ? src.color : Color.grey));
                litMaterial.SetFloat("_Smoothness", metal ? 0.5f : 0.3f);
                if (metal) litMaterial.SetFloat("_Metallic", 0.8f);
                mats[i] = litMaterial;
            }
            r.sharedMaterials = mats;
        }
    }
}
