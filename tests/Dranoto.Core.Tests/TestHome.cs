using System.Runtime.CompilerServices;

namespace Dranoto.Core.Tests;

/// <summary>Every test process keeps Dranoto's files (settings, history, logs) in its own temporary folder.</summary>
static class TestHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dranoto-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("DRANOTO_HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "xdg-data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "xdg-config"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewFolder()
    {
        var d = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}

/// <summary>Tests that change the shared settings file run one at a time.</summary>
[CollectionDefinition("settings", DisableParallelization = true)]
public sealed class SettingsCollection;
