// Stand-in for the game's own classes that the plug-in uses: their fields, and the little behaviour that the
// plug-in hooks or calls (the shotgun's reload, the player's item slots, the HUD written to the console).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName, grabAnim;
    public GameObject spawnPrefab;
    public bool isScrap, twoHanded, twoHandedAnimation, canBeGrabbedBeforeGameStart, itemSpawnsOnGround,
        requiresBattery, saveItemVariable, syncUseFunction, syncInteractLRFunction, isConductiveMetal, canBeInspected;
    public int maxValue, minValue, creditsWorth;
    public float weight, verticalOffset, grabAnimationTime;
    public Vector3 restingRotation, positionOffset, rotationOffset;
    public string[] toolTips = new string[0];
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public AudioClip[] clinkAudios;
    public AudioClip grabSFX, dropSFX, pocketSFX;
    public Sprite itemIcon;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange, minRange, nodeType;
    public bool requiresLineOfSight;
    public string headerText, subText;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable, grabbableToEnemies, isHeld, isPocketed, isInElevator, isInShipRoom, isInFactory;
    public PlayerControllerB playerHeldBy;
    public int scrapValue;
    public float fallTime;

    public virtual void EquipItem() { }
    public virtual void PocketItem() { }
    public virtual void DiscardItem() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void ItemInteractLeftRight(bool right) { }
    public virtual void SetControlTipsForItem() => HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }
}

public class GunAmmo : GrabbableObject
{
    public int ammoType;
}

public class ShotgunItem : GrabbableObject
{
    public int gunCompatibleAmmoID, shellsLoaded;

    // [E] reloads one shell from the inventory
    public override void ItemInteractLeftRight(bool right)
    {
        base.ItemInteractLeftRight(right);
        // Here Q (right false) does nothing and the reload takes effect at once. In the game, Q
        // toggles the safety and the reload plays a timed animation before the shell count rises.
        if (!right || shellsLoaded >= 2) return;
        int slot = FindAmmoInInventory();
        if (slot == -1) return;
        shellsLoaded++;
        playerHeldBy.DestroyItemInSlotAndSync(slot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private int FindAmmoInInventory()
    {
        for (int i = 0; i < playerHeldBy.ItemSlots.Length; i++)
            if (playerHeldBy.ItemSlots[i] is GunAmmo ammo && ammo.ammoType == gunCompatibleAmmoID) return i;
        return -1;
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    void Awake() => Instance = this;
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false) => Console.WriteLine($"[tip] {headerText}: {bodyText}");
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null) =>
        Console.WriteLine("[controls] " + string.Join(" | ", allLines));
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    void Start() => Instance = this;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public Transform elevatorTransform;
    public AllItemsList allItemsList;
    void Awake() => Instance = this;
    /// <summary>
    /// Empty in this stub, whereas the game's StartOfRound.Start sets up the round and the ship.
    /// </summary>
    void Start() { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public Transform spawnedScrapContainer;
    void Awake() => Instance = this;

    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length; i++)
            if (spawnedScrap[i].TryGet(out var net)) net.GetComponent<GrabbableObject>().scrapValue = allScrapValue[i];
    }
}

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes;
    void Awake() { }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords;
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb, accessTerminalObjects;
    public CompatibleNoun[] compatibleNouns;
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

public class CompatibleNoun(TerminalKeyword noun, TerminalNode result)
{
    public TerminalKeyword noun = noun;
    public TerminalNode result = result;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public bool equippedUsableItemQE, isInHangarShipRoom, isInElevator, isInsideFactory;
        public Camera gameplayCamera;
        public float grabDistance;
        public ulong playerClientId;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            ItemSlots[itemSlot].NetworkObject.Despawn();
            ItemSlots[itemSlot] = null;
        }
    }
}
