/*
 * Example host: plays BepInEx's and the game's part on the stand-ins in stubs/. It loads both
 * plugins as BepInEx does, then reads one game command a line from standard input and prints what
 * changed. Usage: dotnet run --project examples/GameHost -- DIR
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HumanizedShop;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

// Both paths must be set before any plugin is created, since each plugin's constructor names its
// config file from Paths.ConfigPath, such as game/BepInEx/config/GUID.cfg.
var dir = args.Length > 0 ? args[0] : "game";
Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
Paths.PluginPath = Path.Combine(dir, "BepInEx", "plugins");
Directory.CreateDirectory(Paths.ConfigPath);
Directory.CreateDirectory(Paths.PluginPath);

var pluginTypes = new[] { typeof(PluginBase), typeof(ElrotiaTabMapZoomPlugin) };
// Each type must carry a BepInPlugin attribute, else the cast gives null and reading its GUID
// throws before the command loop starts.
foreach (var type in pluginTypes)
{
    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
    Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
}
// AddComponent runs each plugin's Awake at once, in this order; the keys are the names the set
// command uses.
var plugins = new Dictionary<string, BaseUnityPlugin>
{
    [PluginBase.PluginGUID] = new GameObject("BepInEx_Manager").AddComponent<PluginBase>(),
    [ElrotiaTabMapZoomPlugin.PluginGuid] = new GameObject("BepInEx_Manager").AddComponent<ElrotiaTabMapZoomPlugin>(),
};
// Its Awake sets ShopManager.instance, which the open shop command calls.
new GameObject("Shop Manager").AddComponent<ShopManager>();

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // Only the errors a mistyped or out-of-order command gives are caught and printed, such as a
    // missing word, a bad number or a map command before build map; any other exception ends the
    // host.
    try
    {
        Run(words);
    }
    catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException
                               || ex is KeyNotFoundException || ex is InvalidCastException || ex is NullReferenceException)
    {
        Console.WriteLine($"bad command '{line.Trim()}': {ex.Message}");
    }
}

void Run(string[] words)
{
    // The second word joins the key only after open or build, so "open shop" and "build map" are
    // cases of their own, a bare "open" opens the map and "open map" is unknown.
    switch (words[0] + (words.Length > 1 && words[0] is "open" or "build" ? " " + words[1] : ""))
    {
        case "single": GameManager.IsMultiplayer = false; Console.WriteLine("single player"); break;
        case "host": GameManager.IsMultiplayer = true; PhotonNetwork.IsMasterClient = true; Console.WriteLine("multiplayer host"); break;
        case "client": GameManager.IsMultiplayer = true; PhotonNetwork.IsMasterClient = false; Console.WriteLine("multiplayer client"); break;
        case "shop": case "level": case "lobby":
            // For example "shop" becomes "Shop", the name SemiFunc.RunIsShop compares.
            SemiFunc.CurrentLevel = char.ToUpper(words[0][0]) + words[0].Substring(1);
            Console.WriteLine($"now in {SemiFunc.CurrentLevel}");
            break;
        case "levels": RunManager.instance.levelsCompleted = int.Parse(words[1]); Console.WriteLine($"levels completed: {words[1]}"); break;
        case "upgrade":
            StatsManager.instance.itemsUpgradesPurchased[words[1]] = int.Parse(words[2]);
            Console.WriteLine($"{words[1]} bought {words[2]} times");
            break;
        case "open shop":
            ShopManager.instance.ShopInitialize();
            Console.WriteLine($"shop initialized, discount {PluginBase._rebate.ToString("P0", CultureInfo.InvariantCulture)}");
            break;
        case "price":
            var item = new GameObject(words[1]).AddComponent<ItemAttributes>();
            // The type must be an exact itemType name; with 2000 and 3000 the stub's GetValue
            // rolls a value between them, divides it by 1000 and rounds up, usually to 3.
            item.Setup(words[1], Enum.Parse<SemiFunc.itemType>(words[2]), Number(words[3]), Number(words[4]));
            item.GetValue();
            Console.WriteLine($"{words[1]} costs {item.Value}");
            break;
        case "build map": BuildMap(); Console.WriteLine("map built: 2 layers with rooms, an overlay with 2 modules"); break;
        case "open": Map.Instance.ActiveSet(true); Console.WriteLine("map opened"); break;
        case "close": Map.Instance.ActiveSet(false); Console.WriteLine("map closed"); PrintMap(); break;
        // Input.GetAxis reports the wheel only during this one frame, since RunFrame sets it back
        // to zero.
        case "wheel": HostLoop.Wheel = Number(words[1]); HostLoop.RunFrame(); PrintMap(); break;
        case "frame": HostLoop.RunFrame(); PrintMap(); break;
        // Time passes in frames of 0.1 s, so "wait 1.5" runs 15 frames and "wait 0.04" none.
        case "wait": HostLoop.PassTime(Number(words[1])); Console.WriteLine($"{words[1]} s passed"); break;
        case "locale": LocalizationSettings.SelectedLocale = Locale.CreateLocale(words[1]); Console.WriteLine($"game locale: {words[1]}"); break;
        case "set":
            // The form is set GUID SECTION KEY VALUE: section and key are one word each, and the
            // value is the rest rejoined by single spaces. A changed value is clamped, saved and
            // raises SettingChanged, which I18NSwitcher listens to; an unknown GUID or entry
            // throws KeyNotFoundException.
            var entry = plugins[words[1]].Config[words[2], words[3]];
            entry.SetSerializedValue(string.Join(" ", words, 4, words.Length - 4));
            Console.WriteLine($"[{entry.Section}] {entry.Key} = {entry.GetSerializedValue()}");
            break;
        default: Console.WriteLine($"unknown command '{string.Join(" ", words)}'"); break;
    }
}

// Invariant culture, so "0.5" is one half whatever the system's culture.
static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

// Two layers with rooms, an overlay layer holding two modules that follow their sources in the
// level, all under the map, which hangs below the active parent (the anchor).
static void BuildMap()
{
    var activeParent = new GameObject("Map Active Parent");
    var map = new GameObject("Map").AddComponent<Map>();
    map.transform.parent = activeParent.transform;
    map.ActiveParent = activeParent;
    for (int i = 0; i < 3; i++)
    {
        // Layer i sits at (0, i, 0); only the first two get a room, layer 0's at (4, 0, 2) and
        // layer 1's at (-2, 0, 6), leaving the third empty for the overlay.
        var layer = Child(map.transform, "Layer " + i, map.GetLayerPosition(i)).gameObject.AddComponent<MapLayer>();
        layer.layer = i;
        map.Layers.Add(layer);
        if (i < 2)
        {
            Child(layer.transform, "Room", new Vector3(4f - 6f * i, 0f, 2f + 4f * i)).gameObject.AddComponent<Renderer>();
        }
    }
    map.OverLayerParent = map.Layers[2].transform;
    for (int i = 0; i < 2; i++)
    {
        var mapModule = Child(map.OverLayerParent, "Module " + i, Vector3.zero).gameObject.AddComponent<MapModule>();
        Child(mapModule.transform, "Icon", new Vector3(1f, 0f, 1f)).gameObject.AddComponent<Renderer>();
        mapModule.module = new GameObject("Level Module " + i).AddComponent<Module>();
        mapModule.module.transform.position = new Vector3(10f - 30f * i, 0f, 20f - 10f * i);
        map.MapModules.Add(mapModule);
    }
}

static Transform Child(Transform parent, string name, Vector3 localPosition)
{
    var child = new GameObject(name).transform;
    // Parenting first and then setting the local position gives the same result in this stub,
    // which keeps local values, and in Unity, which keeps world ones.
    child.parent = parent;
    child.localPosition = localPosition;
    return child;
}

static void PrintMap()
{
    var map = Map.Instance;
    Console.WriteLine($"Map.Scale {map.Scale.ToString("F3", CultureInfo.InvariantCulture)}, layer scale {map.Layers[0].transform.localScale}, "
                      + $"map position {map.transform.position}, module position {map.MapModules[0].transform.position}");
}
