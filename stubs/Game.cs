/*
 * Stand-in for the game's own types that the plugins read and patch, in the global namespace and
 * with the private field names the patches use. The game's logic is left out: what stays is plain
 * state that the host sets (who is the master, which level runs, run progress) and a plain price
 * for the unpatched GetValue.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class SemiFunc
{
    public enum itemType { item_upgrade, healthPack, power_crystal, item_tool }
    public enum itemSecretShopType { none }

    /// <summary>The level that runs now: "Shop", "Level" or "Lobby". Set by the host.</summary>
    public static string CurrentLevel = "Lobby";

    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsShop() => CurrentLevel == "Shop";
    public static bool RunIsLevel() => CurrentLevel == "Level";
}

public class GameManager
{
    /// <summary>Set by the host: false in single player.</summary>
    public static bool IsMultiplayer;

    public static bool Multiplayer() => IsMultiplayer;
}

public class StatsManager
{
    public static StatsManager instance = new StatsManager();
    public readonly Dictionary<string, int> itemsUpgradesPurchased = new Dictionary<string, int>();

    public int GetItemsUpgradesPurchased(string itemName) =>
        itemsUpgradesPurchased.TryGetValue(itemName, out var count) ? count : 0;
}

public class RunManager
{
    public static RunManager instance = new RunManager();
    public int levelsCompleted;
}

public class Item : ScriptableObject { }

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    // Read only by the price patch, through reflection.
#pragma warning disable CS0414
    private float itemValueMultiplier = 4f;
    private float upgradeValueIncrease = 0.5f;
    private float healthPackValueIncrease = 0.05f;
    private float crystalValueIncrease = 0.2f;
#pragma warning restore CS0414

    private void Awake()
    {
        instance = this;
    }

    public void ShopInitialize() { }
}

public class ItemAttributes : MonoBehaviour
{
    private int value;
    private float itemValueMin;
    private float itemValueMax;
    private SemiFunc.itemType itemType;
    private string itemAssetName;
    private string itemName;
    private PhotonView photonView;

    public int Value => value;

    /// <summary>What the game copies from the item's data when it spawns. Called by the host.</summary>
    public void Setup(string assetName, SemiFunc.itemType type, float valueMin, float valueMax)
    {
        itemAssetName = assetName;
        itemName = assetName;
        itemType = type;
        itemValueMin = valueMin;
        itemValueMax = valueMax;
        photonView = GetComponent<PhotonView>() ?? gameObject.AddComponent<PhotonView>();
    }

    /// <summary>The unpatched price: the rolled value in thousands, rounded up.</summary>
    public void GetValue()
    {
        value = (int)Mathf.Ceil(Random.Range(itemValueMin, itemValueMax) / 1000f);
    }
}

public class MapLayer : MonoBehaviour
{
    public int layer;
}

public class Module : MonoBehaviour { }

public class MapModule : MonoBehaviour
{
    public Module module;
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    public bool Active;
    public float Scale = 0.1f;
    public List<MapLayer> Layers = new List<MapLayer>();
    public List<MapModule> MapModules = new List<MapModule>();
    public Transform OverLayerParent;
    public GameObject ActiveParent;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>Layers stack upwards, one unit apart.</summary>
    public Vector3 GetLayerPosition(int layerIndex) => new Vector3(0f, layerIndex, 0f);

    public void ActiveSet(bool active)
    {
        Active = active;
    }
}
