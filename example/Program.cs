// The example host: does the part of BepInEx and the game in starting the plug-in, then takes a player's
// commands, one a line (see the README).
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using ShotgunAmmoBox;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

// Start has to run first: Run reads Player, Terminal and StartOfRound.Instance, which Start sets.
Host.Start();
for (string line; (line = Console.ReadLine()) != null;) Host.Run(line);

public static class Host
{
    public static PlayerControllerB Player;
    public static Terminal Terminal;
    public static Item ShotgunItem, ShellItem;
    /// <summary>
    /// Index into Player.ItemSlots of the equipped slot; it starts at 0 and only Hold changes it.
    /// </summary>
    public static int Held;
    const string SaveFile = "ship.sav";

    public static void Start()
    {
        // BepInEx loads the plug-in
        new GameObject("BepInEx").AddComponent<Plugin>().gameObject.SendMessage("Awake");

        // The main menu, with the game's shotgun and shell among its network prefabs
        var gun = new GameObject("ShotgunItem");
        gun.AddComponent<NetworkObject>();
        // Must equal the shell's ammoType below: the shotgun's reload only takes GunAmmo whose
        // ammoType matches this ID.
        gun.AddComponent<ShotgunItem>().gunCompatibleAmmoID = 1410;
        ShotgunItem = NewItem("Shotgun", gun);
        // The layer and the box collider are what Physics.Raycast tests: it hits only BoxColliders
        // on objects whose layer bit is in the mask.
        var shell = new GameObject("GunAmmo") { layer = 6 };
        shell.AddComponent<NetworkObject>();
        shell.AddComponent<GunAmmo>().ammoType = 1410;
        shell.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
        shell.AddComponent<AudioSource>().outputAudioMixerGroup = new() { name = "SFX" };
        ShellItem = NewItem("Ammo", shell);
        ShellItem.grabSFX = new AudioClip { name = "ShellGrab" };
        ShellItem.dropSFX = new AudioClip { name = "ShellDrop" };
        ShellItem.pocketSFX = new AudioClip { name = "ShellPocket" };
        ShellItem.itemIcon = new Sprite { name = "ShellIcon" };

        Player = new GameObject("Player").AddComponent<PlayerControllerB>();
        Player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        Player.gameplayCamera.transform.SetParent(Player.transform);
        Player.gameplayCamera.transform.localPosition = new Vector3(0, 1.6f, 0);
        Player.grabDistance = 3;
        Player.isInHangarShipRoom = Player.isInElevator = true;

        var menu = new GameObject("NetworkManager");
        menu.AddComponent<NetworkManager>().NetworkConfig.Prefabs.Prefabs.AddRange(new[] { gun, shell }.Select(p => new NetworkPrefab { Prefab = p }));
        menu.AddComponent<GameNetworkManager>().localPlayerController = Player;
        // The plug-in's Awake ran above, before this call and the two Awake calls below. So
        // whatever it registered with LethalLib is in place when the LethalLib postfixes on
        // GameNetworkManager.Start, StartOfRound.Awake and Terminal.Awake copy it into the game.
        menu.SendMessage("Start");

        // The ship
        var ship = new GameObject("Ship");
        var round = ship.AddComponent<StartOfRound>();
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        // This order fixes the indices that save and load use: shotgun 0, shell 1, then the shop
        // items that the StartOfRound.Awake postfix appends.
        round.allItemsList.itemsList.AddRange(new[] { ShotgunItem, ShellItem });
        round.allPlayerScripts = new[] { Player };
        round.elevatorTransform = new GameObject("Elevator").transform;
        ship.AddComponent<RoundManager>().spawnedScrapContainer = new GameObject("Scrap").transform;
        ship.AddComponent<HUDManager>();
        ship.SendMessage("Awake");
        Terminal = new GameObject("Terminal").AddComponent<Terminal>();
        Terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        // Both verbs start with no nouns; the Terminal.Awake postfix adds them, and adds nothing
        // when no "buy" keyword exists.
        Terminal.terminalNodes.allKeywords = new[] { Verb("buy"), Verb("info") };
        Terminal.gameObject.SendMessage("Awake");
        ship.SendMessage("Start");
    }

