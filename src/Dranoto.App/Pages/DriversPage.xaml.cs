/*
 * Shows installed drivers and Windows Update driver updates on one page. The first show loads
 * problem devices and the driver inventory. Check fills the shared `_updates` list, and Install
 * acts on the entries in that list marked `Selected`. After installing, the page runs the check
 * again and reloads the inventory.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dranoto.Core.Maintenance;

namespace Dranoto.App.Pages
{
    public partial class DriversPage : UserControl, IPage
    {
        private readonly DriverService _svc = new();
        /// <summary>
        /// Holds the latest search result. It stays empty until Check runs, so Install does nothing
        /// before a check.
        /// </summary>
        private List<WinUpdate> _updates = new();
        private bool _loaded;

        public DriversPage() => InitializeComponent();

        public async Task OnShownAsync()
        {
            // This guard makes the inventory load only on the first show, however often the page
            // is shown later.
            if (_loaded) return;
            _loaded = true;
            await LoadInventory();
        }

        // ---- installed drivers inventory ----
        private async Task LoadInventory()
        {
            var problems = await _svc.GetProblemDevicesAsync();
            Problems.ItemsSource = problems;
            ProblemCard.Visibility = problems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            var drivers = await _svc.GetDriversAsync();
            // Drivers whose Health is not "OK" come first, because descending order puts true
            // before false. Within each group the oldest come first. For example, (OK, 8y),
            // (Error, 1y), (OK, 3y) becomes Error 1y, OK 8y, OK 3y.
            var sorted = drivers.OrderByDescending(d => d.Health != "OK").ThenByDescending(d => d.AgeYears).ToList();
            Drivers.ItemsSource = sorted;
            InvTitle.Text = $"Installed drivers ({sorted.Count}) - {sorted.Count(d => d.AgeYears >= 5)} older than 5 years";
        }

        // ---- Windows Update driver scan ----
        private async void Check_Click(object sender, RoutedEventArgs e) => await Ui.RunAsync(sender, async () =>
        {
            Busy.Visibility = Visibility.Visible;
            // If the search throws, `finally` still hides the busy indicator, and the list and
            // title below are not updated.
            try { _updates = await _svc.SearchDriverUpdatesAsync(); }
            finally { Busy.Visibility = Visibility.Collapsed; }

            Updates.ItemsSource = _updates;
            InstallBtn.IsEnabled = _updates.Count > 0;
            UpdTitle.Text = _updates.Count == 0
                ? "Driver updates - all drivers up to date ✔"
                : $"Driver updates - {_updates.Count} available";
        }, "Checking…");

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            var sel = _updates.Where(u => u.Selected).ToList();
            if (sel.Count == 0) return;
            await Ui.RunAsync(sender, async () =>
            {
                await Ui.SafetyPointAsync("driver updates");
                Busy.Visibility = Visibility.Visible;
                try
                {
                    await new UpdateService()
                        .InstallWindowsUpdatesAsync(sel, Ui.LogTo(LogBox), System.Threading.CancellationToken.None);
                }
                finally { Busy.Visibility = Visibility.Collapsed; }
                // Check_Click is async void and is not awaited, so the re-check runs alongside the
                // inventory reload below.
                Check_Click(CheckBtn, new());
                await LoadInventory();
            }, "Installing…");
        }

        /// <summary>
        /// This only reloads the inventory. The update list is left unchanged.
        /// </summary>
        private async void Rescan_Click(object sender, RoutedEventArgs e) => await Ui.RunAsync(sender, async () =>
        {
            await _svc.RescanHardwareAsync();
            await LoadInventory();
        }, "Scanning…");
    }
}
