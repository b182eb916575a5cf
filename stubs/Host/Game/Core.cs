// Stand-in for the game's own managers and helpers (global namespace, as the game has them):
// SemiFunc, the directors and managers, items and stats, inventory, menus, map. Plain: each
// method does the least that lets a fix show; a run sets the state up.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public static partial class SemiFunc
{
    public enum itemVolume { small, medium, large, large_wide, large_high, upgrade, healthPack, power_crystal, large_plus }

    public static bool IsMultiplayer() => GameManager.instance != null && GameManager.instance.gameMode == 1;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo _info) =>
        !IsMultiplayer() || (_info.Sender != null && _info.Sender.IsMasterClient);
    public static bool MenuLevel() => RunManager.instance != null && RunManager.instance.levelCurrent.StartsWith("Menu", StringComparison.Ordinal);
    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelCurrent == "Shop";
    public static bool RunIsArena() => RunManager.instance != null && RunManager.instance.levelCurrent == "Arena";
    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;
    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static bool InputDown(InputKey key) => InputManager.Down.Contains(key);
}

public enum InputKey { Jump, Crouch, Grab, Interact, Inventory1, Inventory2, Inventory3, Map, Chat, ToggleMute, PushToTalk }

/// <summary>Keys held down this frame; a run presses them.</summary>
public static class InputManager
{
    public static readonly HashSet<InputKey> Down = new HashSet<InputKey>();
}

public partial class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int gameMode; // 0 single player, 1 multiplayer
    private void Awake() => instance = this;
}

public partial class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    private void Awake() => instance = this;
    private void Start() { }
}

public partial class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public string levelCurrent = "Level";
    internal List<PlayerVoiceChat> voiceChats = new List<PlayerVoiceChat>();
    private void Awake() => instance = this;
}

public partial class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    internal bool toggleMute;
    internal string networkJoinServerName;
    private void Awake() => instance = this;
}

public partial class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    private void Start() => instance = this;
}

public partial class NetworkConnect : MonoBehaviourPunCallbacks
{
    public bool joinFailed;

    // The game gives up and goes back to the main menu.
    public override void OnJoinRoomFailed(short returnCode, string _cause)
    {
        joinFailed = true;
        Debug.Log("Join room failed: " + _cause);
        if (RunManager.instance != null) RunManager.instance.levelCurrent = "Menu Main";
    }

    public override void OnJoinedRoom() => joinFailed = false;
}

public partial class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchasedTotal = new Dictionary<string, int>();
    public Dictionary<string, int> item = new Dictionary<string, int>();
    public Dictionary<string, Dictionary<int, string>> playerInventory = new Dictionary<string, Dictionary<int, string>>();
    private void Awake() => instance = this;

    public void PlayerInventoryUpdate(string _steamID, string itemName, int spot)
    {
        if (!playerInventory.TryGetValue(_steamID, out var slots)) playerInventory[_steamID] = slots = new Dictionary<int, string>();
        slots[spot] = itemName;
    }

    // Items the game spawns keep their saved name; any other item gets a new one.
    public void ItemFetchName(string itemName, ItemAttributes itemAttributes, int photonViewID)
    {
        itemAttributes.instanceName = itemName + "/" + photonViewID;
    }

    public void ItemAdd(string itemName, ItemAttributes itemAttributes = null, int photonViewID = -1)
    {
        string key = itemName + "/" + item.Count;
        item[key] = 100;
        if (itemAttributes != null) itemAttributes.instanceName = key;
    }

    public void StuffNeedingResetAtTheEndOfAScene() { }
    public void ResetAllStats() { item.Clear(); itemsPurchased.Clear(); itemsPurchasedTotal.Clear(); playerInventory.Clear(); }
}

public partial class PunManager : MonoBehaviour
{
    public static PunManager instance;
    private void Awake() => instance = this;

    public class ItemSpawn
    {
        public Item item;
        public ItemSpawn(Item item) { this.item = item; }
    }

