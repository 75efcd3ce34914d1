/*
 * Turns a grabbable item into a shell container whose count, total scrap value and capacity live
 * in network variables written only by the server. Owner-side input handlers check the local
 * counts, then send server RPCs. Those RPCs recheck the counts, change the variables, spawn or
 * despawn shell objects and play a clink on every client. Changes to count or capacity fire
 * Refresh, which rewrites the scan text and the holder's control tips. Count and value are packed
 * into one int for saving and unpacked on load.
 */
using GameNetcodeStuff;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace ShotgunAmmoBox
{
    public class AmmoBoxItem : GrabbableObject
    {
        private const int GrabMask = 1073742656;
        /// <summary>
        /// The save data keeps the shell count in this many low bits: 7 bits hold 0 to 127, above
        /// the config's capacity ceiling of 99.
        /// </summary>
        private const int SaveCountBits = 7;

        // networked count and capacity: the box's single source of truth
        readonly NetworkVariable<int> netShells = new NetworkVariable<int>();
        readonly NetworkVariable<int> netValue = new NetworkVariable<int>();      // total scrap value of the shells
        /// <summary>
        /// Starts at 20 and is replaced on the server by the configured capacity at spawn.
        /// </summary>
        readonly NetworkVariable<int> netCapacity = new NetworkVariable<int>(20);

        public int Shells => netShells.Value;
        public int Capacity => netCapacity.Value;

        /// <summary>
        /// Control tip lines for the holder; the first line matches the scan node text built in
        /// Refresh.
        /// </summary>
        public static string[] Tips(int shells, int capacity) => new[]
        {
            $"Shells: {shells}/{capacity}", "Pack shells : [LMB]", "Take shell : [Q]",
        };

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            if (IsServer) netCapacity.Value = Plugin.Cfg.Capacity.Value;
            // Subscribed on every peer, so each client's scan text and tips follow server writes;
            // the direct Refresh call below covers the values present at spawn.
            netShells.OnValueChanged += (_, _) => Refresh();
            netCapacity.OnValueChanged += (_, _) => Refresh();
            Refresh();
        }

        void Refresh()
        {
            var node = GetComponentInChildren<ScanNodeProperties>();
            if (node != null) node.subText = $"Shells: {Shells}/{Capacity}";
            // Tips are rewritten only for the local player holding the box in hand, not when it is
            // pocketed.
            if (IsOwner && isHeld && !isPocketed && playerHeldBy == GameNetworkManager.Instance.localPlayerController)
                SetControlTipsForItem();
        }

        public override void SetControlTipsForItem()
        {
            HUDManager.Instance.ChangeControlTipMultiple(Tips(Shells, Capacity), true, itemProperties);
        }

        public override void EquipItem()
        {
            base.EquipItem();
            // Marks the holder as carrying a Q/E usable item; PocketItem and DiscardItem clear the
            // flag before their base calls.
            if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = true;
        }

        public override void PocketItem()
        {
            if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = false;
            base.PocketItem();
        }

        public override void DiscardItem()
        {
            if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = false;
            base.DiscardItem();
        }

        // left click, pack: if you are looking at a loose shell, take it in directly;
        // otherwise sweep filler shells from your inventory until the box is full.
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (!buttonDown || playerHeldBy == null || !IsOwner) return;
            // This local check only gives quick feedback; the server RPCs check capacity again.
            if (Shells >= Capacity)
            {
                HUDManager.Instance.DisplayTip("Ammo box", "It's full.", isWarning: false);
                return;
            }

            var cam = playerHeldBy.gameplayCamera.transform;
            // Looks for a loose shotgun shell within grab distance along the camera's line of
            // sight; a held shell or any other ammo type falls through to packing from the
            // inventory.
            if (Physics.Raycast(new Ray(cam.position, cam.forward), out var hit,
                playerHeldBy.grabDistance, GrabMask)
                && hit.collider.GetComponentInParent<GunAmmo>() is { } loose
                && IsShotgunShell(loose) && !loose.isHeld)
            {
                StoreShellServerRpc(loose.NetworkObject);
                return;
            }

            PackInventory(playerHeldBy);
        }

        void PackInventory(PlayerControllerB player)
        {
            // Space is computed from this client's copy of the counts, and the loop stops once
            // that many shells are taken.
            int space = Capacity - Shells, packed = 0, value = 0;
            for (int i = 0; i < player.ItemSlots.Length && packed < space; i++)
            {
                if (player.ItemSlots[i] is GunAmmo ammo && IsShotgunShell(ammo))
                {
                    value += ammo.scrapValue;
                    packed++;
                    // Each matching shell is destroyed as it is counted, and its scrap value goes
                    // into the running total sent to the server.
                    player.DestroyItemInSlotAndSync(i);
                }
            }
            if (packed == 0)
            {
                HUDManager.Instance.DisplayTip("Ammo box",
                    "Look at a shotgun shell, or carry some, to pack them.", isWarning: false);
                return;
            }
            // One RPC carries the whole batch, so the server applies a single clamp to both count
            // and value.
            AddShellsServerRpc(packed, value);
        }

        public override void ItemInteractLeftRight(bool right)
        {
            base.ItemInteractLeftRight(right);
            // Only the non-right direction takes a shell, matching the [Q] tip; the base handler
            // still runs for both directions.
            if (right || playerHeldBy == null || !IsOwner) return;
            if (Shells <= 0)
            {
                HUDManager.Instance.DisplayTip("Ammo box", "It's empty.", isWarning: false);
                return;
            }
            TakeShellServerRpc((int)playerHeldBy.playerClientId);
        }

        /// <summary>
        /// Entry point for reloads: removes one shell on the server through TakeOne and spawns
        /// nothing.
        /// </summary>
        public void ConsumeForReload() => ConsumeServerRpc();

        [ServerRpc(RequireOwnership = false)]
        void StoreShellServerRpc(NetworkObjectReference shellRef)
        {
            if (!shellRef.TryGet(out var netObject)) return;
            var shell = netObject.GetComponent<GunAmmo>();
            // Checked again on the server because the shell may have been picked up, or the box
            // filled, after the client's raycast.
            if (shell == null || shell.isHeld || Shells >= Capacity) return;
            netShells.Value++;
            netValue.Value += shell.scrapValue;
            netObject.Despawn();
            ClinkClientRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        void AddShellsServerRpc(int count, int value)
        {
            if (count <= 0 || value < 0) return;
            // Clamped to the server's free space; for example count 5, value 50 and 3 free slots
            // give added 3 and share 50 * 3 / 5 = 30.
            int added = Mathf.Min(count, Capacity - Shells);
            if (added <= 0) return;
            // only the shells that fit carry their share of the value,
            // and the total stays within what the save data can hold
            long share = (long)value * added / count;
            // int.MaxValue >> 7 is 16777215, the largest value that survives the shift left by 7
            // in GetItemDataToSave.
            long maxValue = int.MaxValue >> SaveCountBits;
            netShells.Value = Shells + added;
            netValue.Value = (int)System.Math.Min(netValue.Value + share, maxValue);
            ClinkClientRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        void ConsumeServerRpc() => TakeOne();

        [ServerRpc(RequireOwnership = false)]
        void TakeShellServerRpc(int playerId)
        {
            // Does nothing when the box is empty or no shell item is registered to spawn.
            if (Shells <= 0 || BoxRegistry.ShellItem == null) return;
            int value = TakeOne();
            var player = StartOfRound.Instance.allPlayerScripts[playerId];
            var throwDir = Vector3.ProjectOnPlane(player.gameplayCamera.transform.forward,
                Vector3.up).normalized;
            // Places the shell 0.6 units ahead along the horizontal view direction and 0.8 units
            // above the player's position.
            var spawnPos = player.transform.position + throwDir * 0.6f + Vector3.up * 0.8f;
            bool inShip = player.isInHangarShipRoom || player.isInElevator;
            // The parent follows where the player stands: the ship's elevator transform inside the
            // ship or elevator, otherwise the round's scrap container.
            var parent = inShip
                ? StartOfRound.Instance.elevatorTransform
                : RoundManager.Instance.spawnedScrapContainer;
            var shell = Object.Instantiate(
                BoxRegistry.ShellItem.spawnPrefab, spawnPos, Quaternion.identity, parent);
            var item = shell.GetComponent<GrabbableObject>();
            item.fallTime = 0f;
            item.isInElevator = inShip;
            item.isInShipRoom = player.isInHangarShipRoom;
            item.isInFactory = player.isInsideFactory;
            var net = shell.GetComponent<NetworkObject>();
            net.Spawn(destroyWithScene: false);
            // Sends the slice returned by TakeOne to all clients as the new shell's scrap value.
            RoundManager.Instance.SyncScrapValuesClientRpc(
                new NetworkObjectReference[] { net }, new[] { value });
            ClinkClientRpc();
        }

        // removes one shell, handing back an even slice of the box's total value
        int TakeOne()
        {
            if (Shells <= 0) return 0;
            // Integer division gives each shell an even slice and leaves the remainder with the
            // last one; a value of 100 over 3 shells yields 33, then 33, then 34.
            int value = netValue.Value / Shells;
            netShells.Value--;
            netValue.Value -= value;
            return value;
        }

        [ClientRpc]
        void ClinkClientRpc()
        {
            // Runs on every client and stays silent when no shell item or grab clip is available.
            var clip = BoxRegistry.ShellItem != null ? BoxRegistry.ShellItem.grabSFX : null;
            if (clip != null) GetComponent<AudioSource>().PlayOneShot(clip);
        }

        // save: count in the low bits, total scrap value above
        public override int GetItemDataToSave() => Shells | (netValue.Value << SaveCountBits);
        public override void LoadItemSaveData(int saveData)
        {
            // Writes happen only on the server or before the box is spawned; a spawned client
            // returns without writing.
            if (IsSpawned && !IsServer) return;
            // Unpacking 38412 gives 38412 & 127 = 12 shells and 38412 >> 7 = 300 value.
            netShells.Value = saveData & ((1 << SaveCountBits) - 1);
            netValue.Value = saveData >> SaveCountBits;
        }

        /// <summary>
        /// Null-safe; ammo counts as a shell only when its ammoType equals the registered shotgun
        /// type.
        /// </summary>
        public static bool IsShotgunShell(GunAmmo ammo) =>
            ammo != null && ammo.ammoType == BoxRegistry.ShellAmmoType;
    }
}
