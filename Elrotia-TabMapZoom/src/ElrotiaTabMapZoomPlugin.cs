/*
 * Lets the player zoom the open overview map with the mouse wheel. It scales the map layers and
 * module children on the x and z axes, multiplies Map.Scale, and moves the map so its content
 * centre stays on an anchor. A Harmony postfix on Map.ActiveSet switches the component's enabled
 * flag, so LateUpdate runs only while the map is open and zoom is in effect. On open it records
 * the original transforms and Map.Scale, and every zoom change is applied again from those
 * records, so changes never compound. Closing the map or turning zoom off restores the records. A
 * one-time scan of loaded plugins and plugin-folder DLLs for map-related names blocks zoom unless
 * Force Enable is on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using Elrotia_TabMapZoom.I18N;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class ElrotiaTabMapZoomPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Static handle that lets the static Harmony postfix and RestoreTabMapModulePositions reach
    /// the live component. OnDestroy clears it only if it still points to this instance.
    /// </summary>
    private static ElrotiaTabMapZoomPlugin Instance = null;

    /// <summary>
    /// Returns false when the instance or its registry is missing, so English is the fallback.
    /// </summary>
    public static bool UseChinese() => Instance?._i18n?.UseChinese == true;

    public const string PluginGuid = "elrotia.tabmapzoom";
    public const string PluginVersion = "1.1.1";
    public const string PluginName = "A.Tab Map Zoom";
    private const string ContactConfigSection = "模组信息";
    private const string TabMapConfigSection = "A.Tab地图缩放";
    private const string MinimapPluginGuid = "Minimap";
    private const string MinimapPackageFolder = "dig-Minimap";

    /// <summary>
    /// IsKnownTabMapConflict matches these as case-insensitive substrings, so any id, name or path
    /// that merely contains one of them counts.
    /// </summary>
    private static readonly string[] KnownTabMapConflictPluginIds = new[]
    {
        MinimapPluginGuid,
        MinimapPackageFolder
    };
    /// <summary>
    /// These are compared only after NormalizePluginSearchText, so "mini map" and "minimap"
    /// normalize to the same text. Characters above 127 survive normalization, so the Chinese
    /// keywords still match.
    /// </summary>
    private static readonly string[] TabMapConflictKeywords = new[]
    {
        "minimap",
        "mini map",
        "mapzoom",
        "map zoom",
        "tabmapzoom",
        "tab map zoom",
        "mapscale",
        "map scale",
        "mapresize",
        "map resize",
        "地图缩放",
        "小地图"
    };

    private ConfigEntry<string> moduleNameInfo;
    private ConfigEntry<string> moduleVersionInfo;
    private ConfigEntry<string> contactInfo;

    private ConfigEntry<bool> tabMapZoomEnabled;
    private ConfigEntry<bool> tabMapZoomForceEnabled;
    private ConfigEntry<bool> tabMapRestoreOfficialOnOpen;
    private ConfigEntry<float> tabMapDefaultZoom;
    private ConfigEntry<float> tabMapMinZoom;
    private ConfigEntry<float> tabMapMaxZoom;
    private ConfigEntry<float> tabMapScrollSpeed;

    /// <summary>
    /// Set once the originals are captured on open. While it is false, UpdateTabMapZoom captures
    /// the target, scale and snapshots again.
    /// </summary>
    private bool tabMapWasActive = false;
    private bool tabMapZoomBlockedByConflict = false;
    /// <summary>
    /// Guards the lazy conflict scan so it runs at most once per instance.
    /// </summary>
    private bool tabMapConflictCompatibilityChecked = false;
    /// <summary>
    /// After initialization this is assigned only through ClampTabMapZoom, so it stays within the
    /// configured min/max range.
    /// </summary>
    private float tabMapZoomMultiplier = 1f;
    private Transform tabMapZoomTarget = null;
    private Vector3 tabMapOriginalScale = Vector3.one;
    private Vector3 tabMapOriginalLocalPosition = Vector3.zero;
    /// <summary>
    /// False when no enabled renderer gives content bounds; ApplyTabMapZoom then skips
    /// re-centering.
    /// </summary>
    private bool tabMapHasOriginalCenter = false;
    private Vector3 tabMapOriginalCenterLocal = Vector3.zero;
    private float tabMapOriginalMapScale = 1f;
    private Transform tabMapOverLayerTransform = null;
    /// <summary>
    /// Together with tabMapLastAppliedZoom this decides whether ApplyTabMapZoom runs in a frame.
    /// float.MinValue never equals a clamped zoom, so the next frame applies again.
    /// </summary>
    private bool tabMapZoomDirty = true;
    private float tabMapLastAppliedZoom = float.MinValue;
    /// <summary>
    /// A value of -1 can never equal a real count, so the first structure check after a reset
    /// reports a change.
    /// </summary>
    private int tabMapKnownLayerCount = -1;
    private int tabMapKnownModuleCount = -1;
    /// <summary>
    /// Layer offset of the overlay, read from Map.GetLayerPosition and added when modules are
    /// positioned.
    /// </summary>
    private Vector3 tabMapOverLayerOffset = Vector3.zero;
    private readonly List<TabMapTransformSnapshot> tabMapLayerSnapshots = new List<TabMapTransformSnapshot>();
    private readonly List<TabMapModuleRuntimeSnapshot> tabMapModuleSnapshots = new List<TabMapModuleRuntimeSnapshot>();
    /// <summary>
    /// Original local position and scale of each module's direct children, which
    /// ApplyTabMapModuleZoom scales on x/z.
    /// </summary>
    private readonly List<TabMapTransformSnapshot> tabMapModuleChildSnapshots = new List<TabMapTransformSnapshot>();

    private Harmony harmony = null;
    private I18NRegistry? _i18n;
    private I18NSwitcher? _i18nSwitcher;
    private bool _autoLocaleChecked = false;

    /// <summary>
    /// Instance is set first so the static helpers work. The config version check runs before any
    /// Bind call, so entries bind against a freshly reset file. Patches are installed before the
    /// switcher is built because the switcher receives the harmony instance.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        DetachFromManager();
        MakePluginHostPersistent();
        ResetConfigIfVersionChanged();

        // The detected language only seeds the default value of the language entry; a saved choice
        // in the config takes precedence through binding.
        bool defaultZh = LanguageDetector.DetectDefault();
        _i18n = new I18NRegistry(Config);
        _i18n.BindLanguage(defaultZh, "Mod Info", ContactConfigSection);
        moduleNameInfo = _i18n.BindReadOnly("Mod Info", ContactConfigSection,
            "Mod Name", "模组名称", "Tab Map Zoom", "地图缩放");
        moduleVersionInfo = _i18n.BindReadOnly("Mod Info", ContactConfigSection,
            "Mod Version", "模组版本号", PluginVersion, PluginVersion);
        contactInfo = _i18n.BindReadOnly("Mod Info", ContactConfigSection,
            "Contact QQ", "REPO交流QQ群", "100000000", "100000000");

        tabMapZoomEnabled = _i18n.Bind(
            TabMapConfigSection,
            TabMapConfigSection,
            "Enabled",
            "启用",
            true,
            "When enabled, you can use the mouse wheel to zoom the map content when opening the vanilla map with Tab.",
            "开启后，按 Tab 打开原版地图时可以用鼠标滚轮缩放地图内容。");
        tabMapZoomForceEnabled = _i18n.Bind(
            TabMapConfigSection,
            TabMapConfigSection,
            "Force Enable",
            "强制生效",
            true,
            "Enabled by default. When enabled, ignores Minimap, mini-map, map zoom and other potentially conflicting mods detected at startup, forcing Tab map zoom to work.",
            "默认开启。开启后会忽略启动时检测到的 Minimap、小地图、地图缩放等可能冲突的模组，强制让 Tab 地图缩放生效。");
        tabMapRestoreOfficialOnOpen = _i18n.Bind(
            TabMapConfigSection,
            TabMapConfigSection,
            "Restore Official State On Open",
            "每次打开地图强制恢复官方状态",
            true,
            "When enabled, every time the Tab map is closed/reopened it restores the official default map state, then applies the default zoom. When disabled, the map keeps the state from the last wheel zoom.",
            "开启后，每次关闭/重新打开 Tab 地图都会恢复官方默认地图状态，再应用默认缩放。关闭后，地图会保留上一次滚轮缩放后的状态。");
        tabMapDefaultZoom = _i18n.Bind(TabMapConfigSection, TabMapConfigSection,
            "Default Zoom", "默认缩放/倍率", 0.75f, new AcceptableValueRange<float>(0.1f, 2.0f),
            "Default zoom multiplier each time the Tab map opens. Below 1 shows a larger area, above 1 zooms into details.",
            "每次打开 Tab 地图时的默认缩放倍率。小于 1 可以看到更大范围，大于 1 会放大细节。");
        tabMapMinZoom = _i18n.Bind(TabMapConfigSection, TabMapConfigSection,
            "Min Zoom", "最小缩放/倍率", 0.3f, new AcceptableValueRange<float>(0.1f, 1.0f),
            "The minimum the map can zoom out to. Smaller values show a larger area at once; lower it further if some rooms are still not visible.",
            "地图最多缩小到多少。数值越小，一次看到的范围越大；如果还有房间看不到，就继续调低这个值。");
        tabMapMaxZoom = _i18n.Bind(TabMapConfigSection, TabMapConfigSection,
            "Max Zoom", "最大缩放/倍率", 2.0f, new AcceptableValueRange<float>(1.0f, 5.0f),
            "The maximum the map can zoom in to. This controls zooming into details, not seeing more rooms; lower the min zoom to see more rooms.",
            "地图最多放大到多少。这个控制的是放大看细节，不控制看到更多房间；要看到更多房间请调低最小缩放倍率。");
        tabMapScrollSpeed = _i18n.Bind(TabMapConfigSection, TabMapConfigSection,
            "Scroll Speed", "滚轮缩放速度/倍率", 0.18f, new AcceptableValueRange<float>(0.02f, 0.5f),
            "Zoom speed adjustment per mouse wheel notch.",
            "鼠标滚轮每格调整的缩放速度。");

        // Only these two settings change whether zoom is in effect. Changes to the default, min
        // and max apply the next time ClampTabMapZoom runs.
        tabMapZoomEnabled.SettingChanged += OnTabMapCompatibilitySettingChanged;
        tabMapZoomForceEnabled.SettingChanged += OnTabMapCompatibilitySettingChanged;

        ApplyHarmonyPatches();
        _i18nSwitcher = new I18NSwitcher(_i18n, harmony, PluginName, Logger);
        _i18nSwitcher.InstallRepoConfigHook();
        // If a map is already open in a level, this enables the loop at once instead of waiting
        // for the next ActiveSet call.
        TryBootstrapUpdateLoopFromCurrentMap();
        Logger.LogInfo("elrotia-tab-map-zoom loaded.");

        // Auto-follow game locale after a short delay
        if (!_autoLocaleChecked)
            StartCoroutine(AutoFollowGameLocaleOnce());
    }

    /// <summary>
    /// Polls every 0.2 s of real time for up to 20 s, about 100 tries, until the game locale can be
    /// read. It switches only toward Chinese and never back to English. The first successful read
    /// ends the loop whether or not the locale is Chinese.
    /// </summary>
    private IEnumerator AutoFollowGameLocaleOnce()
        {
            float waited = 0f;
            while (waited < 20f)
            {
                waited += 0.2f;
                // Uses realtime waits so that a paused or zero timeScale does not stall polling.
                yield return new WaitForSecondsRealtime(0.2f);

                if (!LanguageDetector.TryReadGameLocaleCode(out var code))
                    continue;

                if (LanguageDetector.IsChineseCode(code))
                {
                    if (_i18n?.LanguageEntry != null && _i18n.LanguageEntry.Value != I18NRegistry.DisplayLanguage.中文)
                    {
                        _i18n.LanguageEntry.Value = I18NRegistry.DisplayLanguage.中文;
                        Logger.LogInfo("已根据游戏内语言设置自动切换为中文。");
                    }
                }
                _autoLocaleChecked = true;
                yield break;
            }
            _autoLocaleChecked = true;
        }

    /// <summary>
    /// Unity calls this only while the component is enabled. SetUpdateLoopActive turns the
    /// component off whenever the map is closed or zoom is not in effect.
    /// </summary>
    private void LateUpdate()
    {
        UpdateTabMapZoom();
    }

    /// <summary>
    /// Unparenting is needed because DontDestroyOnLoad works only on root objects; it keeps the
    /// host alive across scene loads.
    /// </summary>
    private void DetachFromManager()
    {
        gameObject.transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        // Unpatching keeps the postfix from calling a destroyed instance. The map is then returned
        // to its recorded original state, before Instance is cleared, as the module restore reads it.
        harmony?.UnpatchAll(harmony.Id);
        if (tabMapZoomTarget != null)
        {
            RestoreTabMapZoomTarget();
        }
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }

    /// <summary>
    /// When zoom stops being in effect, the map is restored and the loop is stopped. Otherwise a
    /// reapply is forced and the loop is enabled only if a map is open now.
    /// </summary>
    private void OnTabMapCompatibilitySettingChanged(object sender, EventArgs e)
    {
        if (!IsTabMapZoomEnabledEffective())
        {
            ResetTabMapZoom();
            SetUpdateLoopActive(false);
            return;
        }

        tabMapZoomDirty = true;
        TryBootstrapUpdateLoopFromCurrentMap();
    }

    /// <summary>
    /// Only flags and logs the conflict; IsTabMapZoomEnabledEffective decides later, using Force
    /// Enable, whether the flag blocks zoom.
    /// </summary>
    private void ApplyTabMapConflictCompatibility()
    {
        if (!TryDetectTabMapConflictPlugin(out var detectedPlugin))
        {
            return;
        }

        tabMapZoomBlockedByConflict = true;
        Logger.LogWarning($"Detected possible map zoom/minimap conflict plugin '{detectedPlugin}'. Tab map zoom will stay inactive unless 强制生效 is enabled.");
    }

    /// <summary>
    /// Effective means Enabled and (no conflict detected or Force Enable). The first call runs the
    /// conflict scan, and its result is cached for the rest of the session.
    /// </summary>
    private bool IsTabMapZoomEnabledEffective()
    {
        if (tabMapZoomEnabled == null || !tabMapZoomEnabled.Value)
        {
            return false;
        }

        EnsureTabMapConflictCompatibilityChecked();

        if (!tabMapZoomBlockedByConflict)
        {
            return true;
        }

        return tabMapZoomForceEnabled != null && tabMapZoomForceEnabled.Value;
    }

    private void EnsureTabMapConflictCompatibilityChecked()
    {
        if (tabMapConflictCompatibilityChecked)
        {
            return;
        }

        tabMapConflictCompatibilityChecked = true;
        ApplyTabMapConflictCompatibility();
    }

    /// <summary>
    /// Makes two passes: Chainloader metadata (GUID, name, location, file name, parent folder),
    /// then a recursive scan of the plugin folder. An exception in either pass is swallowed and
    /// that pass counts as no match. For example, a DLL at plugins/Foo-MapZoom/Foo.dll has a folder
    /// name that normalizes to "foomapzoom", which contains "mapzoom", so it reports
    /// "Foo-MapZoom/Foo.dll".
    /// </summary>
    private static bool TryDetectTabMapConflictPlugin(out string detectedPlugin)
    {
        detectedPlugin = string.Empty;

        try
        {
            foreach (var plugin in Chainloader.PluginInfos)
            {
                var info = plugin.Value;
                // Falls back to the dictionary key when the metadata is missing.
                var guid = info?.Metadata?.GUID ?? plugin.Key;
                var name = info?.Metadata?.Name ?? string.Empty;
                var location = info?.Location ?? string.Empty;
                // Skipping itself is required: PluginName "A.Tab Map Zoom" normalizes to
                // "atabmapzoom", which contains the keyword "tabmapzoom".
                if (IsSelfPlugin(guid, name, location))
                {
                    continue;
                }

                if (IsKnownTabMapConflict(guid)
                    || IsKnownTabMapConflict(name)
                    || LooksLikeTabMapConflictPlugin(guid)
                    || LooksLikeTabMapConflictPlugin(name)
                    || LooksLikeTabMapConflictPlugin(location)
                    || LooksLikeTabMapConflictPlugin(Path.GetFileNameWithoutExtension(location))
                    || LooksLikeTabMapConflictPlugin(Path.GetFileName(Path.GetDirectoryName(location) ?? string.Empty)))
                {
                    detectedPlugin = string.IsNullOrWhiteSpace(name) ? guid : $"{name} ({guid})";
                    return true;
                }
            }
        }
        catch
        {
        }

        try
        {
            var pluginPath = Paths.PluginPath;
            if (string.IsNullOrWhiteSpace(pluginPath) || !Directory.Exists(pluginPath))
            {
                return false;
            }

            // The known Minimap package folder is checked first, before the costlier recursive DLL
            // scan.
            if (Directory.Exists(Path.Combine(pluginPath, MinimapPackageFolder)))
            {
                detectedPlugin = MinimapPackageFolder;
                return true;
            }

            foreach (var dllPath in Directory.EnumerateFiles(pluginPath, "*.dll", SearchOption.AllDirectories))
            {
                if (IsSelfPlugin(string.Empty, string.Empty, dllPath))
                {
                    continue;
                }

                var fileName = Path.GetFileNameWithoutExtension(dllPath);
                var directoryName = Path.GetFileName(Path.GetDirectoryName(dllPath) ?? string.Empty);
                if (IsKnownTabMapConflict(fileName)
                    || IsKnownTabMapConflict(directoryName)
                    || LooksLikeTabMapConflictPlugin(fileName)
                    || LooksLikeTabMapConflictPlugin(directoryName)
                    || LooksLikeTabMapConflictPlugin(dllPath))
                {
                    detectedPlugin = string.IsNullOrWhiteSpace(directoryName) ? fileName : $"{directoryName}/{fileName}.dll";
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Any one of the three fields is enough. The location is compared by file name without
    /// extension, so only a DLL named exactly Elrotia-TabMapZoom (any case) counts as itself.
    /// </summary>
    private static bool IsSelfPlugin(string guid, string name, string location)
    {
        return string.Equals(guid, PluginGuid, StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, PluginName, StringComparison.OrdinalIgnoreCase)
               || string.Equals(Path.GetFileNameWithoutExtension(location ?? string.Empty), "Elrotia-TabMapZoom", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive substring test, so text such as "dig-Minimap-2" or "MinimapPlus" matches.
    /// </summary>
    private static bool IsKnownTabMapConflict(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        foreach (var knownId in KnownTabMapConflictPluginIds)
        {
            if (string.Equals(text.Trim(), knownId, StringComparison.OrdinalIgnoreCase)
                || text.IndexOf(knownId, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// For example, "Better Map-Scale" normalizes to "bettermapscale", which contains "mapscale",
    /// so it is flagged.
    /// </summary>
    private static bool LooksLikeTabMapConflictPlugin(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalized = NormalizePluginSearchText(text);
        foreach (var keyword in TabMapConflictKeywords)
        {
            var normalizedKeyword = NormalizePluginSearchText(keyword);
            if (normalized.Contains(normalizedKeyword))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps letters, digits and every character above 127 (such as CJK), lowercased invariantly.
    /// Spaces, punctuation and ASCII symbols are dropped, and null or whitespace gives an empty
    /// string.
    /// </summary>
    private static string NormalizePluginSearchText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (char.IsLetterOrDigit(ch) || ch > 127)
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Runs every frame while enabled. It checks that zoom is allowed and the map is open, captures
    /// originals on open or on a target change, re-snapshots on a structure change, reads the
    /// wheel, and applies zoom only when something changed.
    /// </summary>
    private void UpdateTabMapZoom()
    {
        if (!IsTabMapZoomEnabledEffective() || !IsRunLevelActive())
        {
            ResetTabMapZoom();
            SetUpdateLoopActive(false);
            return;
        }

        Map map = Map.Instance;
        if (map == null)
        {
            ResetTabMapZoom();
            SetUpdateLoopActive(false);
            return;
        }

        // When the map is closed with restore turned off, the originals and multiplier are kept.
        // tabMapWasActive stays true, so the next open skips capture and keeps the last zoom.
        if (!map.Active)
        {
            if (tabMapRestoreOfficialOnOpen.Value)
            {
                ResetTabMapZoom();
            }
            SetUpdateLoopActive(false);
            return;
        }

        Transform target = map.transform;
        if (target == null)
        {
            ResetTabMapZoom();
            return;
        }

        // Covers the first activation or a new map transform. The old target is restored before
        // its originals are overwritten so those values are not lost, and the multiplier restarts
        // at the clamped default.
        if (tabMapZoomTarget != target || !tabMapWasActive)
        {
            if (tabMapZoomTarget != target)
            {
                RestoreTabMapZoomTarget();
            }

            tabMapZoomTarget = target;
            tabMapOriginalScale = target.localScale;
            tabMapOriginalLocalPosition = target.localPosition;
            tabMapOriginalMapScale = map.Scale;
            RestoreTabMapModulePositions(map);
            tabMapZoomMultiplier = ClampTabMapZoom(tabMapDefaultZoom.Value);
            RefreshTabMapSnapshots(map, target);
            tabMapWasActive = true;
        }
        else if (HasTabMapStructureChanged(map))
        {
            RestoreTabMapZoomTarget();
            RefreshTabMapSnapshots(map, target);
        }

        float wheel = Input.GetAxis("Mouse ScrollWheel");
        if (Mathf.Abs(wheel) > 0.001f)
        {
            // For example, a wheel value of 0.1 with speed 0.18 adds 0.1 × 0.18 × 10 = 0.18,
            // taking 0.75 to 0.93, then clamped to the min/max range.
            float nextZoom = ClampTabMapZoom(tabMapZoomMultiplier + wheel * tabMapScrollSpeed.Value * 10f);
            if (!Mathf.Approximately(nextZoom, tabMapZoomMultiplier))
            {
                tabMapZoomMultiplier = nextZoom;
                tabMapZoomDirty = true;
            }
        }
        // Skipping unchanged frames avoids rewriting every transform each frame.
        if (!tabMapZoomDirty && Mathf.Approximately(tabMapLastAppliedZoom, tabMapZoomMultiplier))
        {
            return;
        }

        ApplyTabMapZoom(map, target);
        tabMapLastAppliedZoom = tabMapZoomMultiplier;
        tabMapZoomDirty = false;
    }

    /// <summary>
    /// Restores the map, then clears all captured state and sets the sentinels, so the next open
    /// captures everything fresh at the default zoom.
    /// </summary>
    private void ResetTabMapZoom()
    {
        RestoreTabMapZoomTarget();

        tabMapWasActive = false;
        tabMapZoomMultiplier = ClampTabMapZoom(tabMapDefaultZoom.Value);
        tabMapZoomTarget = null;
        tabMapOriginalScale = Vector3.one;
        tabMapOriginalLocalPosition = Vector3.zero;
        tabMapOriginalCenterLocal = Vector3.zero;
        tabMapOriginalMapScale = 1f;
        tabMapHasOriginalCenter = false;
        tabMapZoomDirty = true;
        tabMapLastAppliedZoom = float.MinValue;
        tabMapKnownLayerCount = -1;
        tabMapKnownModuleCount = -1;
        tabMapOverLayerTransform = null;
        tabMapOverLayerOffset = Vector3.zero;
        tabMapLayerSnapshots.Clear();
        tabMapModuleSnapshots.Clear();
        tabMapModuleChildSnapshots.Clear();
    }

    /// <summary>
    /// Map.Scale is restored before the module positions because RestoreTabMapModulePositions
    /// multiplies by the current map.Scale.
    /// </summary>
    private void RestoreTabMapZoomTarget()
    {
        if (tabMapZoomTarget == null)
        {
            return;
        }

        tabMapZoomTarget.localScale = tabMapOriginalScale;
        tabMapZoomTarget.localPosition = tabMapOriginalLocalPosition;

        Map map = Map.Instance;
        if (map != null)
        {
            map.Scale = tabMapOriginalMapScale;
            RestoreTabMapLayerSnapshots();
            RestoreTabMapModuleChildSnapshots();
            RestoreTabMapModulePositions(map);
        }
    }

    /// <summary>
    /// Always starts from the recorded originals, so repeated wheel steps never compound. To
    /// re-centre, it scales the original content centre (target-local) on x/z, converts it to
    /// parent space and shifts the target so it lands on the anchor. For example, centre (4,0,2) at
    /// zoom 0.5 becomes (2,0,1); with identity transforms and the anchor at the origin, the offset
    /// is (-2,0,-1).
    /// </summary>
    private void ApplyTabMapZoom(Map map, Transform target)
    {
        target.localPosition = tabMapOriginalLocalPosition;
        target.localScale = tabMapOriginalScale;

        // RestoreTabMapModulePositions reads this scaled value when it places the module
        // transforms.
        map.Scale = tabMapOriginalMapScale * tabMapZoomMultiplier;
        ApplyTabMapLayerZoom();
        ApplyTabMapModuleZoom(map);

        if (!tabMapHasOriginalCenter)
        {
            return;
        }

        var zoomedCenter = ScaleTabMapLocalVector(tabMapOriginalCenterLocal, tabMapZoomMultiplier);
        var zoomedParentSpaceCenter = ToParentSpace(target, target.TransformPoint(zoomedCenter));
        var anchorParentSpace = GetTabMapAnchorInParentSpace(map, target);
        var parentOffset = anchorParentSpace - zoomedParentSpaceCenter;
        // The y component is dropped so re-centering never changes the map's height.
        parentOffset.y = 0f;
        target.localPosition += parentOffset;
    }

    /// <summary>
    /// Snapshots every layer except the overlay parent, which is handled through the module
    /// positions instead.
    /// </summary>
    private void CaptureTabMapLayerSnapshots(Map map)
    {
        if (map == null || map.Layers == null)
        {
            return;
        }

        var layers = map.Layers;
        for (int i = 0; i < layers.Count; i++)
        {
            var layer = layers[i];
            if (layer == null)
            {
                continue;
            }

            var layerTransform = layer.transform;
            if (!ShouldZoomTabMapLayer(map, layerTransform))
            {
                continue;
            }

            AddTransformSnapshot(layerTransform, tabMapLayerSnapshots);
        }
    }

    /// <summary>
    /// Each layer's local position is reset to its snapshot, and only the scale on x and z is
    /// multiplied; y keeps its original scale.
    /// </summary>
    private void ApplyTabMapLayerZoom()
    {
        for (int i = 0; i < tabMapLayerSnapshots.Count; i++)
        {
            var snapshot = tabMapLayerSnapshots[i];
            if (snapshot.Transform == null)
            {
                continue;
            }

            snapshot.Transform.localPosition = snapshot.LocalPosition;

            var scale = snapshot.LocalScale;
            scale.x *= tabMapZoomMultiplier;
            scale.z *= tabMapZoomMultiplier;
            snapshot.Transform.localScale = scale;
        }
    }

    private void RestoreTabMapLayerSnapshots()
    {
        RestoreTransformSnapshots(tabMapLayerSnapshots);
    }

    /// <summary>
    /// The layer and module lists are rebuilt, then the counts and overlay data used by
    /// HasTabMapStructureChanged are updated. The content centre is stored in target-local space so
    /// it stays valid when the target is moved.
    /// </summary>
    private void RefreshTabMapSnapshots(Map map, Transform target)
    {
        tabMapLayerSnapshots.Clear();
        tabMapModuleSnapshots.Clear();
        tabMapModuleChildSnapshots.Clear();

        CaptureTabMapLayerSnapshots(map);
        CaptureTabMapModuleSnapshots(map);
        UpdateTabMapStructureCounts(map);
        CacheTabMapOverLayerData(map);

        tabMapHasOriginalCenter = TryGetMapContentBounds(map, target, out var bounds);
        tabMapOriginalCenterLocal = tabMapHasOriginalCenter
            ? target.InverseTransformPoint(bounds.center)
            : Vector3.zero;

        tabMapZoomDirty = true;
        tabMapLastAppliedZoom = float.MinValue;
    }

    /// <summary>
    /// Pairs each module's map transform with its source transform so positions can be recomputed,
    /// and snapshots the module's direct children. Entries with a null module or transform are
    /// skipped.
    /// </summary>
    private void CaptureTabMapModuleSnapshots(Map map)
    {
        if (map == null || map.MapModules == null)
        {
            return;
        }

        var modules = map.MapModules;
        for (int i = 0; i < modules.Count; i++)
        {
            var module = modules[i];
            if (module == null || module.module == null)
            {
                continue;
            }

            Transform moduleTransform = module.transform;
            Transform sourceTransform = module.module.transform;
            if (moduleTransform == null || sourceTransform == null)
            {
                continue;
            }

            tabMapModuleSnapshots.Add(new TabMapModuleRuntimeSnapshot
            {
                ModuleTransform = moduleTransform,
                SourceTransform = sourceTransform
            });

            int localChildCount = moduleTransform.childCount;
            for (int childIndex = 0; childIndex < localChildCount; childIndex++)
            {
                AddTransformSnapshot(moduleTransform.GetChild(childIndex), tabMapModuleChildSnapshots);
            }
        }
    }

    /// <summary>
    /// Module positions are recomputed from the already-zoomed Map.Scale first; then each child's
    /// local position and scale are scaled on x/z around its module.
    /// </summary>
    private void ApplyTabMapModuleZoom(Map map)
    {
        if (map == null)
        {
            return;
        }

        RestoreTabMapModulePositions(map);

        for (int i = 0; i < tabMapModuleChildSnapshots.Count; i++)
        {
            var snapshot = tabMapModuleChildSnapshots[i];
            if (snapshot.Transform == null)
            {
                continue;
            }

            var position = snapshot.LocalPosition;
            position.x *= tabMapZoomMultiplier;
            position.z *= tabMapZoomMultiplier;
            snapshot.Transform.localPosition = position;

            var scale = snapshot.LocalScale;
            scale.x *= tabMapZoomMultiplier;
            scale.z *= tabMapZoomMultiplier;
            snapshot.Transform.localScale = scale;
        }
    }

    private void RestoreTabMapModuleChildSnapshots()
    {
        RestoreTransformSnapshots(tabMapModuleChildSnapshots);
    }

    /// <summary>
    /// Static so it can run with whatever map is passed, reading state through Instance. Nothing
    /// happens without a cached overlay transform.
    /// </summary>
    private static void RestoreTabMapModulePositions(Map map)
    {
        if (Instance == null || map == null || Instance.tabMapOverLayerTransform == null)
        {
            return;
        }

        Vector3 overLayerPosition = Instance.tabMapOverLayerTransform.position;
        for (int i = 0; i < Instance.tabMapModuleSnapshots.Count; i++)
        {
            var snapshot = Instance.tabMapModuleSnapshots[i];
            if (snapshot.ModuleTransform == null || snapshot.SourceTransform == null)
            {
                continue;
            }

            // World position = source position × map.Scale + overlay position + overlay offset.
            // For example, source (10,0,20), scale 0.1, overlay at (100,0,0) and zero offset give
            // (101,0,2).
            snapshot.ModuleTransform.position = snapshot.SourceTransform.position * map.Scale + overLayerPosition + Instance.tabMapOverLayerOffset;
        }
    }

    /// <summary>
    /// Compares the layer count, the module count and the overlay parent reference against the
    /// values recorded by the last refresh.
    /// </summary>
    private bool HasTabMapStructureChanged(Map map)
    {
        if (map == null)
        {
            return false;
        }

        int layerCount = map.Layers != null ? map.Layers.Count : 0;
        int moduleCount = map.MapModules != null ? map.MapModules.Count : 0;
        return layerCount != tabMapKnownLayerCount
            || moduleCount != tabMapKnownModuleCount
            || map.OverLayerParent != tabMapOverLayerTransform;
    }

    private void UpdateTabMapStructureCounts(Map map)
    {
        tabMapKnownLayerCount = map?.Layers != null ? map.Layers.Count : 0;
        tabMapKnownModuleCount = map?.MapModules != null ? map.MapModules.Count : 0;
    }

    /// <summary>
    /// Accepts every non-null transform except the overlay parent; when the map or overlay is null,
    /// all are accepted.
    /// </summary>
    private static bool ShouldZoomTabMapLayer(Map map, Transform transform)
    {
        if (transform == null)
        {
            return false;
        }

        return map == null || map.OverLayerParent == null || transform != map.OverLayerParent;
    }

    /// <summary>
    /// Prefers the map's ActiveParent and falls back to the target's parent; gives zero when there
    /// is neither.
    /// </summary>
    private static Vector3 GetTabMapAnchorInParentSpace(Map map, Transform target)
    {
        Transform anchor = map != null && map.ActiveParent != null
            ? map.ActiveParent.transform
            : target.parent;

        if (anchor == null)
        {
            return Vector3.zero;
        }

        return ToParentSpace(target, anchor.position);
    }

    /// <summary>
    /// Builds world-space bounds from enabled renderers under the zoomable layers. It falls back to
    /// everything under the target when those layers have no enabled renderer.
    /// </summary>
    private static bool TryGetMapContentBounds(Map map, Transform target, out Bounds bounds)
    {
        bounds = default;
        bool hasBounds = false;

        if (map != null && map.Layers != null)
        {
            foreach (var layer in map.Layers)
            {
                if (layer == null || !ShouldZoomTabMapLayer(map, layer.transform))
                {
                    continue;
                }

                EncapsulateRenderers(layer.transform, ref bounds, ref hasBounds);
            }
        }

        if (hasBounds)
        {
            return true;
        }

        if (target == null)
        {
            return false;
        }

        EncapsulateRenderers(target, ref bounds, ref hasBounds);
        return hasBounds;
    }

    /// <summary>
    /// Inactive objects are excluded by the false argument, and disabled renderers are skipped. The
    /// first renderer seeds the bounds so that the default bounds at the origin are never included.
    /// </summary>
    private static void EncapsulateRenderers(Transform root, ref Bounds bounds, ref bool hasBounds)
    {
        if (root == null)
        {
            return;
        }

        var renderers = root.GetComponentsInChildren<Renderer>(false);
        foreach (var renderer in renderers)
        {
            if (renderer == null || !renderer.enabled)
            {
                continue;
            }

            if (!hasBounds)
            {
                bounds = renderer.bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }
    }

    /// <summary>
    /// Converts to the target's parent space, since localPosition is expressed there; the point is
    /// returned unchanged when there is no parent.
    /// </summary>
    private static Vector3 ToParentSpace(Transform target, Vector3 worldPoint)
    {
        if (target == null || target.parent == null)
        {
            return worldPoint;
        }

        return target.parent.InverseTransformPoint(worldPoint);
    }

    /// <summary>
    /// y is left alone to match the x/z-only zoom applied to layers and children.
    /// </summary>
    private static Vector3 ScaleTabMapLocalVector(Vector3 value, float multiplier)
    {
        value.x *= multiplier;
        value.z *= multiplier;
        return value;
    }

    private static void AddTransformSnapshot(Transform transform, List<TabMapTransformSnapshot> snapshots)
    {
        if (transform == null || snapshots == null)
        {
            return;
        }

        snapshots.Add(new TabMapTransformSnapshot
        {
            Transform = transform,
            LocalPosition = transform.localPosition,
            LocalScale = transform.localScale
        });
    }

    /// <summary>
    /// Skips snapshots whose transform has been destroyed.
    /// </summary>
    private static void RestoreTransformSnapshots(List<TabMapTransformSnapshot> snapshots)
    {
        if (snapshots == null)
        {
            return;
        }

        for (int i = 0; i < snapshots.Count; i++)
        {
            var snapshot = snapshots[i];
            if (snapshot.Transform == null)
            {
                continue;
            }

            snapshot.Transform.localPosition = snapshot.LocalPosition;
            snapshot.Transform.localScale = snapshot.LocalScale;
        }
    }

    /// <summary>
    /// The offset stays zero when the overlay has no MapLayer component.
    /// </summary>
    private void CacheTabMapOverLayerData(Map map)
    {
        tabMapOverLayerTransform = map != null ? map.OverLayerParent : null;
        tabMapOverLayerOffset = Vector3.zero;

        if (map == null || tabMapOverLayerTransform == null)
        {
            return;
        }

        MapLayer overLayer = tabMapOverLayerTransform.GetComponent<MapLayer>();
        if (overLayer != null)
        {
            tabMapOverLayerOffset = map.GetLayerPosition(overLayer.layer);
        }
    }

    /// <summary>
    /// Finds Map.ActiveSet by name through AccessTools. The harmony id here is what OnDestroy's
    /// UnpatchAll removes.
    /// </summary>
    private void ApplyHarmonyPatches()
    {
        harmony = new Harmony("elrotia.tabmapzoom.patch");
        harmony.Patch(
            AccessTools.Method(typeof(Map), "ActiveSet"),
            postfix: new HarmonyMethod(typeof(ElrotiaTabMapZoomPlugin), nameof(MapActiveSetPostfix)));
    }

    private void TryBootstrapUpdateLoopFromCurrentMap()
    {
        Map map = Map.Instance;
        bool shouldRun = map != null && map.Active && IsRunLevelActive() && IsTabMapZoomEnabledEffective();
        SetUpdateLoopActive(shouldRun);
        if (shouldRun)
        {
            tabMapZoomDirty = true;
        }
    }

    /// <summary>
    /// Toggling enabled is what starts and stops LateUpdate, and with it the zoom loop.
    /// </summary>
    private void SetUpdateLoopActive(bool active)
    {
        enabled = active;
    }

    /// <summary>
    /// Mirrors UpdateTabMapZoom's closed-map branch. On open it forces a reapply and enables the
    /// loop only if zoom is in effect in a level.
    /// </summary>
    private void OnMapActiveSet(Map map, bool active)
    {
        if (!active)
        {
            if (tabMapRestoreOfficialOnOpen != null && tabMapRestoreOfficialOnOpen.Value)
            {
                ResetTabMapZoom();
            }
            SetUpdateLoopActive(false);
            return;
        }

        tabMapZoomDirty = true;
        bool shouldRun = map != null && IsRunLevelActive() && IsTabMapZoomEnabledEffective();
        SetUpdateLoopActive(shouldRun);
    }

    /// <summary>
    /// Harmony supplies the patched Map as __instance and passes the original active argument by
    /// its matching name.
    /// </summary>
    private static void MapActiveSetPostfix(Map __instance, bool active)
    {
        Instance?.OnMapActiveSet(__instance, active);
    }

    /// <summary>
    /// Min and max are ordered first, so a min above max still gives a valid range. For example,
    /// with min 0.3 and max 2.0, 2.3 becomes 2.0.
    /// </summary>
    private float ClampTabMapZoom(float value)
    {
        float min = Mathf.Min(tabMapMinZoom.Value, tabMapMaxZoom.Value);
        float max = Mathf.Max(tabMapMinZoom.Value, tabMapMaxZoom.Value);
        return Mathf.Clamp(value, min, max);
    }

    /// <summary>
    /// Any exception from the level check counts as being in a level, so zoom is not blocked by it.
    /// </summary>
    private static bool IsRunLevelActive()
    {
        try
        {
            return SemiFunc.RunIsLevel();
        }
        catch
        {
            return true;
        }
    }

    private void MakePluginHostPersistent()
    {
        try
        {
            transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(gameObject);
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Failed to mark plugin host persistent: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// A missing file or a missing version line keeps the config. A recorded version different from
    /// PluginVersion deletes the file and reloads defaults. Awake calls this before binding any
    /// entry.
    /// </summary>
    private void ResetConfigIfVersionChanged()
    {
        try
        {
            var configPath = Config.ConfigFilePath;
            var configVersion = ReadConfigPluginVersion(configPath);
            if (string.IsNullOrWhiteSpace(configVersion) || configVersion == PluginVersion)
            {
                return;
            }

            ResetConfigFileToDefaults(configPath);
            Logger.LogWarning("Config version changed. Old config was reset to defaults.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Failed to reset config by version: {ex.Message}");
        }
    }

    private static string? ReadConfigPluginVersion(string configPath)
    {
        if (!File.Exists(configPath))
        {
            return null;
        }

        var text = File.ReadAllText(configPath);
        // Multiline match for the line keyed by the Chinese version label that the version entry
        // is bound with. The value is captured lazily, and trailing whitespace is trimmed.
        var match = Regex.Match(text, @"(?m)^模组版本号\s*=\s*(.+?)\s*$");
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// Clears the in-memory entries, deletes the file and reloads, so the following Bind calls
    /// write fresh defaults.
    /// </summary>
    private void ResetConfigFileToDefaults(string configPath)
    {
        Config.Clear();
        if (File.Exists(configPath))
        {
            File.Delete(configPath);
        }

        Config.Reload();
    }

    private sealed class TabMapTransformSnapshot
    {
        public Transform Transform;
        public Vector3 LocalPosition;
        public Vector3 LocalScale;
    }

    private sealed class TabMapModuleRuntimeSnapshot
    {
        public Transform ModuleTransform;
        public Transform SourceTransform;
    }
}
