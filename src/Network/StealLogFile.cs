/*
 * Appends steal log lines to a file in the SkillSteal folder under the BepInEx root, with the file
 * name built by StealLogFormat.FileName from the local time, only when the ServerStealLog config
 * entry exists and is true. _warned limits failure warnings to one until a write succeeds again.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using SkillSteal.Core;

namespace SkillSteal.Network
{
    /// <summary>
    /// The server's steal log: each line is appended to a dated file under BepInEx/SkillSteal, when the config
    /// enables it. Strictly best-effort: the first failure logs a warning; later ones stay silent until a write
    /// succeeds again.
    /// </summary>
    internal static class StealLogFile
    {
        public static string Folder => Path.Combine(Paths.BepInExRootPath, StealLogFormat.FolderName);

        // Process-lifetime: the FIRST loss logs, every later one stays silent -- re-armed by any success.
        private static bool _warned;
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        public static void Append(string line)
        {
            // A config entry that is not yet bound counts as disabled.
            if (PluginConfig.ServerStealLog == null || !PluginConfig.ServerStealLog.Value)
            {
                return;
            }
            try
            {
                // Creating the folder on every call does nothing when it already exists, and it
                // restores a folder that was removed.
                Directory.CreateDirectory(Folder);
                // The encoding writes no byte-order mark, so appended lines never insert one
                // partway through the file.
                File.AppendAllText(Path.Combine(Folder, StealLogFormat.FileName(DateTime.Now)), line + Environment.NewLine, Utf8NoBom);
                _warned = false;
            }
            catch (Exception ex)
            {
                if (!_warned)
                {
                    _warned = true;
                    Log.Warning("Could not write the steal log: " + ex.Message);
                }
            }
        }
    }
}
