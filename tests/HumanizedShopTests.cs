using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using HumanizedShop;
using Photon.Pun;
using UnityEngine;
using Xunit;

// Harmony patches and the stand-ins' game state are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HumanizedShopTests
{
    // The plugin keeps its first instance, so one is loaded per run, from a hand-edited config.
    private static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "humanizedshop-" + Guid.NewGuid());
    private static string LoadedConfig;
    private static readonly PluginBase Plugin = Load();

    private static PluginBase Load()
    {
        Paths.ConfigPath = ConfigPath;
        Directory.CreateDirectory(ConfigPath);
        // Writing Probability = 150 before the plugin binds its settings lets
        // Load_BindsClampedSettingsAndPatchesTheGame check that the bound value is clamped to 100.
        File.WriteAllText(Path.Combine(ConfigPath, PluginBase.PluginGUID + ".cfg"), "[General]\nProbability = 150\n");
        // Creates the shop manager whose static instance the ShopInitialize tests call.
        new GameObject("Shop Manager").AddComponent<ShopManager>();
        var plugin = new GameObject("BepInEx_Manager").AddComponent<PluginBase>();
        // The file is read after AddComponent, so it holds what the plugin wrote back when binding
        // its settings, not the text written above.
        LoadedConfig = File.ReadAllText(Path.Combine(ConfigPath, PluginBase.PluginGUID + ".cfg"));
        return plugin;
    }

    public HumanizedShopTests()
    {
        Set("Enable", true);
        Set("Probability", 0);
        PluginBase._rebate = 0f;
        GameManager.IsMultiplayer = false;
        PhotonNetwork.IsMasterClient = true;
        SemiFunc.CurrentLevel = "Shop";
        RunManager.instance.levelsCompleted = 0;
        StatsManager.instance.itemsUpgradesPurchased.Clear();
    }

    /// <summary>
    /// Assigning BoxedValue goes through the bound config entry, so the plugin reads the new value
    /// on its next check.
    /// </summary>
    private static void Set(string key, object value) => Plugin.Config["General", key].BoxedValue = value;

    private static ItemAttributes Price(string name, SemiFunc.itemType type, float value)
    {
        var item = new GameObject(name).AddComponent<ItemAttributes>();
        item.Setup(name, type, value, value);
        // GetValue is the patched method, so the returned item already carries the plugin's price.
        item.GetValue();
        return item;
    }

    /// <summary>
    /// Console.Out is restored in finally, so an action that throws cannot leave later tests
    /// writing into a dead buffer.
    /// </summary>
    private static string Capture(Action action)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    [Fact]
    public void Load_BindsClampedSettingsAndPatchesTheGame()
    {
        Assert.Contains("Probability = 100", LoadedConfig);
        Assert.True(PluginBase.GetEnable());
        Assert.Contains(PluginBase.PluginGUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemAttributes), "GetValue")).Owners);
        Assert.Contains(PluginBase.PluginGUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(ShopManager), "ShopInitialize")).Owners);
    }

    [Fact]
    public void SafePatch_LogsAFailingPatchAndGoesOn()
    {
        // BrokenPatch targets a method ShopManager lacks, so patching must fail. The test reaching
        // its assertion shows SafePatch logs the failure instead of throwing.
        var output = Capture(() => PluginBase.SafePatch(new Harmony("tests.broken"), typeof(BrokenPatch)));
        Assert.Contains("[Error:Humanized Shop] Patch failed for BrokenPatch", output);
    }

    [HarmonyPatch(typeof(ShopManager), "NoSuchMethod")]
    private class BrokenPatch
    {
        private static void Prefix() { }
    }

    [Fact]
    public void ShopInitialize_RollsADiscountOnlyForTheHostInAShop()
    {
        ShopManager.instance.ShopInitialize();
        // With the real random source, the rolled discount must land in (0, 0.9].
        Assert.InRange(PluginBase._rebate, 0f, 0.9f);
        Assert.NotEqual(0f, PluginBase._rebate);

        // Each band is reached by its own roll; the second roll of 0 gives the band's top.
        var field = AccessTools.Field(typeof(HumanizedShop.Patches.ShopManager_ShopInitialize_Patch), "random");
        // The original random source is kept and put back in finally, so the scripted Rolls cannot
        // leak into later calls.
        var random = field.GetValue(null);
        try
        {
            foreach (var (roll, rebate) in new[] { (0.05, 0.9f), (0.2, 0.8f), (0.28, 0.7f) })
            {
                field.SetValue(null, new Rolls(roll, 0));
                ShopManager.instance.ShopInitialize();
                Assert.Equal(rebate, PluginBase._rebate);
            }
        }
        finally { field.SetValue(null, random); }

        // Two cases that must not roll: a multiplayer non-host in the shop, and single player
        // outside the shop. The -1 sentinel shows that ShopInitialize wrote nothing in either
        // case.
        foreach (var (multiplayer, level) in new[] { (true, "Shop"), (false, "Level") })
        {
            PluginBase._rebate = -1f;
            GameManager.IsMultiplayer = multiplayer;
            PhotonNetwork.IsMasterClient = false;
            SemiFunc.CurrentLevel = level;
            ShopManager.instance.ShopInitialize();
            Assert.Equal(-1f, PluginBase._rebate);
        }
    }

    /// <summary>
    /// Returns the given values in order from NextDouble. Asking for more values than were given
    /// throws IndexOutOfRangeException.
    /// </summary>
    private class Rolls(params double[] values) : System.Random
    {
        private int next;
        public override double NextDouble() => values[next++];
    }

    [Fact]
    public void GetValue_PricesTheItemAndSendsItToOthers()
    {
        GameManager.IsMultiplayer = true;
        PluginBase._rebate = 0.5f;
        var item = Price("Item_Gun", SemiFunc.itemType.item_tool, 2500f);
        // Without a discount this item costs 10 (see the free-item test), so a 0.5 rebate gives 5,
        // and the host sends that value to the other clients.
        Assert.Equal(5, item.Value);
        Assert.Equal(new[] { "GetValueRPC -> Others (5)" }, item.GetComponent<PhotonView>().Sent);
    }

    [Theory]
    [InlineData(SemiFunc.itemType.item_tool, 100f, 1)]
    [InlineData(SemiFunc.itemType.item_upgrade, 2500f, 20)]
    [InlineData(SemiFunc.itemType.healthPack, 2500f, 11)]
    [InlineData(SemiFunc.itemType.power_crystal, 2500f, 16)]
    public void GetValue_RaisesTheBaseByItemTypeAndProgress(SemiFunc.itemType type, float value, int expected)
    {
        // Two purchases of "Item" and three completed levels give each item type its own raised
        // price. The tool stays at 1, while the upgrade, health pack and crystal reach 20, 11 and
        // 16.
        StatsManager.instance.itemsUpgradesPurchased["Item"] = 2;
        RunManager.instance.levelsCompleted = 3;
        Assert.Equal(expected, Price("Item", type, value).Value);
    }

    /// <summary>
    /// Items are free only when Enable is on and the roll hits. Probability 100 with Enable off, or
    /// Probability 0 with Enable on, keeps the price of 10.
    /// </summary>
    [Theory]
    [InlineData(true, 100, 0)]
    [InlineData(false, 100, 10)]
    [InlineData(true, 0, 10)]
    public void GetValue_MakesItemsFreeByChanceWhenEnabled(bool enable, int probability, int expected)
    {
        Set("Enable", enable);
        Set("Probability", probability);
        Assert.Equal(expected, Price("Item_Gun", SemiFunc.itemType.item_tool, 2500f).Value);
    }

    [Fact]
    public void GetValue_NeverDiscountsBelowOneAndSendsNothingInSinglePlayer()
    {
        // 10 × (1 − 0.95) = 0.5, which is raised to the floor of 1. No RPC is sent, because the
        // constructor left IsMultiplayer false.
        PluginBase._rebate = 0.95f;
        var item = Price("Item_Gun", SemiFunc.itemType.item_tool, 2500f);
        Assert.Equal(1, item.Value);
        Assert.Empty(item.GetComponent<PhotonView>().Sent);
    }

    [Theory]
    [InlineData(true, "Shop")]
    [InlineData(false, "Level")]
    public void GetValue_LeavesClientsAndOtherLevelsToTheGame(bool multiplayer, string level)
    {
        GameManager.IsMultiplayer = multiplayer;
        PhotonNetwork.IsMasterClient = false;
        SemiFunc.CurrentLevel = level;
        var item = Price("Item_Gun", SemiFunc.itemType.item_tool, 2500f);
        Assert.Equal(3, item.Value);
        Assert.Empty(item.GetComponent<PhotonView>().Sent);
    }

    [Fact]
    public void Utils_JoinsItemNames()
    {
        var items = new List<Item> { new Item { name = "Gun" }, new Item { name = "Drone" } };
        // Each name is followed by 、, the last one too. Dict2Str writes one "key: names" line per
        // entry.
        Assert.Equal("Gun、Drone、", Utils.List2Str(items));
        Assert.Equal("none: Gun、Drone、\n", Utils.Dict2Str(new Dictionary<SemiFunc.itemSecretShopType, List<Item>> { [SemiFunc.itemSecretShopType.none] = items }));
    }

    [Fact]
    public void Log_WritesThroughTheHumanizedShopSource()
    {
        Assert.Contains("[Warning:Humanized Shop] stock low", Capture(() => Log.LogWarning("stock low")));
    }
}
