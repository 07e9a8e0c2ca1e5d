/*
 * Binds the plugin's config entries in two languages. Every entry is stored under its Chinese
 * section and key, so the file keeps the same keys whatever the language; the display language
 * decides the text a reader sees: the descriptions and the values of the read-only entries.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Elrotia_TabMapZoom.I18N
{
    public sealed class I18NRegistry
    {
        public enum DisplayLanguage
        {
            English,
            中文
        }

        private readonly ConfigFile _config;
        private readonly List<(ConfigEntry<string> Entry, string ValueEn, string ValueZh)> _readOnlyEntries =
            new List<(ConfigEntry<string> Entry, string ValueEn, string ValueZh)>();

        public I18NRegistry(ConfigFile config)
        {
            _config = config;
        }

        public ConfigEntry<DisplayLanguage>? LanguageEntry { get; private set; }

        public bool UseChinese => LanguageEntry != null && LanguageEntry.Value == DisplayLanguage.中文;

        /// <summary>
        /// The detected language is only the default; a choice saved in the file wins.
        /// </summary>
        public void BindLanguage(bool defaultZh, string sectionEn, string sectionZh)
        {
            LanguageEntry = _config.Bind(sectionZh, "显示语言",
                defaultZh ? DisplayLanguage.中文 : DisplayLanguage.English,
                $"{sectionEn} / Language: display language of this config (English or 中文).\n配置显示语言（English 或 中文）。");
        }

        public ConfigEntry<T> Bind<T>(string sectionEn, string sectionZh, string keyEn, string keyZh, T defaultValue,
            string descEn, string descZh)
        {
            return BindEntry(sectionEn, sectionZh, keyEn, keyZh, defaultValue, null, descEn, descZh);
        }

        public ConfigEntry<T> Bind<T>(string sectionEn, string sectionZh, string keyEn, string keyZh, T defaultValue,
            AcceptableValueRange<T> acceptableValues, string descEn, string descZh) where T : IComparable
        {
            return BindEntry(sectionEn, sectionZh, keyEn, keyZh, defaultValue, acceptableValues, descEn, descZh);
        }

        /// <summary>
        /// The value is set to the display language's text at every load, so a hand edit does not
        /// stay.
        /// </summary>
        public ConfigEntry<string> BindReadOnly(string sectionEn, string sectionZh, string keyEn, string keyZh,
            string valueEn, string valueZh)
        {
            var entry = BindEntry(sectionEn, sectionZh, keyEn, keyZh, UseChinese ? valueZh : valueEn, null,
                "Read only.", "只读。");
            _readOnlyEntries.Add((entry, valueEn, valueZh));
            entry.Value = UseChinese ? valueZh : valueEn;
            return entry;
        }

        /// <summary>
        /// Gives the read-only entries the display language's values and saves the file.
        /// </summary>
        public void ApplyDisplayLanguage()
        {
            foreach (var readOnly in _readOnlyEntries)
            {
                readOnly.Entry.Value = UseChinese ? readOnly.ValueZh : readOnly.ValueEn;
            }
            _config.Save();
        }

        private ConfigEntry<T> BindEntry<T>(string sectionEn, string sectionZh, string keyEn, string keyZh,
            T defaultValue, AcceptableValueBase? acceptableValues, string descEn, string descZh)
        {
            // The English text also names the entry by its English section and key, since the file
            // shows the Chinese ones.
            string description = UseChinese ? descZh : $"{sectionEn} / {keyEn}: {descEn}";
            return _config.Bind(sectionZh, keyZh, defaultValue, new ConfigDescription(description, acceptableValues));
        }
    }
}
