using System;
using System.Collections.Generic;
using Microsoft.Win32;
using WinLogAudit.Models;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Records the values of a remote-access tool's registry keys as evidence-only entries.
    /// Registry values carry no timestamp, so these entries take no part in pairing by time.
    /// </summary>
    internal static class RemoteToolRegistry
    {
        /// <summary>
        /// Each path starts with "HKCU\" or "HKLM\", e.g. @"HKCU\Software\TeamViewer". A trailing
        /// "*" on the last segment stands for every sub-key of the parent whose name starts with
        /// the text before it, e.g. @"HKLM\...\Uninstall\ScreenConnect*". Only the values of the
        /// named keys are read, not their sub-keys.
        /// </summary>
        public static void ReadKeys(string software, List<RemoteAccessSession> sessions, Action<string> onWarning, params string[] keyPaths)
        {
            if (sessions == null || keyPaths == null)
            {
                return;
            }

            foreach (var keyPath in keyPaths)
            {
                if (string.IsNullOrEmpty(keyPath))
                {
                    continue;
                }

                try
                {
                    int slash = keyPath.IndexOf('\\');
                    RegistryKey hive = slash > 0 ? GetHive(keyPath.Substring(0, slash)) : null;
                    // A path without a known hive prefix names no key and is skipped.
                    if (hive == null)
                    {
                        continue;
                    }

                    string subPath = keyPath.Substring(slash + 1);
                    if (subPath.EndsWith("*", StringComparison.Ordinal))
                    {
                        int lastSlash = subPath.LastIndexOf('\\');
                        string parentPath = lastSlash >= 0 ? subPath.Substring(0, lastSlash) : string.Empty;
                        string prefix = subPath.Substring(lastSlash + 1).TrimEnd('*');

                        using (var parent = hive.OpenSubKey(parentPath))
                        {
                            // Absent keys are normal when the product is not installed, so they
                            // are skipped silently.
                            if (parent == null)
                            {
                                continue;
                            }

                            // Registry names are case-insensitive, so the prefix is as well.
                            foreach (var subKeyName in parent.GetSubKeyNames())
                            {
                                if (subKeyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                                {
                                    ReadValues(software, keyPath.Substring(0, slash) + "\\" + parentPath + "\\" + subKeyName, parent, subKeyName, sessions, onWarning);
                                }
                            }
                        }
                    }
                    else
                    {
                        ReadValues(software, keyPath, hive, subPath, sessions, onWarning);
                    }
                }
                catch (Exception ex)
                {
                    onWarning?.Invoke($"[{software}] Error reading registry key {keyPath}: {ex.Message}");
                }
            }
        }

        private static RegistryKey GetHive(string name)
        {
            if (string.Equals(name, "HKCU", StringComparison.OrdinalIgnoreCase))
            {
                return Registry.CurrentUser;
            }
            if (string.Equals(name, "HKLM", StringComparison.OrdinalIgnoreCase))
            {
                return Registry.LocalMachine;
            }
            return null;
        }

        /// <summary>
        /// Adds one entry per value of the key, with Details "name: value". A failure opening the
        /// key or reading one value is reported and the remaining values are still read.
        /// </summary>
        private static void ReadValues(string software, string displayPath, RegistryKey root, string subPath, List<RemoteAccessSession> sessions, Action<string> onWarning)
        {
            try
            {
                using (var key = root.OpenSubKey(subPath))
                {
                    if (key == null)
                    {
                        return;
                    }

                    foreach (var valName in key.GetValueNames())
                    {
                        try
                        {
                            var val = key.GetValue(valName);
                            if (val == null)
                            {
                                continue;
                            }

                            sessions.Add(new RemoteAccessSession
                            {
                                Software = software,
                                Details = $"{valName}: {val}",
                                LogSource = "Registry",
                                Status = "EvidenceOnly"
                            });
                        }
                        catch (Exception ex)
                        {
                            onWarning?.Invoke($"[{software}] Error reading registry value {displayPath}\\{valName}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                onWarning?.Invoke($"[{software}] Error reading registry key {displayPath}: {ex.Message}");
            }
        }
    }
}