    static Item NewItem(string name, GameObject prefab)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name;
        item.spawnPrefab = prefab;
        // Links item and prefab both ways; the prefab must already carry a GrabbableObject, or
        // this throws.
        prefab.GetComponent<GrabbableObject>().itemProperties = item;
        return item;
    }

    static TerminalKeyword Verb(string word)
    {
        var verb = ScriptableObject.CreateInstance<TerminalKeyword>();
        verb.word = word;
        verb.isVerb = true;
        // Empty, not null: the Terminal.Awake postfix extends it with Enumerable.Append, which
        // throws on null.
        verb.compatibleNouns = new CompatibleNoun[0];
        return verb;
    }

    public static void Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var held = Player.ItemSlots[Held];
        var items = StartOfRound.Instance.allItemsList.itemsList;
        // A blank line gives null and matches no case, so nothing happens.
        switch (words.FirstOrDefault())
        {
            case "terminal":
                var verb = Terminal.terminalNodes.allKeywords.FirstOrDefault(k => k.isVerb && k.word == words.ElementAtOrDefault(1));
                // Words are joined with '-', the form the LethalLib postfix makes from item names:
                // "terminal buy ammo box" looks for verb "buy" and noun "ammo-box". An unknown
                // verb or noun prints "Unknown word: buy ammo box".
                var noun = string.Join("-", words.Skip(2));
                Console.WriteLine(verb?.compatibleNouns.FirstOrDefault(n => n.noun.word == noun)?.result.displayText
                                  ?? $"Unknown word: {string.Join(" ", words.Skip(1))}");
                break;
            case "give":
                int slot = Array.IndexOf(Player.ItemSlots, null);
                // Any name but box or shell gives a shotgun, and the optional third word is the
                // scrap value, so "give shell 5" spawns a shell worth 5.
                Player.ItemSlots[slot] = Carried(Spawn(words[1] switch
                {
                    "box" => BoxItem, "shell" => ShellItem, _ => ShotgunItem,
                }, Player.transform.position, words.Length > 2 ? int.Parse(words[2]) : 0));
                Hold(slot);
                break;
            case "belt":
                // Replaces the belt item directly and marks it pocketed, without EquipItem and
                // without changing Held.
                Player.ItemOnlySlot = Carried(Spawn(BoxItem, Player.transform.position, 0));
                Player.ItemOnlySlot.isPocketed = true;
                break;
            case "hold":
                Hold(int.Parse(words[1]));
                break;
            // With an empty slot no case matches, and drop is ignored.
            case "drop" when held != null:
                // DiscardItem runs while isHeld and playerHeldBy are still set, so an override can
                // still reach the player; only then are they cleared.
                held.DiscardItem();
                held.isHeld = false;
                held.playerHeldBy = null;
                Player.ItemSlots[Held] = null;
                break;
            case "look":
                var eye = Player.gameplayCamera.transform;
                // With the stub's fixed forward (0, 0, 1) and the camera 1.6 above a player at the
                // origin, this shell lands at (0, 1.6, 1.5).
                Spawn(ShellItem, eye.position + eye.forward * 1.5f, int.Parse(words[1]));
                break;
            case "lmb":
                held?.ItemActivate(true);
                break;
            case "q" or "e":
                held?.ItemInteractLeftRight(words[0] == "e");
                break;
            case "inv":
                // Slots 0 to 3 come first, then the belt, e.g. "0: Shotgun, value 0, 1 loaded", or
                // "2: -" when the slot is empty.
                foreach (var (name, item) in Player.ItemSlots.Select((item, i) => (i.ToString(), item)).Append(("belt", Player.ItemOnlySlot)))
                    Console.WriteLine($"{name}: " + (item == null ? "-" : $"{item.itemProperties.itemName}, value {item.scrapValue}") + item switch
                    {
                        AmmoBoxItem box => $", Shells {box.Shells}/{box.Capacity}",
                        ShotgunItem gun => $", {gun.shellsLoaded} loaded",
                        _ => "",
                    });
                break;
            case "scan":
                foreach (var box in Boxes())
                {
                    var node = box.GetComponentInChildren<ScanNodeProperties>();
                    Console.WriteLine($"{node.headerText}: {node.subText}");
                }
                break;
            case "save":
                // Overwrites the file with one line per spawned box: its allItemsList index and
                // the integer from GetItemDataToSave, e.g. "2 5".
                File.WriteAllLines(SaveFile, Boxes().Select(b => $"{items.IndexOf(b.itemProperties)} {b.GetItemDataToSave()}"));
                break;
            case "load":
                // Each line spawns a new item at the origin, worth 0, and hands it the saved
                // integer. Boxes already present stay, so loading after a save adds a second copy
                // of each.
                foreach (var saved in File.ReadAllLines(SaveFile).Select(l => l.Split(' ').Select(int.Parse).ToArray()))
                    Spawn(items[saved[0]], Vector3.zero, 0).LoadItemSaveData(saved[1]);
                break;
        }
    }

    static Item BoxItem => StartOfRound.Instance.allItemsList.itemsList.Find(i => i.itemName == "Ammo box");

    /// <summary>
    /// The filter drops the prefab, which FindObjectsOfTypeAll also returns but which is not
    /// spawned; only clones made by Spawn count.
    /// </summary>
    public static AmmoBoxItem[] Boxes() => Resources.FindObjectsOfTypeAll<AmmoBoxItem>().Where(b => b.IsSpawned).ToArray();

    // A delivery: a new instance of the item's prefab, spawned on the network
    static GrabbableObject Spawn(Item item, Vector3 position, int value)
    {
        var go = Object.Instantiate(item.spawnPrefab, position, Quaternion.identity, StartOfRound.Instance.elevatorTransform);
        var grabbable = go.GetComponent<GrabbableObject>();
        // Set before NetworkObject.Spawn, so OnNetworkSpawn overrides already see the value.
        grabbable.scrapValue = value;
        go.GetComponent<NetworkObject>().Spawn();
        return grabbable;
    }

    static GrabbableObject Carried(GrabbableObject item)
    {
        item.isHeld = true;
        item.playerHeldBy = Player;
        return item;
    }

    // Pockets the held item, then equips the one in the slot
    static void Hold(int slot)
    {
        var previous = Player.ItemSlots[Held];
        // Picking the slot already held skips pocketing and just equips it again.
        if (previous != null && slot != Held)
        {
            previous.isPocketed = true;
            previous.PocketItem();
        }
        Held = slot;
        var item = Player.ItemSlots[slot];
        // An empty slot still becomes Held, so a later drop, lmb, q or e does nothing.
        if (item == null) return;
        item.isPocketed = false;
        item.EquipItem();
        item.SetControlTipsForItem();
    }
}
