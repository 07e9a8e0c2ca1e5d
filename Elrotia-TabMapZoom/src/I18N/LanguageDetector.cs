/*
 * Tells whether the player reads Chinese: from the game's selected Unity Localization locale once
 * the game has one, else from the system's UI culture.
 */
using System;
using System.Globalization;
using UnityEngine.Localization.Settings;

namespace Elrotia_TabMapZoom.I18N
{
    public static class LanguageDetector
    {
        /// <summary>
        /// False while no locale is selected, or when reading it throws.
        /// </summary>
        public static bool TryReadGameLocaleCode(out string code)
        {
            code = string.Empty;
            try
            {
                var locale = LocalizationSettings.SelectedLocale;
                if (locale == null)
                {
                    return false;
                }

                code = locale.Identifier.Code ?? string.Empty;
                return code.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// For example "zh", "zh-CN", "zh-Hans" and "zh_TW" are Chinese; "en", empty and null are not.
        /// </summary>
        public static bool IsChineseCode(string? code)
        {
            return code != null && code.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        }

        public static bool DetectDefault()
        {
            return IsChineseCode(TryReadGameLocaleCode(out var code) ? code : CultureInfo.CurrentUICulture.Name);
        }
    }
}
