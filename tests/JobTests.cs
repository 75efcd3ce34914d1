/*
 * Tests drive the ShotgunAmmoBox plug-in through the example host, which runs in this process and
 * prints to the console. The static constructor sends console output into one shared buffer before
 * the host starts, so tests can search the startup log. Run feeds command lines to Host.Run, and
 * Capture returns only the text written meanwhile. The player, store and item lists are shared
 * between tests, so item tests first call EmptyHands. One test instead launches a fresh host
 * process in a temporary folder, with its own settings file and bundle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using ShotgunAmmoBox;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in, Harmony's patches and the example's world are process-wide
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    /// <summary>
    /// Holds every line the host prints for the whole run; tests either search all of it or slice
    /// the part written during their own commands.
    /// </summary>
    static readonly StringWriter Out = new();

    static JobTests()
    {
        // The redirect must come before Host.Start, or the load-time warning, version and
        // shell-store lines checked by the first and third tests would miss the buffer.
        Console.SetOut(Out);
        Host.Start();
    }

    static string Capture(Action action)
    {
        // Notes the buffer length before the action, so that with 120 characters already written
        // the result is Out.ToString()[120..].
        int from = Out.GetStringBuilder().Length;
        action();
        return Out.ToString()[from..];
    }

    static string Run(params string[] lines) => Capture(() => Array.ForEach(lines, Host.Run));

    /// <summary>
    /// Clears the item slots, the belt-only slot and the held index, so a box given next lands in
    /// slot 0 where Slot(0) expects it.
    /// </summary>
    static void EmptyHands()
    {
        Array.Clear(Host.Player.ItemSlots);
        Host.Player.ItemOnlySlot = null;
        Host.Held = 0;
    }

    /// <summary>
    /// The cast throws if slot i holds some other item.
    /// </summary>
    static AmmoBoxItem Slot(int i) => (AmmoBoxItem)Host.Player.ItemSlots[i];
    /// <summary>
    /// Takes the last spawned GunAmmo in the order FindObjectsOfTypeAll returns them.
    /// </summary>
    static GunAmmo NewestShell() => Resources.FindObjectsOfTypeAll<GunAmmo>().Last(a => a.IsSpawned);

    [Fact]
    public void LoadsWithThePlaceholderAndSellsTheBox()
    {
        // No bundle sits next to the test assembly, so the prefab is built from the placeholder
        // hierarchy checked below.
        Assert.Contains("[Warning:ShotgunAmmoBox] No asset bundle at", Out.ToString());
        Assert.Contains("[Info   :ShotgunAmmoBox] ShotgunAmmoBox 0.1.0 loaded.", Out.ToString());
        var parts = BoxRegistry.Prefab.GetComponentsInChildren<Transform>(true).Select(t => t.name);
        Assert.Equal(new[] { "ShotgunAmmoBox", "Model", "Placeholder", "ScanNode" }, parts);
        Assert.Same(BoxRegistry.Prefab, BoxRegistry.BoxItem.spawnPrefab);
        var shown = Run("terminal buy ammo box", "terminal info ammo box");
        Assert.Contains("Ordered Ammo box for 400 credits.", shown);
        Assert.Contains("A steel ammo can that holds up to 20 shotgun shells.", shown);
    }

    [Fact]
    public void FreshStartReadsTheSettingsFileAndTheBundle()
    {
        // Copies the build output so the child host gets its own working folder, config and bundle
        // file without touching this process's state.
        var dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(dir, "shotgunammobox"), "");
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        // ShellPrice 5 changes the shell price, and the scan reading 0/1 shows that a Capacity of
        // 0 ends up as one.
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "ShotgunAmmoBox.cfg"),
            "[Store]\nShellPrice = 5\n\n[Box]\nCapacity = 0\n");
        var host = Process.Start(new ProcessStartInfo("dotnet", "Example.dll")
            { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true });
        host.StandardInput.Write("terminal buy shell\nterminal buy ammo box\ngive box\nscan\n");
        // Closing standard input ends the command stream, so the host exits and ReadToEnd can
        // return.
        host.StandardInput.Close();
        var shown = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.Contains("Loaded ammo box model: True", shown);
        Assert.Contains("Ordered Shotgun shell for 5 credits.", shown);
        Assert.Contains("Ordered Ammo box for 400 credits.", shown);
        Assert.Contains("Ammo box: Shells: 0/1", shown);
    }

    [Fact]
    public void SellsTheGameShellFoundAtTheMenu()
    {
        Assert.Contains("Shotgun shells in the store for 100 credits (found at main menu, ammo type 1410)", Out.ToString());
        var shown = Run("terminal buy shotgun shell", "terminal info shotgun shell");
        Assert.Contains("Ordered Shotgun shell for 100 credits.", shown);
        Assert.Contains("A single 12-gauge shell for the shotgun.", shown);
    }

    [Fact]
    public void ShellSearchPrefersTheShotgunAmmoAndRetriesLater()
    {
        // The private flag is reset through reflection so RegisterShellShop searches again; an
        // empty prefab list leaves it false, which lets a later call retry.
        var registered = typeof(BoxRegistry).GetField("shellsRegistered", BindingFlags.NonPublic | BindingFlags.Static);
        var other = new GameObject("Other ammo");
        var ammo = other.AddComponent<GunAmmo>();
        ammo.ammoType = 7;
        ammo.itemProperties = ScriptableObject.CreateInstance<Item>();
        registered.SetValue(null, false);
        BoxRegistry.RegisterShellShop(new GameObject[0], "main menu");
        Assert.False((bool)registered.GetValue(null));
        // The ammo with type 7 comes first, yet the shell with ammo type 1410 is the one chosen.
        BoxRegistry.RegisterShellShop(new[] { other, Host.ShotgunItem.spawnPrefab, Host.ShellItem.spawnPrefab }, "StartOfRound.Awake");
        // Removes the extra ammo so later searches over all GunAmmo objects do not find it.
        Object.DestroyImmediate(other);
        Assert.Same(Host.ShellItem, BoxRegistry.ShellItem);
        Assert.Equal(1410, BoxRegistry.ShellAmmoType);
    }

    [Fact]
    public void ShellWordsOrderAndDescribeTheShell()
    {
        var order = Run("terminal buy shotgun-shell");
        // Each alias must give exactly the same output as the full keyword.
        foreach (var word in new[] { "shotgun", "shell", "shells" })
            Assert.Equal(order, Run("terminal buy " + word));
        Assert.Equal(Run("terminal info shotgun-shell"), Run("terminal info shells"));
    }

    [Fact]
    public void ShellWordsAreAddedOnceAndNeedTheBuyWord()
    {
        int words = Host.Terminal.terminalNodes.allKeywords.Length;
        // Running Awake a second time must leave the keyword count unchanged.
        Host.Terminal.gameObject.SendMessage("Awake");
        Assert.Equal(words, Host.Terminal.terminalNodes.allKeywords.Length);
        // A terminal with no keywords at all makes the plug-in log that the buy keyword is
        // missing.
        var bare = new GameObject().AddComponent<Terminal>();
        bare.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        bare.terminalNodes.allKeywords = new TerminalKeyword[0];
        Assert.Contains("No 'shotgun-shell' buy keyword in the terminal", Capture(() => bare.gameObject.SendMessage("Awake")));
    }

    [Fact]
    public void BoxBorrowsFromTheShellAndTurnsLit()
    {
        var box = BoxRegistry.BoxItem;
        Assert.Equal(new object[] { "ShellGrab", "ShellDrop", "ShellPocket", "ShellIcon" },
            new Object[] { box.grabSFX, box.dropSFX, box.pocketSFX, box.itemIcon }.Select(o => o.name));
        Assert.Equal("SFX", BoxRegistry.Prefab.GetComponent<AudioSource>().outputAudioMixerGroup.name);
        var material = BoxRegistry.Prefab.GetComponentInChildren<MeshRenderer>(true).sharedMaterials.Single();
        Assert.Equal("AmmoBoxPlaceholder (Lit)", material.name);
        Assert.Equal("HDRP/Lit", material.shader.name);
        Assert.Equal(new Color(0.13f, 0.15f, 0.07f), material.GetColor("_BaseColor"));

        // An icon already set on the box survives FixupFromGame, which fills in only what is
        // missing.
        var own = new Sprite();
        box.itemIcon = own;
        BoxRegistry.FixupFromGame(StartOfRound.Instance);
        Assert.Same(own, box.itemIcon);
    }

    [Fact]
    public void BoxMovesToTheEndOfTheItemList()
    {
        var items = StartOfRound.Instance.allItemsList.itemsList;
        // Adds a dummy item after the box so that Start has to move the box back to the end.
        items.Add(ScriptableObject.CreateInstance<Item>());
        var others = items.Where(i => i != BoxRegistry.BoxItem).ToList();
        StartOfRound.Instance.gameObject.SendMessage("Start");
        Assert.Equal(others.Append(BoxRegistry.BoxItem), items);
        // The box is last after Start, so the dummy sits second to last and removing it restores
        // the shared list.
        items.RemoveAt(items.Count - 2);
    }

    [Fact]
    public void BoxShowsItsCountOnScanAndInTheTips()
    {
        EmptyHands();
        // "give shell N" gives one shell worth N; holding the box in slot 0 and clicking packs one
        // shell, so the count reads 1/20.
        var shown = Run("give box", "give shell 3", "hold 0", "lmb", "scan");
        Assert.Contains("[controls] Shells: 0/20 | Pack shells : [LMB] | Take shell : [Q]", shown);
        Assert.Contains("[controls] Shells: 1/20", shown);
        Assert.Equal("Shells: 1/20", Slot(0).GetComponentInChildren<ScanNodeProperties>().subText);
    }

    [Fact]
    public void PacksTheShellLookedAt()
    {
        EmptyHands();
        Run("give box", "look 30");
        var shell = NewestShell();
        Run("lmb");
        Assert.DoesNotContain(shell, Resources.FindObjectsOfTypeAll<GunAmmo>());
        // Save data packs the shell count into the low 7 bits and the total value above them: 1 |
        // 30 << 7 is 3841.
        Assert.Equal(1 | 30 << 7, Slot(0).GetItemDataToSave());
    }

    [Fact]
    public void PacksCarriedShellsUntilFull()
    {
        EmptyHands();
        Run("give box");
        // Starts at 19 shells worth 190, so packing the 10-credit shell fills the box at 200 and
        // the 20-credit shell stays in slot 2.
        Slot(0).LoadItemSaveData(19 | 190 << 7);
        Run("give shell 10", "give shell 20", "hold 0", "lmb");
        Assert.Equal(20 | 200 << 7, Slot(0).GetItemDataToSave());
        Assert.Null(Host.Player.ItemSlots[1]);
        Assert.Equal(20, Host.Player.ItemSlots[2].scrapValue);
        Assert.Contains("[tip] Ammo box: It's full.", Run("lmb"));
        EmptyHands();
        Assert.Contains("[tip] Ammo box: Look at a shotgun shell, or carry some, to pack them.", Run("give box", "lmb"));
    }

    [Fact]
    public void TakesAShellWithAnEvenSliceOfTheValue()
    {
        EmptyHands();
        // Shells worth 4 and 6 give two shells worth 10; Q takes one worth 10 / 2 = 5 and leaves
        // one worth 5.
        Run("give box", "look 4", "lmb", "look 6", "lmb", "q");
        Assert.Equal(5, NewestShell().scrapValue);
        Assert.Equal(1 | 5 << 7, Slot(0).GetItemDataToSave());
        // The first Q takes the last shell, and the second reports the box empty.
        Assert.Contains("[tip] Ammo box: It's empty.", Run("q", "q"));
    }

    [Fact]
    public void ShotgunReloadsFromAHeldBox()
    {
        EmptyHands();
        // The shotgun loads one shell and the box in slot 0 drops from 1 to 0.
        Run("give box", "look 8", "lmb", "give shotgun", "e");
        Assert.Equal(1, ((ShotgunItem)Host.Player.ItemSlots[1]).shellsLoaded);
        Assert.Equal(0, Slot(0).Shells);
    }

    [Fact]
    public void ReloadTakesALooseShellFirstThenTheBeltBox()
    {
        EmptyHands();
        // The belt box goes to ItemOnlySlot, the hand box to slot 0, the loose shell to slot 1 and
        // the shotgun to slot 2.
        Run("belt box", "give box", "give shell 5", "give shotgun");
        var belt = (AmmoBoxItem)Host.Player.ItemOnlySlot;
        belt.LoadItemSaveData(2);
        // The first reload uses the loose shell and leaves the belt box at 2; the second takes one
        // from the belt.
        Run("e");
        Assert.Null(Host.Player.ItemSlots[1]);
        Assert.Equal(2, belt.Shells);
        Run("e");
        Assert.Equal(1, belt.Shells);
        Assert.Equal(2, ((ShotgunItem)Host.Player.ItemSlots[2]).shellsLoaded);
    }

    [Fact]
    public void SavedBoxesComeBackWithCountAndValue()
    {
        EmptyHands();
        Run("give box", "look 9", "lmb");
        // Boxes that exist before the save; after loading, only the new ones are compared, in
        // order, by their packed count and value.
        var saved = Host.Boxes();
        Run("save", "load");
        Assert.Equal(saved.Select(b => b.GetItemDataToSave()), Host.Boxes().Except(saved).Select(b => b.GetItemDataToSave()));
    }

    [Fact]
    public void OnlyTheHeldBoxTakesQ()
    {
        EmptyHands();
        Run("give box");
        // The QE flag follows whichever item is held: on for the box, off after a shell is given
        // or the box is dropped.
        Assert.True(Host.Player.equippedUsableItemQE);
        Run("give shell 1");
        Assert.False(Host.Player.equippedUsableItemQE);
        Run("hold 0");
        Assert.True(Host.Player.equippedUsableItemQE);
        Run("drop");
        Assert.False(Host.Player.equippedUsableItemQE);
    }
}
