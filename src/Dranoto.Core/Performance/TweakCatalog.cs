using Microsoft.Win32;

namespace Dranoto.Core.Performance;

/// <summary>The Windows settings the Performance and Privacy pages switch; a new list per call.</summary>
public static class TweakCatalog
{
    /// <summary>
    /// Defaults: recommended, no restart, Since 1.
    /// </summary>
    static RegTweak Setting(RegistryKey hive, string cat, string name, string desc, string key, string value, object on,
                            bool rec = true, bool restart = false, int since = 1)
        => new() { Category = cat, Name = name, Description = desc, Hive = hive, Key = key, Value = value, On = on,
                   Recommended = rec, NeedsRestart = restart, Since = since };

    /// <summary>
    /// Tweaks under Machine write to HKEY_LOCAL_MACHINE, which needs administrator rights.
    /// </summary>
    static readonly RegistryKey User = Registry.CurrentUser, Machine = Registry.LocalMachine;

    public static List<Tweak> Performance() => new()
    {
        Setting(User, "Games", "Game Mode", "Windows gives the game you're playing the CPU and graphics first.",
            @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1),
        Setting(User, "Games", "No background game recording", "Xbox Game Bar stops recording gameplay in the background.",
            @"System\GameConfigStore", "GameDVR_Enabled", 0),
        Setting(Machine, "Games", "Hardware-accelerated graphics scheduling", "The graphics card manages its own memory, for smoother games.",
            @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2, restart: true, since: 2),
        Setting(User, "Windows", "Faster menus", "Menus open after 100 ms instead of 400 ms.",
            @"Control Panel\Desktop", "MenuShowDelay", "100", restart: true),
        Setting(User, "Windows", "Quicker start-up apps", "Start-up apps launch straight away instead of after a delay.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize", "StartupDelayInMSec", 0, restart: true),
        Setting(User, "Windows", "No background Store apps", "Store apps stop running when you're not using them.",
            @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", "GlobalUserDisabled", 1, since: 2),
        Setting(User, "Windows", "No transparency effects", "Saves graphics power on older PCs.",
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", 0, rec: false),
    };

    /// <summary>
    /// Mostly Group Policy keys under Policies. Location access is the only tweak not recommended.
    /// </summary>
    public static List<Tweak> Privacy() => new()
    {
        Setting(Machine, "Privacy", "Minimal telemetry", "Windows sends Microsoft only the required diagnostic data.",
            @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 0),
        Setting(Machine, "Privacy", "No advertising ID", "Apps can't track you across apps with an advertising ID.",
            @"SOFTWARE\Policies\Microsoft\Windows\AdvertisingInfo", "DisabledByGroupPolicy", 1),
        Setting(Machine, "Privacy", "No activity history", "Windows stops recording the apps and files you use.",
            @"SOFTWARE\Policies\Microsoft\Windows\System", "PublishUserActivities", 0),
        Setting(Machine, "Privacy", "No activity upload", "Your activity history isn't sent to Microsoft.",
            @"SOFTWARE\Policies\Microsoft\Windows\System", "UploadUserActivities", 0),
        Setting(User, "Privacy", "No tailored experiences", "Microsoft doesn't use your diagnostic data for tips and ads.",
            @"Software\Policies\Microsoft\Windows\CloudContent", "DisableTailoredExperiencesWithDiagnosticData", 1),
        Setting(Machine, "Privacy", "No suggested apps", "Windows stops installing and suggesting sponsored apps.",
            @"SOFTWARE\Policies\Microsoft\Windows\CloudContent", "DisableWindowsConsumerFeatures", 1),
        Setting(User, "Privacy", "No web results in Start search", "What you type in Start stays on this PC.",
            @"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1),
        Setting(User, "Privacy", "No Recall snapshots", "Windows doesn't save snapshots of your screen.",
            @"Software\Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis", 1),
        Setting(Machine, "Privacy", "No location for apps", "Apps can't ask where you are.",
            @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy", "LetAppsAccessLocation", 2, rec: false),
    };
}
