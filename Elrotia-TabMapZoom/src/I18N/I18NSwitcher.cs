/*
 * Makes a change of the display language at run time take effect at once. The change may come from
 * an in-game config menu, which sets the entry's value, or from the plugin following the game's
 * locale; either way the entry raises SettingChanged, so no menu needs patching.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;

namespace Elrotia_TabMapZoom.I18N
{
    public sealed class I18NSwitcher
    {
        private readonly I18NRegistry _registry;
        private readonly string _pluginName;
        private readonly ManualLogSource _logger;

        /// <summary>
        /// The harmony instance is taken for hooks into a config menu; none is needed while the
        /// entry reports its own changes.
        /// </summary>
        public I18NSwitcher(I18NRegistry registry, Harmony harmony, string pluginName, ManualLogSource logger)
        {
            _registry = registry;
            _pluginName = pluginName;
            _logger = logger;
        }

        public void InstallRepoConfigHook()
        {
            if (_registry.LanguageEntry == null)
            {
                return;
            }

            _registry.LanguageEntry.SettingChanged += OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            _registry.ApplyDisplayLanguage();
            _logger.LogInfo($"{_pluginName}: display language switched to {_registry.LanguageEntry?.Value}.");
        }
    }
}
