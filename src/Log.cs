/*
 * Forwards messages to the BepInEx log source passed to Init, and every call does nothing until
 * Init has run. Debug lines go out at info level with a prefix, and only while the DebugEnabled
 * delegate returns true.
 */
using System;
using BepInEx.Logging;

namespace SkillSteal
{
    /// <summary>Logging wrapper. Debug lines follow the DebugLogging setting.</summary>
    internal static class Log
    {
        /// <summary>
        /// Off by default; PluginConfig.Bind replaces it with a live read of the DebugLogging
        /// setting.
        /// </summary>
        public static Func<bool> DebugEnabled { get; set; } = () => false;

        private static ManualLogSource _source;

        public static void Init(ManualLogSource source) => _source = source;

        public static void Info(string message) => _source?.LogInfo(message);

        public static void Warning(string message) => _source?.LogWarning(message);

        public static void Error(string message) => _source?.LogError(message);

        public static void Debug(string message)
        {
            if (DebugEnabled != null && DebugEnabled())
            {
                _source?.LogInfo("[debug] " + message);
            }
        }
    }
}
