using System.Threading.Tasks;

namespace Dranoto.App;

/// <summary>
/// Pages implement this so they reload their data whenever they are shown.
/// </summary>
public interface IPage
{
    /// <summary>Refresh data when the page is shown.</summary>
    Task OnShownAsync();
}
