using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Elrotia_TabMapZoom.I18N;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

public class TabMapZoomTests : IDisposable
{
    private const string Zoom = "A.Tab地图缩放";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zoomtests-" + Guid.NewGuid());
    private ElrotiaTabMapZoomPlugin _plugin;

    public TabMapZoomTests()
    {
        // The BepInEx paths and Chainloader.PluginInfos are static. Pointing them at a fresh
        // directory and clearing the registry keeps files and fake plugins from earlier tests out
        // of conflict detection.
        Paths.ConfigPath = Path.Combine(_dir, "config");
        Paths.PluginPath = Path.Combine(_dir, "plugins");
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.PluginPath);
        Chainloader.PluginInfos.Clear();
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("en");
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        SemiFunc.CurrentLevel = "Level";
        Map.Instance = null;
    }

    // What the engine does when the plugin's object is destroyed.
    public void Dispose()
    {
        // A test that never loaded the plugin has nothing to tear down.
        // Language_DefaultsToTheGameLocaleUnlessSaved also calls this method mid-test to unload
        // before loading again.
        if (_plugin == null) return;
        // OnDestroy is non-public, so reflection is used to call it.
        typeof(ElrotiaTabMapZoomPlugin).GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_plugin, null);
        _plugin.enabled = false;
    }

    private string ConfigFile => Path.Combine(Paths.ConfigPath, ElrotiaTabMapZoomPlugin.PluginGuid + ".cfg");

    private void Load(params (string Guid, string Name)[] otherPlugins)
    {
        foreach (var (guid, name) in otherPlugins)
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0.0"), Location = Path.Combine(Paths.PluginPath, guid + ".dll") };
        _plugin = new GameObject("BepInEx_Manager").AddComponent<ElrotiaTabMapZoomPlugin>();
    }

    /// <summary>
    /// SetSerializedValue parses the text as the config file would and fires the setting's change
    /// handling right away.
    /// </summary>
    private void Set(string section, string key, string value) => _plugin.Config[section, key].SetSerializedValue(value);

    // One layer with a room at (4, 0, 2), and an overlay layer holding a module whose source is at
    // (10, 0, 20) in the level.
    private static Map BuildMap()
    {
        var map = new GameObject("Map").AddComponent<Map>();
        map.ActiveParent = new GameObject("Map Active Parent");
        map.transform.parent = map.ActiveParent.transform;
        var layer = Child(map.transform, "Layer 0").gameObject.AddComponent<MapLayer>();
        Child(layer.transform, "Room").localPosition = new Vector3(4f, 0f, 2f);
        layer.transform.GetChild(0).gameObject.AddComponent<Renderer>();
        var overLayer = Child(map.transform, "Layer 1").gameObject.AddComponent<MapLayer>();
        overLayer.layer = 1;
        map.Layers.Add(layer);
        map.Layers.Add(overLayer);
        map.OverLayerParent = overLayer.transform;
        var module = Child(map.OverLayerParent, "Module").gameObject.AddComponent<MapModule>();
        Child(module.transform, "Icon").localPosition = new Vector3(1f, 0f, 1f);
        module.module = new GameObject("Level Module").AddComponent<Module>();
        module.module.transform.position = new Vector3(10f, 0f, 20f);
        map.MapModules.Add(module);
        return map;
    }

    private static Transform Child(Transform parent, string name)
    {
        var child = new GameObject(name).transform;
        child.parent = parent;
        return child;
    }

    private static void Wheel(float delta)
    {
        HostLoop.Wheel = delta;
        // A wheel delta is applied only on the next frame, so every scroll step runs one.
        HostLoop.RunFrame();
    }

    [Fact]
    public void Load_WritesTheConfigPatchesTheMapAndRunsOnAnOpenMap()
    {
        var map = BuildMap();
        // The map is open before the plugin loads, so the plugin being enabled shows it picks up a
        // map that is already open.
        map.Active = true;
        Load();
        var config = File.ReadAllText(ConfigFile);
        Assert.Contains("[模组信息]", config);
        Assert.Contains($"[{Zoom}]", config);
        Assert.Contains("模组版本号 = 1.1.1", config);
        Assert.Contains("elrotia.tabmapzoom.patch", Harmony.GetPatchInfo(AccessTools.Method(typeof(Map), "ActiveSet")).Owners);
        Assert.Null(_plugin.transform.parent);
        Assert.True(_plugin.enabled);
    }

    [Fact]
    public void Zoom_FollowsTheWheelWithinLimitsAndRestoresOnClose()
    {
        var map = BuildMap();
        Load();
        map.ActiveSet(true);
        HostLoop.RunFrame();
        // The official scale 0.1 times the default zoom 0.75 gives 0.075. The map is offset by
        // minus the room position times 0.75: (−3, −1.5) from (4, 2).
        Assert.Equal(0.075f, map.Scale, 4);
        Assert.Equal(0.75f, map.Layers[0].transform.localScale.x, 4);
        Assert.Equal(1f, map.Layers[0].transform.localScale.y, 4);
        Assert.Equal(-3f, map.transform.localPosition.x, 4);
        Assert.Equal(-1.5f, map.transform.localPosition.z, 4);
        Assert.Equal(0.75f, map.MapModules[0].transform.GetChild(0).localPosition.x, 4);
        Assert.Equal(-2.25f, map.MapModules[0].transform.position.x, 4);

        Wheel(0.1f);
        // The wheel changes the scale in steps; 5 and −5 overshoot and are clamped to the limits
        // 0.2 and 0.03.
        Assert.Equal(0.093f, map.Scale, 4);
        Wheel(5f);
        Assert.Equal(0.2f, map.Scale, 4);
        Wheel(-5f);
        Assert.Equal(0.03f, map.Scale, 4);

        // Closing restores the official scale, layer scale and position at once, without a frame,
        // and turns the plugin's loop off.
        map.ActiveSet(false);
        Assert.Equal(0.1f, map.Scale, 4);
        Assert.Equal(1f, map.Layers[0].transform.localScale.x, 4);
        Assert.Equal(0f, map.transform.localPosition.x, 4);
        Assert.Equal(1f, map.MapModules[0].transform.position.x, 4);
        Assert.False(_plugin.enabled);
    }

    [Fact]
    public void Zoom_IsKeptOnCloseWhenRestoreIsOff()
    {
        var map = BuildMap();
        Load();
        // With 每次打开地图强制恢复官方状态 off, 0.093 is kept both when the map closes and when it opens again.
        Set(Zoom, "每次打开地图强制恢复官方状态", "false");
        map.ActiveSet(true);
        Wheel(0.1f);
        map.ActiveSet(false);
        Assert.Equal(0.093f, map.Scale, 4);
        map.ActiveSet(true);
        HostLoop.RunFrame();
        Assert.Equal(0.093f, map.Scale, 4);
    }

    [Fact]
    public void Zoom_StaysOffOutsideALevel()
    {
        var map = BuildMap();
        Load();
        // In the shop the scale stays at the official 0.1 even after a wheel frame.
        SemiFunc.CurrentLevel = "Shop";
        map.ActiveSet(true);
        Wheel(0.1f);
        Assert.Equal(0.1f, map.Scale, 4);
    }

    [Fact]
    public void Conflict_BlocksZoomUnlessForcedAndSettingsRestartTheLoop()
    {
        // An empty file with a conflicting name in the plugin folder is enough to count as a
        // conflict. It only blocks zoom once 强制生效 is false.
        File.WriteAllText(Path.Combine(Paths.PluginPath, "BetterMapScale.dll"), string.Empty);
        var map = BuildMap();
        Load();
        map.ActiveSet(true);
        HostLoop.RunFrame();
        Assert.Equal(0.075f, map.Scale, 4);

        Set(Zoom, "强制生效", "false");
        // Turning forcing off restores the map and disables the loop right away. Turning it back
        // on takes effect on the next frame.
        Assert.Equal(0.1f, map.Scale, 4);
        Assert.False(_plugin.enabled);

        Set(Zoom, "强制生效", "true");
        HostLoop.RunFrame();
        Assert.Equal(0.075f, map.Scale, 4);
    }

    [Theory]
    [InlineData("elrotia.tabmapzoom", "A.Tab Map Zoom", false)]
    [InlineData("quatatia.REPO.HumanizedShop", "Humanized Shop", false)]
    [InlineData("someone.better", "Better Map-Scale", true)]
    [InlineData("someone.minimapplus", "Plus", true)]
    [InlineData("someone.xiaoditu", "小地图 助手", true)]
    public void Conflict_MatchesNormalizedNamesAndSkipsItself(string guid, string name, bool blocked)
    {
        var map = BuildMap();
        Load((guid, name));
        Set(Zoom, "强制生效", "false");
        map.ActiveSet(true);
        HostLoop.RunFrame();
        Assert.Equal(blocked ? 0.1f : 0.075f, map.Scale, 4);
    }

    [Fact]
    public void Language_FollowsTheGameLocaleAndSwitchesAtRunTime()
    {
        // With no selected locale the plugin falls back to English.
        LocalizationSettings.SelectedLocale = null;
        Load();
        Assert.False(ElrotiaTabMapZoomPlugin.UseChinese());
        Assert.Contains("模组名称 = Tab Map Zoom", File.ReadAllText(ConfigFile));

        LocalizationSettings.SelectedLocale = Locale.CreateLocale("zh-CN");
        // The locale change is picked up only after time passes, and the config file is rewritten
        // in Chinese then.
        HostLoop.PassTime(1f);
        Assert.True(ElrotiaTabMapZoomPlugin.UseChinese());
        Assert.Contains("模组名称 = 地图缩放", File.ReadAllText(ConfigFile));

        // An explicit 显示语言 setting overrides the game locale immediately.
        Set("模组信息", "显示语言", "English");
        Assert.False(ElrotiaTabMapZoomPlugin.UseChinese());
        Assert.Contains("模组名称 = Tab Map Zoom", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void Language_DefaultsToTheGameLocaleUnlessSaved()
    {
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("zh-CN");
        Load();
        Assert.True(ElrotiaTabMapZoomPlugin.UseChinese());
        Assert.Contains("模组名称 = 地图缩放", File.ReadAllText(ConfigFile));
        Dispose();

        // A saved 显示语言 = English wins over a zh-CN locale, and the stale Chinese 模组名称 line is
        // rewritten.
        File.WriteAllText(ConfigFile, "[模组信息]\n显示语言 = English\n模组名称 = 地图缩放\n");
        Load();
        Assert.False(ElrotiaTabMapZoomPlugin.UseChinese());
        Assert.Contains("模组名称 = Tab Map Zoom", File.ReadAllText(ConfigFile));
    }

    [Theory]
    [InlineData("zh", true)]
    [InlineData("zh_TW", true)]
    [InlineData("ZH-Hans", true)]
    [InlineData("en", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void LanguageDetector_IsChineseCode(string? code, bool chinese)
    {
        Assert.Equal(chinese, LanguageDetector.IsChineseCode(code));
    }

    [Theory]
    [InlineData("模组版本号 = 1.0.0\n", 0.75f)]
    [InlineData("模组版本号 = 1.1.1\n", 1.5f)]
    [InlineData("", 1.5f)]
    public void ConfigReset_OnlyWhenTheSavedVersionDiffers(string versionLine, float defaultZoom)
    {
        File.WriteAllText(ConfigFile, $"[模组信息]\n{versionLine}[{Zoom}]\n默认缩放/倍率 = 1.5\n");
        Load();
        Assert.Equal(defaultZoom, (float)_plugin.Config[Zoom, "默认缩放/倍率"].BoxedValue, 4);
    }
}
