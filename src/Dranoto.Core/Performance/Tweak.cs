using Microsoft.Win32;

namespace Dranoto.Core.Performance;

/// <summary>
/// One named on/off setting in a category. IsApplied holds what RefreshAsync last read;
/// SetAsync changes the PC and reads the state again.
/// </summary>
public abstract class Tweak
{
    public string Category { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public bool Recommended { get; init; }
    public bool NeedsRestart { get; init; }
    /// <summary>The best-settings version that added it: newer ones are applied once more.</summary>
    public int Since { get; init; } = 1;
    public bool IsApplied { get; protected set; }

    public abstract Task RefreshAsync();
    public abstract Task SetAsync(bool on);
}

/// <summary>
/// A registry value: applied while it holds On. Setting it writes On (a DWORD for an int, a string
/// value for a string), creating the key; clearing it deletes the value, which gives the default back.
/// </summary>
public sealed class RegTweak : Tweak
{
    public required RegistryKey Hive { get; init; }
    public required string Key { get; init; }
    public required string Value { get; init; }
    public required object On { get; init; }

    public override Task RefreshAsync()
    {
        using var k = Hive.OpenSubKey(Key);
        IsApplied = Equals(k?.GetValue(Value)?.ToString(), On.ToString());
        return Task.CompletedTask;
    }

    public override Task SetAsync(bool on)
    {
        if (on)
        {
            using var k = Hive.CreateSubKey(Key);
            k.SetValue(Value, On, On is int ? RegistryValueKind.DWord : RegistryValueKind.String);
        }
        else
        {
            using var k = Hive.OpenSubKey(Key, true);
            k?.DeleteValue(Value, false);
        }
        return RefreshAsync();
    }
}
