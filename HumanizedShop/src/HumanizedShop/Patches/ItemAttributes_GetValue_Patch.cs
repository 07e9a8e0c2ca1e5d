/*
 * Replaces the item price calculation while a shop level runs on the host or in single player. It
 * builds a base price from the item's value range, the shop multiplier and run progress. It then
 * makes the item free by chance or applies the shared discount, and sends the result to other
 * players.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Reflection;
using UnityEngine;
using Random = UnityEngine.Random;

namespace HumanizedShop.Patches {
    [HarmonyPatch(typeof(ItemAttributes), "GetValue")]
    public class ItemAttributes_GetValue_Patch {
        static System.Random random = new System.Random();
        /// <summary>
        /// Accessors for private float fields of ShopManager. They are bound once in the static
        /// constructor and read from ShopManager.instance on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<ShopManager, float> _getItemValueMultiplier;
        private static readonly AccessTools.FieldRef<ShopManager, float> _getUpgradeValueIncrease;
        private static readonly AccessTools.FieldRef<ShopManager, float> _getHealthPackValueIncrease;
        private static readonly AccessTools.FieldRef<ShopManager, float> _getCrystalValueIncrease;


        static ItemAttributes_GetValue_Patch() {
            FieldInfo itemValueMultiplierField = typeof(ShopManager).GetField("itemValueMultiplier", BindingFlags.NonPublic | BindingFlags.Instance);
            _getItemValueMultiplier = AccessTools.FieldRefAccess<ShopManager, float>(itemValueMultiplierField);

            FieldInfo upgradeValueIncreaseField = typeof(ShopManager).GetField("upgradeValueIncrease", BindingFlags.NonPublic | BindingFlags.Instance);
            _getUpgradeValueIncrease = AccessTools.FieldRefAccess<ShopManager, float>(upgradeValueIncreaseField);

            FieldInfo healthPackValueIncreaseField = typeof(ShopManager).GetField("healthPackValueIncrease", BindingFlags.NonPublic | BindingFlags.Instance);
            _getHealthPackValueIncrease = AccessTools.FieldRefAccess<ShopManager, float>(healthPackValueIncreaseField);

            FieldInfo crystalValueIncreaseField = typeof(ShopManager).GetField("crystalValueIncrease", BindingFlags.NonPublic | BindingFlags.Instance);
            _getCrystalValueIncrease = AccessTools.FieldRefAccess<ShopManager, float>(crystalValueIncreaseField);

        }


        public static bool Prefix(ref int ___value, float ___itemValueMin, float ___itemValueMax, SemiFunc.itemType ___itemType, string ___itemAssetName, PhotonView ___photonView, string ___itemName) {
            // Returning true lets the original GetValue run, so non-host clients and non-shop
            // levels keep the unpatched logic.
            if (GameManager.Multiplayer() && !PhotonNetwork.IsMasterClient) {
                return true;
            } else if (!SemiFunc.RunIsShop()) {
                return true;
            }

            // Example: a range of 3000 to 5000, a multiplier of 1.2 and a roll of 4000 give 4800,
            // which becomes ceil(4.8) = 5. Products under 1000 are raised to 1000 first, so the
            // smallest base price is 1.
            float price = Random.Range(___itemValueMin, ___itemValueMax) * _getItemValueMultiplier(ShopManager.instance);
            if (price < 1000f) {
                price = 1000f;
            }

            if (price >= 1000f) {
                price = Mathf.Ceil(price / 1000f);
            }
            if (___itemType == SemiFunc.itemType.item_upgrade) {
                // Grows with this upgrade's purchase count. For example, a base of 5, an increase
                // of 0.5 and 2 bought give 5 + 5 × 0.5 × 2 = 10.
                price += price * _getUpgradeValueIncrease(ShopManager.instance) * StatsManager.instance.GetItemsUpgradesPurchased(___itemAssetName);
            } else if (___itemType == SemiFunc.itemType.healthPack) {
                price += price * _getHealthPackValueIncrease(ShopManager.instance) * RunManager.instance.levelsCompleted;
            } else if (___itemType == SemiFunc.itemType.power_crystal) {
                price += price * _getCrystalValueIncrease(ShopManager.instance) * RunManager.instance.levelsCompleted;
            }

            // Next(0, 101) yields 0 to 100 inclusive, so a setting of 5 makes an item free on 6 of
            // 101 rolls, about 5.9%.
            if (PluginBase.GetEnable() && PluginBase.GetProbability() > 0 && random.Next(0, 101) <= PluginBase.GetProbability())
                ___value = 0;
            else {
                // The floor of 1 keeps a discounted item from costing 0. The cast then truncates,
                // so 10 × (1 − 0.85) = 1.5 becomes 1.
                ___value = (int)Mathf.Clamp(price * (1 - PluginBase._rebate), 1, price * (1 - PluginBase._rebate));
            }
            if (GameManager.Multiplayer()) {
                ___photonView.RPC("GetValueRPC", RpcTarget.Others, new object[1] { ___value });
            }

            // Returning false skips the original GetValue, so only the value set above is used.
            return false;
        }


        public static void Postfix() {

        }
    }
}
