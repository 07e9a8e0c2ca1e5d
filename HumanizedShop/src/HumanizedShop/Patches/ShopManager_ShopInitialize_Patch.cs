/*
 * Picks a new shop-wide discount each time ShopManager.ShopInitialize runs in a shop level on the
 * host or in single player. The discount is stored in PluginBase._rebate, where the price patch
 * applies it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Random = System.Random;

namespace HumanizedShop.Patches {
    [HarmonyPatch(typeof(ShopManager))]
    public class ShopManager_ShopInitialize_Patch {
        static Random random = new Random();

        [HarmonyTargetMethods]
        public static IEnumerable<MethodBase> TargetMethods() {
            var list = new List<MethodBase>();

            var shopType = AccessTools.TypeByName("ShopManager");
            if (shopType != null) {
                foreach (var m in AccessTools.GetDeclaredMethods(shopType))
                    if (m.Name == "ShopInitialize") list.Add(m);
            }

            return list;
        }

        public static void Prefix(ShopManager __instance) {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!SemiFunc.RunIsShop()) return;
            PluginBase._rebate = CalculateDiscount();
            Log.LogInfo($"ShopRebate: 生成商店折扣......{PluginBase._rebate * 100}%");
        }

        /// <summary>
        /// Returns the fraction removed from prices. The roll d picks a band and a second roll
        /// picks a point inside it. For example, d = 0.05 gives 0.8 to 0.9, d = 0.2 gives 0.7 to
        /// 0.8, d = 0.4 gives 0.2 to 0.6, and d = 0.7 gives 0 to 0.2.
        /// </summary>
        public static float CalculateDiscount() {
            float discount;
            float d = (float)random.NextDouble();
            //原价90%
            if (d < 0.1f)
                discount = 0.9f - (float)random.NextDouble() * 0.1f;
            //原价80%
            else if (d < 0.25f)
                discount = 0.8f - (float)random.NextDouble() * 0.1f;
            //原价70%
            else if (d < 0.3f)
                discount = 0.7f - (float)random.NextDouble() * 0.1f;
            //原价60%
            else if (d < 0.55f)
                discount = 0.6f - (float)random.NextDouble() * 0.4f;
            //原价20%
            else
                discount = 0.2f - (float)random.NextDouble() * 0.2f;

            return discount;
        }

    }
}
