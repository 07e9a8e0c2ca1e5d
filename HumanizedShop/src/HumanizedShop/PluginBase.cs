/*
 * Plugin entry point. On load it reads two settings, a free-item switch and a free chance in
 * percent, and applies the Harmony patches one type at a time. The patches read the settings and
 * the shared discount through static members. GetEnable and GetProbability go through the stored
 * Instance, so they work only after Awake has run.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
using static SemiFunc;

namespace HumanizedShop
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class PluginBase : BaseUnityPlugin
    {
        public const string PluginGUID = "quatatia.REPO.HumanizedShop";
        public const string PluginName = "Humanized Shop";
        public const string PluginVersion = "1.0.0";
        private static PluginBase Instance;
        private readonly Harmony _harmony = new Harmony(PluginGUID);
        //是否启用
        ConfigEntry<bool> _freeEnable;
        //随机概率
        ConfigEntry<int> _probability;

        /// <summary>
        /// Fraction taken off every price. The ShopInitialize prefix writes it and the GetValue
        /// prefix reads it; it stays 0, meaning full price, until a shop has been set up.
        /// </summary>
        public static float _rebate = 0;
        static AcceptableValueRange<int> acceptableRange = new AcceptableValueRange<int>(0, 100);

        void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            Log.LogInfo("<更好的商店系统>加载成功! Successfully loaded plugin: quatatia.REPO.HumanizedShop!");

            _freeEnable = Config.Bind("General", "Enable", defaultValue: true, "True is set items can be randomly given for free.");
            _probability = Config.Bind("General", "Probability", 5, new ConfigDescription("The probability of free item.", acceptableRange));

            // Writes a clamped value back to the setting, so a hand-edited 150 becomes 100 and -3
            // becomes 0.
            _probability.Value = Mathf.Clamp(_probability.Value, 0, 100);

            SafePatch(_harmony, typeof(PluginBase));
            SafePatch(_harmony, typeof(Patches.ShopManager_ShopInitialize_Patch));
            SafePatch(_harmony, typeof(Patches.ItemAttributes_GetValue_Patch));


            string log = _freeEnable.Value ? "已启用商店上架免费商品" : "已禁用商店上架免费商品";
            Log.LogInfo(log);
        }

        public static bool GetEnable()
        {
            return Instance._freeEnable.Value;
        }

        public static int GetProbability()
        {
            return Instance._probability.Value;
        }

        /// <summary>
        /// Patches each type separately, so a failing patch is logged with its exception type and
        /// message and the remaining patches are still applied.
        /// </summary>
        public static void SafePatch(Harmony h, Type t)
        {
            try { h.CreateClassProcessor(t).Patch(); }
            catch (Exception ex)
            {
                BepInEx.Logging.Logger
                    .CreateLogSource(PluginName)
                    .LogError($"Patch failed for {t.Name}: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
