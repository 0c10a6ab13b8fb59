namespace Dranoto.Core.Util;

/// <summary>
/// Where Dranoto keeps its files. Data is shared by every user of the PC (ProgramData), UserData
/// belongs to the signed-in user (LocalAppData). DRANOTO_HOME, when set, holds both instead.
/// Every folder exists once it has been asked for.
/// </summary>
public static class Paths
{
    static string Home(Environment.SpecialFolder folder)
        => Environment.GetEnvironmentVariable("DRANOTO_HOME") is { Length: > 0 } home
            ? home : Path.Combine(Environment.GetFolderPath(folder), "Dranoto");

    public static string Data => Directory.CreateDirectory(Home(Environment.SpecialFolder.CommonApplicationData)).FullName;
    public static string UserData => Directory.CreateDirectory(Home(Environment.SpecialFolder.LocalApplicationData)).FullName;
    public static string Settings => Path.Combine(UserData, "settings.json");
    public static string Logs => Directory.CreateDirectory(Path.Combine(Data, "logs")).FullName;
}