    public List<GameObject> spawned = new List<GameObject>();

    // Bought items go to free truck spots of their volume type; what doesn't fit isn't spawned.
    public void TruckPopulateItemVolumes(List<ItemSpawn> _itemSpawns)
    {
        var free = ItemManager.instance.itemVolumes.ToList();
        foreach (var spawn in _itemSpawns)
        {
            var volume = free.FirstOrDefault(v => v.itemVolume == spawn.item.itemVolume);
            if (volume == null) continue;
            free.Remove(volume);
            SpawnItem(spawn.item, volume.transform.position);
        }
    }

    public GameObject SpawnItem(Item item, Vector3 position)
    {
        var go = new GameObject(item.itemName);
        go.transform.position = position;
        go.AddComponent<ItemAttributes>().item = item;
        spawned.Add(go);
        return go;
    }

    public void SetItemNameLOGIC(string _name, int photonViewID, ItemAttributes _itemAttributes = null)
    {
        var view = PhotonView.Find(photonViewID);
        var attributes = view != null ? view.GetComponent<ItemAttributes>() : _itemAttributes;
        if (attributes != null) attributes.instanceName = _name;
    }
}

public partial class Item : ScriptableObject
{
    public string itemName;
    public SemiFunc.itemVolume itemVolume;
}

public partial class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string instanceName;
}

public partial class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
}

public partial class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    private void Awake() => instance = this;
}

public partial class ItemEquippable : MonoBehaviour
{
    public int equippedSpot = -1;
    public int equippedBy;
    public bool IsEquipped() => equippedSpot >= 0;

    public void RequestEquip(int spot, int physGrabberPhotonViewID)
    {
        equippedSpot = spot;
        equippedBy = physGrabberPhotonViewID;
        var spots = Inventory.instance != null ? Inventory.instance.GetAllSpots() : null;
        if (spots != null && spot < spots.Count && spots[spot] != null) spots[spot].currentItem = this;
    }
}

public partial class ItemValuableBox : MonoBehaviour
{
    internal List<PhysGrabObject> validObjectsInBox = new List<PhysGrabObject>();

    // Takes what lies in the box into its list.
    public void OnObjectsFound(List<PhysGrabObject> found)
    {
        validObjectsInBox.Clear();
        validObjectsInBox.AddRange(found);
    }
}

public partial class ValuableObject : MonoBehaviour { }

public partial class Inventory : MonoBehaviour
{
    public static Inventory instance;
    internal List<InventorySpot> inventorySpots = new List<InventorySpot>();
    private void Awake() => instance = this;
    public List<InventorySpot> GetAllSpots() => inventorySpots;
}

public partial class InventorySpot : MonoBehaviour
{
    public int inventorySpotIndex;
    public ItemEquippable currentItem;
    internal float appliedLayoutOffsetX;

    private void Start()
    {
        var inventory = Inventory.instance;
        if (inventory == null) return;
        while (inventory.inventorySpots.Count <= inventorySpotIndex) inventory.inventorySpots.Add(null);
        inventory.inventorySpots[inventorySpotIndex] = this;
    }
}

public partial class EnergyUI : MonoBehaviour
{
    private void Start() { }
}

public partial class Map : MonoBehaviour
{
    public static Map Instance;
    public bool Active;
    private void Awake() => Instance = this;
}

public partial class MapToolController : MonoBehaviour
{
    public static MapToolController instance;
    internal bool Active;
    private void Awake() => instance = this;
}

public partial class MapCustom : MonoBehaviour
{
    internal MapCustomEntity mapCustomEntity;
}

public partial class MapCustomEntity : MonoBehaviour { }

public partial class PlayerCollisionStand : MonoBehaviour
{
    public static PlayerCollisionStand instance;
    private void Awake() => instance = this;
}

public partial class CameraCrouchPosition : MonoBehaviour
{
    public static CameraCrouchPosition instance;
    private void Awake() => instance = this;
}

public partial class Enemy : MonoBehaviour { }
