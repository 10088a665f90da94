/*
 * Drives the localization, translation-package, theme and help services end to end, each test on a
 * fresh SQLite database. A test calls MachineAsync once per simulated installation. That call
 * builds a service provider rooted in a new temp folder, initializes the database and then the
 * localization service, and hands back the provider and folder. The test then works only through
 * the services' public methods, checking returned strings, counts and reports, and files on disk.
 * Two machines in one test stand for two installations that exchange a .zmb package through the
 * file system. Dispose removes every folder created.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Models;
using PelleZa.Database;
using PelleZa.Services;
using PelleZa.Services.Export;
using PelleZa.Services.Help;
using PelleZa.Services.Localization;
using PelleZa.Services.UI;
using Xunit;

namespace Tests.PelleZa.Localization;

/// <summary>
/// Localization, theme and help jobs through the services as AddUiModule registers them (that file
/// is not in the build yet, so its registrations, and the database part of AddDatabaseModule, are
/// repeated here). Each machine is a temp folder with its own SQLite database.
/// </summary>
public sealed class LocalizationJobsTests : IDisposable
{
    /// <summary>
    /// Every temp folder MachineAsync creates for this test instance, so Dispose can delete each
    /// one, including both folders of the two-machine test.
    /// </summary>
    private readonly List<string> _roots = [];

    /// <summary>
    /// The order matters. The database initializer must report success before localization is
    /// initialized, because the localization service is built with the context runner. A failed
    /// schema setup stops the test at the assertion rather than surfacing later as odd string
    /// results.
    /// </summary>
    private async Task<(ServiceProvider Services, string Root)> MachineAsync()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets a distinct folder
        // and parallel tests never share a database file.
        var root = Path.Combine(Path.GetTempPath(), "welvaren-loc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        _roots.Add(root);

        var services = new ServiceCollection();
        services.AddLogging();
        // The configuration is empty: no keys are set, so any service that reads configuration
        // sees only its own defaults.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddSingleton<SqlitePragmaInterceptor>();
        services.AddPooledDbContextFactory<WelvarenDbContext>((sp, options) => options
            .UseSqlite($"Data Source={Path.Combine(root, "welvaren.db")}")
            .AddInterceptors(sp.GetRequiredService<SqlitePragmaInterceptor>()));
        services.AddSingleton<SchemaUpgrader>();
        // The path root decides where file-based data lands; the theme test expects exported
        // themes under root/themes.
        services.AddSingleton(new WelvarenPaths(root));
        services.AddSingleton<EnvironmentExportService>();
        services.AddSingleton<DatabaseMerger>();
        services.AddSingleton<EnvironmentImportService>();
        services.AddSingleton<IDatabaseInitializationService, DatabaseInitializationService>();
        services.AddSingleton<IDatabaseContextRunner, DatabaseContextRunner>();

        // As AddUiModule.
        services.AddSingleton<ILocalizationService>(sp => new LocalizationService(
            sp.GetRequiredService<ILogger<LocalizationService>>(),
            sp.GetRequiredService<IConfiguration>(),
            sp.GetService<IDatabaseContextRunner>(),
            null));
        // These services are resolved only through their interfaces, the same way the tests below
        // request them.
        services.AddSingleton<ITranslationImportExportService, TranslationImportExportService>();
        services.AddSingleton<ITranslationCompletenessService, TranslationCompletenessService>();
        services.AddSingleton<IThemeImportExportService, ThemeImportExportService>();
        services.AddSingleton<IThemeCompletenessService, ThemeCompletenessService>();
        services.AddSingleton<IHelpContentService, HelpContentService>();

        // Nothing is resolved before the build, so the singleton factories above run on first
        // request, after this line.
        var provider = services.BuildServiceProvider();
        Assert.True(await provider.GetRequiredService<IDatabaseInitializationService>().InitializeAsync());
        // The localization service is initialized after the schema exists, so it can read saved
        // translations from the start.
        await provider.GetRequiredService<ILocalizationService>().InitializeAsync();
        return (provider, root);
    }

    /// <summary>
    /// Saves one de-DE key first, then switches culture and checks four cases: the translated key,
    /// an untranslated key falling back to English, an unknown key, and a format string with
    /// arguments.
    /// </summary>
    [Fact]
    public async Task Switching_culture_returns_its_strings_and_falls_back_to_en_GB()
    {
        var (sp, _) = await MachineAsync();
        var loc = sp.GetRequiredService<ILocalizationService>();
        // This is saved before the switch, so the next assertion shows the active culture is not
        // yet affected by it.
        await sp.GetRequiredService<ITranslationImportExportService>().SaveTranslationProgressAsync(
            "de-DE", "Tester", new() { ["Common_Button_AddServer"] = "Server hinzufügen" });

        Assert.Equal("Add Server", loc.GetString("Common_Button_AddServer"));
        string? changedTo = null;
        // The handler records the new culture's name so the test can prove the event fired with
        // de-DE rather than merely that it fired.
        loc.CultureChanged += (_, e) => changedTo = e.Culture.Name;

        await loc.SetCultureAsync("de-DE");

        Assert.Equal("de-DE", changedTo);
        Assert.Equal("Server hinzufügen", loc.GetString("Common_Button_AddServer"));
        // Tour_Next has no de-DE entry at this point, so the English text is returned.
        Assert.Equal("Next", loc.GetString("Tour_Next"));
        // A key with no entry in any culture comes back as the key itself rather than null or
        // empty.
        Assert.Equal("No_Such_Key", loc.GetString("No_Such_Key"));
        // The arguments 2 and 9 are formatted into the English pattern, because
        // Tour_Progress_Format has no German entry.
        Assert.Equal("Step 2 of 9", loc.GetString("Tour_Progress_Format", 2, 9));
        // de-DE appears among the supported cultures here, where a de-DE translation has already
        // been saved.
        Assert.Contains(await loc.GetSupportedCulturesAsync(), c => c.Name == "de-DE");

        // A translation saved for the language on screen applies at once.
        await sp.GetRequiredService<ITranslationImportExportService>().SaveTranslationProgressAsync(
            "de-DE", "Tester", new() { ["Tour_Next"] = "Weiter" });
        // No second SetCultureAsync call is made, so the new value must reach GetString directly
        // from the save.
        Assert.Equal("Weiter", loc.GetString("Tour_Next"));
    }

    /// <summary>
    /// Machine A exports a translation package and machine B, with an empty database, imports it.
    /// The test then re-imports a changed package with and without overwrite, and finally feeds in
    /// a broken file.
    /// </summary>
    [Fact]
    public async Task A_translation_exported_to_zmb_imports_into_another_database()
    {
        var (a, rootA) = await MachineAsync();
        var (b, _) = await MachineAsync();
        var exporter = a.GetRequiredService<ITranslationImportExportService>();
        // Two keys are saved, which is where the ImportedCount of 2 further down comes from.
        await exporter.SaveTranslationProgressAsync("fr-FR", "Tester",
            new() { ["Tour_Next"] = "Suivant", ["Tour_Done"] = "Terminé" });
        // The package is written inside A's root folder, so Dispose removes it with the rest.
        var zmb = Path.Combine(rootA, "fr-FR.zmb");
        // The exported entries are the ones read back from A's database, so the package reflects
        // what was stored rather than the literal dictionary above.
        await exporter.ExportTranslationAsZmbAsync("fr-FR", "Tester", "1.0.0", "1",
            await exporter.LoadExistingTranslationsAsync("fr-FR"), zmb);

        // The package is JSON whose root carries fileType "Translation". The theme test relies on
        // that marker being different from a theme's. The using block disposes the parsed
        // document.
        using (var doc = JsonDocument.Parse(await File.ReadAllTextAsync(zmb)))
        {
            Assert.Equal("Translation", doc.RootElement.GetProperty("fileType").GetString());
        }

        var importer = b.GetRequiredService<ITranslationImportExportService>();
        var result = await importer.ImportTranslationFromZmbAsync(zmb);
        Assert.True(result.Success, result.ErrorMessage);
        // B had no fr-FR entries, so both keys count as imported, and none as updated or skipped.
        Assert.Equal(("fr-FR", 2, 0, 0), (result.Culture, result.ImportedCount, result.UpdatedCount, result.SkippedCount));
        Assert.Equal("Terminé", (await importer.LoadExistingTranslationsAsync("fr-FR"))["Tour_Done"]);

        // Existing keys change only when the import is told to overwrite.
        await exporter.ExportTranslationAsZmbAsync("fr-FR", "Tester", "1.0.0", "2",
            new() { ["Tour_Next"] = "Continuer" }, zmb);
        // The second package holds only Tour_Next, with "Continuer". Without overwrite, that key
        // already exists on B, so it is skipped and the stored "Suivant" stays.
        Assert.Equal(1, (await importer.ImportTranslationFromZmbAsync(zmb)).SkippedCount);
        Assert.Equal("Suivant", (await importer.LoadExistingTranslationsAsync("fr-FR"))["Tour_Next"]);
        // The same file imported with overwrite counts that one key as updated.
        Assert.Equal(1, (await importer.ImportTranslationFromZmbAsync(zmb, overwriteExisting: true)).UpdatedCount);
        Assert.Equal("Continuer", (await importer.LoadExistingTranslationsAsync("fr-FR"))["Tour_Next"]);

        // The file is truncated JSON. The import reports failure through Success being false
        // instead of throwing.
        var bad = Path.Combine(rootA, "bad.zmb");
        await File.WriteAllTextAsync(bad, "{\"translations\": ");
        Assert.False((await importer.ImportTranslationFromZmbAsync(bad)).Success);
    }

    /// <summary>
    /// Completeness compares a translation against the default key set, counting keys absent from
    /// the translation and keys the source does not have.
    /// </summary>
    [Fact]
    public async Task Completeness_reports_the_missing_keys_of_a_partial_translation()
    {
        var (sp, _) = await MachineAsync();
        var completeness = sp.GetRequiredService<ITranslationCompletenessService>();
        var keys = await completeness.GetDefaultTranslationKeysAsync();
        Assert.Contains("Common_Button_AddServer", keys);

        // One real key and one key the source does not know, so the report has both missing and
        // extra entries.
        var report = await completeness.AnalyzeTranslationAsync("de-DE",
            new() { ["Common_Button_AddServer"] = "Server hinzufügen", ["Not_A_Source_Key"] = "x" });

        Assert.False(report.IsComplete);
        Assert.Equal(keys.Count, report.TotalKeys);
        // Only one source key is supplied, so all the others are missing. If the source has N
        // keys, MissingKeys has N − 1.
        Assert.Equal(keys.Count - 1, report.MissingKeys.Count);
        Assert.DoesNotContain("Common_Button_AddServer", report.MissingKeys);
        Assert.Contains("Tour_Next", report.MissingKeys);
        // Keys not in the source are listed separately and do not count toward TotalKeys.
        Assert.Equal(["Not_A_Source_Key"], report.ExtraKeys);

        // Mapping every source key to itself supplies each key once, which is enough for the
        // report to be complete.
        Assert.True((await completeness.AnalyzeTranslationAsync("de-DE", keys.ToDictionary(k => k, k => k))).IsComplete);
    }

    /// <summary>
    /// A theme round-trips through a shared file and then through the themes folder. Saving there a
    /// second time without overwrite fails. A translation package is refused as a theme.
    /// </summary>
    [Fact]
    public async Task A_custom_theme_exports_and_imports_with_its_tokens()
    {
        var (sp, root) = await MachineAsync();
        var themes = sp.GetRequiredService<IThemeImportExportService>();
        // Every default color token gets the same ARGB value, so the theme is complete, and one
        // style override checks that non-color settings survive the round trip.
        var theme = new Theme
        {
            Name = "Ocean",
            DisplayName = "Ocean",
            ColorTokens = sp.GetRequiredService<IThemeCompletenessService>().GetDefaultColorTokens().ToDictionary(k => k, _ => "#FF102030"),
            StyleOverrides = new() { ["WindowBackdrop"] = "Acrylic" }
        };

        // The returned path, not the requested one, is what LoadThemeAsync reads back.
        var shared = await themes.ExportThemeAsync(theme, Path.Combine(root, "shared.zmb"));
        var loaded = await themes.LoadThemeAsync(shared);

        Assert.NotNull(loaded);
        // Assert.Equal compares the two dictionaries entry by entry, so any token lost or altered
        // in the file fails here.
        Assert.Equal(theme.ColorTokens, loaded.ColorTokens);
        Assert.Equal("Acrylic", loaded.StyleOverrides["WindowBackdrop"]);
        Assert.True(sp.GetRequiredService<IThemeCompletenessService>().AnalyzeTheme(loaded).IsComplete);

        // Saved into the themes folder, where ThemeService looks it up by name.
        Assert.False(await themes.ThemeExistsAsync("Ocean"));
        // A null path with overwrite saves the theme into the machine's themes folder under its
        // Name.
        await themes.ExportThemeAsync(loaded, null, overwriteExisting: true);
        Assert.True(File.Exists(Path.Combine(root, "themes", "Ocean.zmb")));
        Assert.True(await themes.ThemeExistsAsync("Ocean"));
        // The file from the previous save now exists, and this call uses the default of no
        // overwrite, so it throws IOException.
        await Assert.ThrowsAsync<IOException>(() => themes.ExportThemeAsync(loaded));
        Assert.True(await themes.DeleteThemeAsync("Ocean"));

        // A file that is not a theme (here a translation package) loads as null.
        var translation = Path.Combine(root, "t.zmb");
        // The author argument may be null; the package is still written and used only as a
        // wrong-type input.
        await sp.GetRequiredService<ITranslationImportExportService>().ExportTranslationAsZmbAsync(
            "de-DE", null, "1.0.0", "1", new() { ["Tour_Next"] = "Weiter" }, translation);
        // A file with a different fileType loads as null rather than throwing.
        Assert.Null(await themes.LoadThemeAsync(translation));
    }

    /// <summary>
    /// A token removed, one set to whitespace and one not in the default set are all added, to show
    /// how each one counts.
    /// </summary>
    [Fact]
    public async Task A_theme_with_a_missing_token_is_reported_incomplete()
    {
        var (sp, _) = await MachineAsync();
        var completeness = sp.GetRequiredService<IThemeCompletenessService>();
        var tokens = completeness.GetDefaultColorTokens().ToDictionary(k => k, _ => "#FF000000");
        // A token left out entirely is reported missing.
        tokens.Remove("AccentBrush");
        // A whitespace-only value also counts as missing, not as provided.
        tokens["WarningBrush"] = " ";
        tokens["MyOwnBrush"] = "#FFFFFFFF";

        var report = completeness.AnalyzeTheme(new Theme { Name = "Partial", ColorTokens = tokens });

        Assert.False(report.IsComplete);
        // The two missing tokens come back in this order: the removed one first, then the blank
        // one.
        Assert.Equal(["AccentBrush", "WarningBrush"], report.MissingTokens);
        Assert.Equal(["MyOwnBrush"], report.ExtraTokens);
        // With N default tokens, N − 2 carry a usable value. The extra MyOwnBrush does not count
        // toward ProvidedTokens.
        Assert.Equal(report.TotalTokens - 2, report.ProvidedTokens);
    }

    /// <summary>
    /// Help topics come from the content folder. The test checks that at least nine load, that they
    /// are already sorted by Order with getting-started first, and that each body opens with a
    /// Markdown heading of its title.
    /// </summary>
    [Fact]
    public async Task Help_topics_load_from_the_content_folder()
    {
        var (sp, _) = await MachineAsync();
        var help = sp.GetRequiredService<IHelpContentService>();

        var topics = help.GetTopics();

        Assert.True(topics.Count >= 9);
        Assert.Equal(("getting-started", "Getting started"), (topics[0].Id, topics[0].Title));
        // Comparing against the list sorted by Order shows GetTopics returns topics already in
        // that order.
        Assert.Equal(topics.OrderBy(t => t.Order).Select(t => t.Id), topics.Select(t => t.Id));
        Assert.All(topics, t => Assert.StartsWith("# " + t.Title, help.GetTopicBody(t)));
    }

    /// <summary>
    /// Clearing the SQLite pools first releases pooled connections that may still hold a database
    /// file open, which would otherwise block deleting the folder. IOException is swallowed so
    /// leftover files never fail a test that passed.
    /// </summary>
    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        foreach (var root in _roots)
        {
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
        }
    }
}
