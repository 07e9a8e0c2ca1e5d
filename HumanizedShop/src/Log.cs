/*
 * Wraps one BepInEx log source named "Humanized Shop" in static methods, so any class can log
 * without keeping its own source.
 */
using BepInEx.Logging;

public static class Log
{
    public static ManualLogSource _logSource;

    /// <summary>
    /// Runs once before Log is first used, so the source already exists when a forwarding method
    /// reaches it.
    /// </summary>
    static Log()
    {
        _logSource = BepInEx.Logging.Logger.CreateLogSource(HumanizedShop.PluginBase.PluginName);
    }

    public static void LogInfo(object data)    => _logSource.LogInfo(data);
    public static void LogWarning(object data) => _logSource.LogWarning(data);
    public static void LogError(object data)   => _logSource.LogError(data);
    public static void LogDebug(object data)   => _logSource.LogDebug(data);
    public static void LogFatal(object data)   => _logSource.LogFatal(data);
    public static void LogMessage(object data) => _logSource.LogMessage(data);

}
