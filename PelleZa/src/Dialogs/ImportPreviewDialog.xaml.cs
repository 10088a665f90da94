/*
 * Shows the user what an import plan would bring in and returns their answer through DialogResult.
 * The constructor builds the source summary, an optional upgrade notice and one row per table from
 * the plan, then binds the window to itself so the XAML reads these properties. Because none of
 * them raise change notifications, all values are filled before binding.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using PelleZa.Services.Export;

namespace PelleZa.Dialogs;

public partial class ImportPreviewDialog : Window
{
    public string SourceSummary { get; }

    public string MigrationNotice { get; }

    /// <summary>
    /// An empty notice collapses its text block, so no blank gap is left above the table.
    /// </summary>
    public Visibility MigrationNoticeVisibility =>
        string.IsNullOrEmpty(MigrationNotice) ? Visibility.Collapsed : Visibility.Visible;

    public ObservableCollection<PreviewRow> Rows { get; } = [];

    public ImportPreviewDialog(ImportPlan plan)
    {
        InitializeComponent();

        var m = plan.Manifest;
        // The manifest time is stored in UTC and shown in local time, in the current culture's
        // short date and time format.
        SourceSummary = $"Exported from \"{m.SourceMachine}\" on {m.CreatedUtc.ToLocalTime():g} " +
            $"by Welvaren {m.AppVersion}.";
        MigrationNotice = plan.SchemaWasUpgraded
            ? "This export came from an older version of Welvaren and has been updated to the current format."
            : string.Empty;

        // Hide tables where nothing arrives; they would only add noise.
        foreach (var stat in plan.Preview.Where(p => p.Incoming > 0).OrderByDescending(p => p.Incoming))
            Rows.Add(new PreviewRow(Humanise(stat.Table), stat.New, stat.Existing));

        // Set last, so bindings see the finished values.
        DataContext = this;
    }

    /// <summary>
    /// Table names not listed here are shown unchanged.
    /// </summary>
    private static string Humanise(string table) => table switch
    {
        "Servers" => "Servers",
        "ServerGroups" => "Server groups",
        "SteamAccounts" => "Steam accounts",
        "Settings" => "Settings",
        "LocalLaunchProfiles" => "Launch profiles",
        "LocalLaunchProfileMods" => "Launch profile mods",
        "DiscoveredServers" => "Discovered servers",
        "PlayerNames" => "Player names",
        "Translations" => "Translations",
        "ServerMods" => "Server mods",
        "ServerRules" => "Server rules",
        "ServerProfileOverrides" => "Server profile overrides",
        "ServerGroupProfileOverrides" => "Group profile overrides",
        "SteamAccountProfiles" => "Steam account profiles",
        _ => table
    };

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog returns this value to the caller, and true lets the import go ahead.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public sealed record PreviewRow(string Table, int New, int Existing);
}
