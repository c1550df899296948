using System.Text.Json;
using AllBypass.Core.Recovery;
using Microsoft.Win32;

namespace AllBypass.Core.Native;

/// <summary>Puts back the user's WinINet proxy settings from the backup taken before the engine changed them.</summary>
public static class ProxyBypassManager
{
    private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>The backup file, beside state.json.</summary>
    public static string BackupPath { get; } = Path.Combine(Path.GetDirectoryName(RestoreEngine.DefaultStatePath)!, "proxy-backup.json");

    /// <summary>
    /// Writes the backed-up values back under HKCU Internet Settings (a value that was absent is deleted)
    /// and deletes the backup. False when there is no backup.
    /// </summary>
    public static bool Restore()
    {
        if (!File.Exists(BackupPath))
        {
            return false;
        }

        var backup = JsonSerializer.Deserialize<ProxyBackup>(File.ReadAllText(BackupPath)) ?? new ProxyBackup();
        using (var key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey))
        {
            Put(key, "ProxyEnable", backup.ProxyEnable);
            Put(key, "ProxyServer", backup.ProxyServer);
            Put(key, "ProxyOverride", backup.ProxyOverride);
            Put(key, "AutoConfigURL", backup.AutoConfigURL);
        }

        File.Delete(BackupPath);
        return true;
    }

    private static void Put(RegistryKey key, string name, object? value)
    {
        if (value is null)
        {
            key.DeleteValue(name, throwOnMissingValue: false);
        }
        else
        {
            key.SetValue(name, value);
        }
    }

    /// <summary>The proxy values as they stood before the engine changed them; null where absent.</summary>
    private sealed class ProxyBackup
    {
        public int? ProxyEnable { get; set; }
        public string? ProxyServer { get; set; }
        public string? ProxyOverride { get; set; }
        public string? AutoConfigURL { get; set; }
    }
}
