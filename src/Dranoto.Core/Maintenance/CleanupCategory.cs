namespace Dranoto.Core.Maintenance;

/// <summary>
/// One kind of junk: the folders it lives in, which files count (Pattern, at least MinAge old),
/// or its own size and clean steps for junk that isn't plain files (Recycle Bin, DISM).
/// </summary>
public sealed class CleanupCategory
{
    public string Group { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public bool Selected { get; set; }
    public bool Advanced { get; init; }
    public Func<IEnumerable<string>> Roots { get; init; } = () => [];
    public TimeSpan MinAge { get; init; } = TimeSpan.Zero;
    public string Pattern { get; init; } = "*";
    public Func<Task<long>>? CustomSize { get; init; }
    public Func<Task<long>>? CustomClean { get; init; }
    public long FoundBytes { get; set; }
    public int FoundFiles { get; set; }
}
