namespace Dranoto.Core.Util;

public static class Fmt
{
    static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>"0 B", "512 B", "1.5 MB", "2.04 GB".</summary>
    public static string Bytes(long bytes)
    {
        double v = bytes;
        var u = 0;
        while (Math.Abs(v) >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
        return u == 0 ? $"{bytes} B" : $"{v:0.##} {Units[u]}";
    }
}
