/*
 * Holds two settings, a browser DoH flag and a log level defaulting to "Information", each set
 * through the inherited SetField; Clone yields a separate copy and CopyFrom writes another
 * instance's values back.
 */
using System.Text.Json.Serialization;

namespace AllBypass.Core.Models;

/// <summary>Power-user knobs. Defaults are deliberately conservative.</summary>
public sealed class AdvancedConfig : ObservableModel
{
    private bool _disableBrowserDoh;
    private string _logLevel = "Information";

    public bool DisableBrowserDoh
    {
        get => _disableBrowserDoh;
        set => SetField(ref _disableBrowserDoh, value);
    }

    public string LogLevel
    {
        get => _logLevel;
        set => SetField(ref _logLevel, value);
    }

    /// <summary>
    /// Clone and CopyFrom must list the same properties, or a new one is dropped.
    /// </summary>
    public AdvancedConfig Clone() => new()
    {
        DisableBrowserDoh = DisableBrowserDoh,
        LogLevel = LogLevel,
    };

    /// <summary>
    /// Assigns through the setters, so each value still passes through SetField.
    /// </summary>
    public void CopyFrom(AdvancedConfig other)
    {
        DisableBrowserDoh = other.DisableBrowserDoh;
        LogLevel = other.LogLevel;
    }
}
