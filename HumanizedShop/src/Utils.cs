/*
 * Turns item lists, and item lists grouped by secret shop type, into single strings by joining
 * item names with "、".
 */
using System.Collections.Generic;
using System.Text;
using static SemiFunc;
public static class Utils {
    // 物品集合拼接字符串函数
    public static string List2Str(List<Item> items) {
        StringBuilder builder = new StringBuilder();
        foreach (var item in items) {
            // Every name is followed by the separator, including the last one, so a non-empty
            // result ends in "、" and an empty list gives an empty string.
            builder.Append(item.name + "、");
        }
        return builder.ToString();
    }

    // 物品字典拼接字符串函数
    public static string Dict2Str(Dictionary<itemSecretShopType, List<Item>> dicts) {
        StringBuilder builder = new StringBuilder();
        foreach (var dict in dicts) {
            builder.Append(dict.Key.ToString() + ": ");
            foreach (var item in dict.Value) {
                builder.Append(item.name + "、");
            }
            builder.Append("\n");
        }
        return builder.ToString();
    }
}
