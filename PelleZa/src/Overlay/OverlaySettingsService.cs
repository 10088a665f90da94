/*
 * Maps the overlay's typed settings onto string rows in the shared key/value SettingsService. Each
 * key is a fixed prefix plus a server, group or profile id. Readers parse each raw string with
 * invariant culture and fall back to shipped defaults when the value is missing or unparsable.
 * Resolvers walk the server row, then the group row, then a global master that
 * GetOrCreateSettingAsync seeds on first read. Most writers go through WriteAsync,
 * SetTriStateAsync or SetNullableIntAsync, which persist and then raise Changed so listeners can
 * reload; an empty string is the shared marker for "no override here".
 */
using System;
using System.Threading.Tasks;
using System.Globalization;
using PelleZa.Services;

namespace PelleZa.Overlay;

/// <summary>
/// Typed persistence for the DayZ in-game overlay. Wraps the existing key/value
/// SettingsService so nothing new is added to the database.
/// </summary>
public sealed class OverlaySettingsService
{
    /// <summary>
    /// Tokens sit in single braces, while outer brace pairs wrap literal text and tokens into
    /// groups, which render as segments with no token name. This string seeds the global master row
    /// and is also used when that row is blank.
    /// </summary>
    public const string DefaultTemplate =
        "{time}{ - {nextphase} in {dncountdown}}{ - Reboots in {reboot}}{ - {playercount} players}" +
        "{  {Updates {modupdate}}} - {ping}ms - {query}ms - {localtime}";

    /// <summary>
    /// Global master switch, seeded as "true" on first read; it is the last fallback for
    /// ResolveEnabledAsync.
    /// </summary>
    private const string EnabledKey = "Overlay.Enabled";
    private const string GlobalTemplateKey = "Overlay.Template";
    private const string FontSizeKey = "Overlay.FontSize";
    private const string TextColourKey = "Overlay.TextColour";
    private const string TextOpacityKey = "Overlay.TextOpacity";
    private const string BgColourKey = "Overlay.BgColour";
    private const string BgOpacityKey = "Overlay.BgOpacity";
    private const string PositionKey = "Overlay.Position";
    private const string OffsetXKey = "Overlay.OffsetX";
    private const string OffsetYKey = "Overlay.OffsetY";

    /// <summary>
    /// Stored with the style and kept global only; unlike the three reboot-warning behaviours
    /// below, it has no server or group override keys.
    /// </summary>
    private const string RebootWarnColourHexKey = "Overlay.RebootWarn.ColourHex";

    // Master-level glow + sound enables, shipped as global settings with these defaults.
    private const string RebootWarnColourEnabledKey = "Overlay.RebootWarn.Colour";
    private const string RebootWarnSoundEnabledKey = "Overlay.RebootWarn.Sound";
    private const string RebootWarnMinutesKey = "Overlay.RebootWarn.Minutes";

    /// <summary>
    /// The positional values are colour on, sound on and a 10-minute lead. They seed the global
    /// master rows and are the fallback when a stored master fails to parse.
    /// </summary>
    public static readonly OverlayRebootWarnConfig DefaultRebootWarn = new(
        true,
        true,
        10);

    /// <summary>
    /// Factory-default style. The single source of truth for the fallback used
    /// whenever a stored value is missing or unparsable.
    /// </summary>
    public static readonly OverlayStyle DefaultStyle = new(
        FontSize: 15.0,
        TextColourHex: "#FFFFFFFF",
        TextOpacity: 1.0,
        BackgroundColourHex: "#FF000000",
        BackgroundOpacity: 0.7,
        Position: OverlayPosition.BottomRight,
        OffsetX: -10,
        OffsetY: -40,
        RebootWarnColourHex: "#FFFF3B30");

    private readonly SettingsService _settings;
    private readonly Microsoft.Extensions.Logging.ILogger<OverlaySettingsService> _logger;

    public OverlaySettingsService(SettingsService settings,
        Microsoft.Extensions.Logging.ILogger<OverlaySettingsService> logger)
    {
        // Both dependencies are required, so a null fails at construction rather than on first
        // use.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // --- Enabled ---

    public event EventHandler? Changed;

    /// <summary>
    /// Handlers run synchronously inside the awaiting write, after the row has been stored, so a
    /// handler that re-reads sees the new value.
    /// </summary>
    public void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    public async Task<bool> IsEnabledAsync()
    {
        // GetOrCreate seeds a missing row as "true", so the master is on by default. A stored
        // value bool.TryParse rejects, such as "yes", reads as false rather than as the default.
        string raw = await _settings.GetOrCreateSettingAsync(EnabledKey, "true",
            description: "Show the in-game DayZ server info overlay");
        return bool.TryParse(raw, out bool enabled) && enabled;
    }

    /// <summary>
    /// Writes the literal "true"/"false" so bool.TryParse always reads it back.
    /// </summary>
    public Task SetEnabledAsync(bool enabled) => WriteAsync(EnabledKey,
        enabled ? "true" : "false", "Show the in-game DayZ server info overlay");

    // --- Enabled override resolution (server → group → global master) ---
    // Each override is a tri-state: no row (inherit), "true", or "false". Resolution walks
    // server → group → the global master returned by IsEnabledAsync.

    private static string ServerEnabledKey(int serverId) => $"Overlay.Enabled.Server.{serverId}";
    private static string GroupEnabledKey(int groupId) => $"Overlay.Enabled.Group.{groupId}";

    /// <summary>Resolve whether the overlay is on for a server: server → group → global master.</summary>
    public async Task<bool> ResolveEnabledAsync(int serverId, int groupId)
    {
        // A server "false" wins even when the group and master are on; e.g. server false, group
        // true, master true gives false.
        bool? server = await GetTriStateAsync(ServerEnabledKey(serverId));
        if (server.HasValue) return server.Value;

        // Only reached when the server row is missing, empty or unparsable.
        bool? group = await GetTriStateAsync(GroupEnabledKey(groupId));
        if (group.HasValue) return group.Value;

        // Reading the master can create its row as a side effect.
        return await IsEnabledAsync();
    }

    /// <summary>Server enable override; null = no row (inherit the group, then the global master).</summary>
    public Task<bool?> GetServerEnabledAsync(int serverId) =>
        GetTriStateAsync(ServerEnabledKey(serverId));

    public Task SetServerEnabledAsync(int serverId, bool? value) =>
        SetTriStateAsync(ServerEnabledKey(serverId), value, "Overlay enable override for a server");

    /// <summary>Group enable override; null = no row (inherit the global master).</summary>
    public Task<bool?> GetGroupEnabledAsync(int groupId) =>
        GetTriStateAsync(GroupEnabledKey(groupId));

    public Task SetGroupEnabledAsync(int groupId, bool? value) =>
        SetTriStateAsync(GroupEnabledKey(groupId), value, "Overlay enable override for a server group");

    /// <summary>
    /// Uses the plain getter, not GetOrCreate, so probing an override never creates a row. Any text
    /// bool.TryParse rejects, including the empty string a cleared override holds, reads as null,
    /// meaning inherit.
    /// </summary>
    private async Task<bool?> GetTriStateAsync(string key)
    {
        string raw = await _settings.GetSettingAsync(key, string.Empty);
        return bool.TryParse(raw, out bool value) ? value : (bool?)null;
    }

    private async Task SetTriStateAsync(string key, bool? value, string description)
    {
        // null clears the override (empty value → inherit).
        string raw = value.HasValue ? (value.Value ? "true" : "false") : string.Empty;
        await _settings.SetSettingAsync(key, raw, description);
        // Raised only after the write completes, so listeners that re-resolve see the new
        // tri-state.
        NotifyChanged();
    }

    // --- Active session (restart recovery) ---
    //
    // The client's own state (which attach session, which config) lives in memory and is lost
    // when the client stops. We record the attached server id so the next client instance can
    // rejoin the still-running session.
    // A global key, consistent with Overlay.Enabled.
    // Empty/missing means no session is believed to be running.
    private const string ActiveSessionKey = "Overlay.ActiveSessionServerId";

    /// <summary>
    /// The server id of the session the client believes is running, or null when no session
    /// is believed to be running (never started, or ended). An unparsable/empty value is null.
    /// </summary>
    public async Task<int?> GetActiveSessionServerIdAsync()
    {
        // Reads with an empty default, so asking never creates the row.
        string raw = await _settings.GetSettingAsync(ActiveSessionKey, string.Empty);
        // Zero and negatives are rejected along with non-numbers, so "0", "-3" or "" all mean no
        // session, while "42" gives 42; writing 0 therefore also reads back as no session.
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) && id > 0
            ? id
            : null;
    }

    /// <summary>
    /// Record the attached server id, or pass null to clear it (session ended).
    /// </summary>
    public Task SetActiveSessionServerIdAsync(int? serverId) => _settings.SetSettingAsync(
        ActiveSessionKey,
        serverId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
        "Overlay: server id of the active DayZ session (for re-attach after restart)");

    // --- Template resolution (server → group → global) ---

    /// <summary>
    /// Resolve the effective template: server → group → global master. A blank value means "inherit",
    /// so an override left or created as empty defers to the next level. The global master is itself
    /// seeded with <see cref="DefaultTemplate"/>, so the final fallback only ever fires if the
    /// global row was cleared to empty.
    /// </summary>
    public async Task<string> ResolveTemplateAsync(int serverId, int groupId)
    {
        // GetRawAsync never creates a row, so overrides exist only where a caller has set them.
        string server = await GetRawAsync(ServerTemplateKey(serverId));
        // IsNullOrWhiteSpace rather than IsNullOrEmpty, so an override of only spaces also
        // inherits; e.g. server "  " and group "{ping}ms" resolve to "{ping}ms".
        if (!string.IsNullOrWhiteSpace(server))
        {
            return server;
        }

        string group = await GetRawAsync(GroupTemplateKey(groupId));
        if (!string.IsNullOrWhiteSpace(group))
        {
            return group;
        }

        string global = await _settings.GetOrCreateSettingAsync(GlobalTemplateKey, DefaultTemplate,
            description: "Overlay display template (tokens in braces)");
        return string.IsNullOrWhiteSpace(global) ? DefaultTemplate : global;
    }

    /// <summary>
    /// Returns the stored master as it is, blank included, so an editor shows what is saved rather
    /// than the resolved fallback.
    /// </summary>
    public Task<string> GetGlobalTemplateAsync() => _settings.GetOrCreateSettingAsync(GlobalTemplateKey,
        DefaultTemplate,
        description: "Overlay display template (tokens in braces)");

    /// <summary>
    /// A null template is stored as empty, which ResolveTemplateAsync then replaces with
    /// DefaultTemplate.
    /// </summary>
    public Task SetGlobalTemplateAsync(string template) => WriteAsync(GlobalTemplateKey, template ?? string.Empty,
        "Overlay display template (tokens in braces)");

    /// <summary>Raw group override; empty when no override exists (inherit).</summary>
    public Task<string> GetGroupTemplateAsync(int groupId) => GetRawAsync(GroupTemplateKey(groupId));

    /// <summary>
    /// Storing empty or whitespace turns the group override off, and null is normalised to empty
    /// first.
    /// </summary>
    public Task SetGroupTemplateAsync(int groupId, string template) => WriteAsync(GroupTemplateKey(groupId),
        template ?? string.Empty, "Overlay template override for a server group");

    /// <summary>Raw server override; empty when no override exists (inherit).</summary>
    public Task<string> GetServerTemplateAsync(int serverId) => GetRawAsync(ServerTemplateKey(serverId));

    /// <summary>
    /// Follows the same empty-means-inherit rule, so clearing the server override lets the group
    /// override or the master apply.
    /// </summary>
    public Task SetServerTemplateAsync(int serverId, string template) => WriteAsync(ServerTemplateKey(serverId),
        template ?? string.Empty, "Overlay template override for a server");

    // --- Offline overlay (per user profile) ---
    //
    // The enable and the template are independent: a player who wants just the
    // clock (the default template is "{localtime}") can turn the overlay on without anything else.

    private static string OfflineEnabledKey(int profileId) => $"Overlay.Offline.Enabled.{profileId}";
    private static string OfflineTemplateKey(int profileId) => $"Overlay.Offline.Template.{profileId}";

    /// <summary>Default for a fresh profile: not shown; only an explicit "true" enables it.</summary>
    public async Task<bool> GetOfflineEnabledAsync(int profileId)
    {
        // Plain getter with an empty default, so a fresh profile has no row and reads false. Only
        // a value bool.TryParse accepts as true, such as "True", enables it.
        string raw = await _settings.GetSettingAsync(OfflineEnabledKey(profileId), string.Empty);
        return bool.TryParse(raw, out bool value) && value;
    }

    public Task SetOfflineEnabledAsync(int profileId, bool value) => WriteAsync(OfflineEnabledKey(profileId),
        value ? "true" : "false", "Overlay enable for an offline profile");

    /// <summary>The profile's template, falling back to the default when unset.</summary>
    public async Task<string> ResolveOfflineTemplateAsync(int profileId)
    {
        // Whitespace-only also falls back; e.g. "  " resolves to DefaultOfflineTemplate.
        string raw = await GetRawAsync(OfflineTemplateKey(profileId));
        return string.IsNullOrWhiteSpace(raw) ? DefaultOfflineTemplate : raw;
    }

    /// <summary>The profile's own template with no fallback — empty means "no override, use the default".</summary>
    public Task<string> GetOfflineTemplateAsync(int profileId) => GetRawAsync(OfflineTemplateKey(profileId));

    /// <summary>
    /// There is no inheritance chain here: an empty or null template simply makes
    /// ResolveOfflineTemplateAsync use DefaultOfflineTemplate.
    /// </summary>
    public Task SetOfflineTemplateAsync(int profileId, string template) => WriteAsync(OfflineTemplateKey(profileId),
        template ?? string.Empty, "Overlay template for an offline profile");

    /// <summary>The default shown while offline: just the clock.</summary>
    public const string DefaultOfflineTemplate = "{localtime}";

    // --- Reboot-warning override resolution (server → group → global) ---
    // The reboot-warning has two toggles (glow colour, warning sound) and a lead time, all living as
    // overrides over the shipped global defaults (colour on, sound on, 10 minutes). Each tri-state
    // override resolves per key, a null falling through to the next level independently of the others.

    private static string ServerRebootWarnColourKey(int serverId) => $"Overlay.RebootWarn.Colour.Server.{serverId}";
    private static string GroupRebootWarnColourKey(int groupId) => $"Overlay.RebootWarn.Colour.Group.{groupId}";
    private static string ServerRebootWarnSoundKey(int serverId) => $"Overlay.RebootWarn.Sound.Server.{serverId}";
    private static string GroupRebootWarnSoundKey(int groupId) => $"Overlay.RebootWarn.Sound.Group.{groupId}";
    private static string ServerRebootWarnMinutesKey(int serverId) => $"Overlay.RebootWarn.Minutes.Server.{serverId}";
    private static string GroupRebootWarnMinutesKey(int groupId) => $"Overlay.RebootWarn.Minutes.Group.{groupId}";

    /// <summary>Resolve the reboot-warning behaviour for a server: server → group → global master, per key.</summary>
    public async Task<OverlayRebootWarnConfig> ResolveRebootWarnAsync(int serverId, int groupId)
    {
        // Each ?? evaluates its right side only when the left is null, so a server override skips
        // the group and master reads entirely; the master read can seed its row.
        bool colour = (await GetTriStateAsync(ServerRebootWarnColourKey(serverId)))
            ?? (await GetTriStateAsync(GroupRebootWarnColourKey(groupId)))
            ?? await GetGlobalRebootWarnColourEnabledAsync();

        // Resolved independently of colour; e.g. a server colour "false" with no sound rows still
        // yields the master sound value.
        bool sound = (await GetTriStateAsync(ServerRebootWarnSoundKey(serverId)))
            ?? (await GetTriStateAsync(GroupRebootWarnSoundKey(groupId)))
            ?? await GetGlobalRebootWarnSoundEnabledAsync();

        // Overrides that are missing, empty or non-positive read as null and fall through, while a
        // stored "5000" comes back clamped to 1440.
        int minutes = (await GetNullableIntAsync(ServerRebootWarnMinutesKey(serverId)))
            ?? (await GetNullableIntAsync(GroupRebootWarnMinutesKey(groupId)))
            ?? await GetGlobalRebootWarnMinutesAsync();

        return new OverlayRebootWarnConfig(colour, sound, minutes);
    }

    // --- Reboot-warning masters (the all-servers level) ---

    public async Task<bool> GetGlobalRebootWarnColourEnabledAsync()
    {
        // Seeds the row from DefaultRebootWarn, so the shipped default lives in one place.
        string raw = await _settings.GetOrCreateSettingAsync(RebootWarnColourEnabledKey,
            DefaultRebootWarn.ColourEnabled ? "true" : "false",
            description: "Overlay: turn the reboot countdown the warning colour inside the warning window");
        // Unlike IsEnabledAsync, an unparsable master falls back to the shipped default (true)
        // rather than to false.
        return bool.TryParse(raw, out bool enabled) ? enabled : DefaultRebootWarn.ColourEnabled;
    }

    public Task SetGlobalRebootWarnColourEnabledAsync(bool value) => WriteAsync(RebootWarnColourEnabledKey,
        value ? "true" : "false", "Overlay: turn the reboot countdown the warning colour inside the warning window");

    public async Task<bool> GetGlobalRebootWarnSoundEnabledAsync()
    {
        string raw = await _settings.GetOrCreateSettingAsync(RebootWarnSoundEnabledKey,
            DefaultRebootWarn.SoundEnabled ? "true" : "false",
            description: "Overlay: play a sound once when the reboot countdown enters the warning window");
        // Applies the same fallback to the shipped default as the colour master.
        return bool.TryParse(raw, out bool enabled) ? enabled : DefaultRebootWarn.SoundEnabled;
    }

    public Task SetGlobalRebootWarnSoundEnabledAsync(bool value) => WriteAsync(RebootWarnSoundEnabledKey,
        value ? "true" : "false", "Overlay: play a sound once when the reboot countdown enters the warning window");

    public async Task<int> GetGlobalRebootWarnMinutesAsync()
    {
        // The seed is formatted with invariant culture to match how ParseWarnMinutes reads it.
        string raw = await _settings.GetOrCreateSettingAsync(RebootWarnMinutesKey,
            DefaultRebootWarn.WarnMinutes.ToString(CultureInfo.InvariantCulture),
            description: "Overlay: minutes before a reboot that the warning kicks in");
        // A master of "0", "abc" or blank falls back to 10, and "2000" reads as 1440.
        return ParseWarnMinutes(raw) ?? DefaultRebootWarn.WarnMinutes;
    }

    /// <summary>
    /// Clamped before storing, so 0 is saved as 1 and 3000 as 1440; this setter never writes an
    /// empty value.
    /// </summary>
    public Task SetGlobalRebootWarnMinutesAsync(int minutes) => WriteAsync(RebootWarnMinutesKey,
        ClampWarnMinutes(minutes).ToString(CultureInfo.InvariantCulture),
        "Overlay: minutes before a reboot that the warning kicks in");

    // --- Per-level reboot-warning overrides (tri-state; null = inherit) ---

    /// <summary>Server colour override; null = no row (inherit the group, then the global master).</summary>
    public Task<bool?> GetServerRebootWarnColourAsync(int serverId) =>
        GetTriStateAsync(ServerRebootWarnColourKey(serverId));

    public Task SetServerRebootWarnColourAsync(int serverId, bool? value) =>
        SetTriStateAsync(ServerRebootWarnColourKey(serverId), value, "Overlay reboot-warning colour override for a server");

    /// <summary>Group colour override; null = no row (inherit the global master).</summary>
    public Task<bool?> GetGroupRebootWarnColourAsync(int groupId) =>
        GetTriStateAsync(GroupRebootWarnColourKey(groupId));

    public Task SetGroupRebootWarnColourAsync(int groupId, bool? value) =>
        SetTriStateAsync(GroupRebootWarnColourKey(groupId), value, "Overlay reboot-warning colour override for a server group");

    /// <summary>Server sound override; null = no row (inherit the group, then the global master).</summary>
    public Task<bool?> GetServerRebootWarnSoundAsync(int serverId) =>
        GetTriStateAsync(ServerRebootWarnSoundKey(serverId));

    public Task SetServerRebootWarnSoundAsync(int serverId, bool? value) =>
        SetTriStateAsync(ServerRebootWarnSoundKey(serverId), value, "Overlay reboot-warning sound override for a server");

    /// <summary>Group sound override; null = no row (inherit the global master).</summary>
    public Task<bool?> GetGroupRebootWarnSoundAsync(int groupId) =>
        GetTriStateAsync(GroupRebootWarnSoundKey(groupId));

    public Task SetGroupRebootWarnSoundAsync(int groupId, bool? value) =>
        SetTriStateAsync(GroupRebootWarnSoundKey(groupId), value, "Overlay reboot-warning sound override for a server group");

    // --- Per-level minutes overrides (tri-state; null = inherit) ---
    // Unlike the colour/sound overrides these are not a bool — an override asserts a concrete number,
    // so "set" is a minutes value rather than a true/false, and a null / empty / non-positive raw
    // value is treated as "no override" (inherit) rather than as a number to clamp.

    /// <summary>Server minutes override; null = no row (inherit the group, then the global master).</summary>
    public Task<int?> GetServerRebootWarnMinutesAsync(int serverId) =>
        GetNullableIntAsync(ServerRebootWarnMinutesKey(serverId));

    /// <summary>
    /// Null clears the row to empty (inherit). A value of 0 is clamped to 1 and stored as an
    /// override rather than clearing it.
    /// </summary>
    public Task SetServerRebootWarnMinutesAsync(int serverId, int? minutes) =>
        SetNullableIntAsync(ServerRebootWarnMinutesKey(serverId), minutes, "Overlay reboot-warning minutes override for a server");

    /// <summary>Group minutes override; null = no row (inherit the global master).</summary>
    public Task<int?> GetGroupRebootWarnMinutesAsync(int groupId) =>
        GetNullableIntAsync(GroupRebootWarnMinutesKey(groupId));

    public Task SetGroupRebootWarnMinutesAsync(int groupId, int? minutes) =>
        SetNullableIntAsync(GroupRebootWarnMinutesKey(groupId), minutes, "Overlay reboot-warning minutes override for a server group");

    /// <summary>
    /// A minutes override: a positive whole number (clamped to [1, 1440]), else null. Missing,
    /// empty, non-integer and non-positive raw values all read as "no override".
    /// </summary>
    private async Task<int?> GetNullableIntAsync(string key)
    {
        string raw = await _settings.GetSettingAsync(key, string.Empty);
        return ParseWarnMinutes(raw);
    }

    /// <summary>
    /// Persist a minutes override; null clears it so the level inherits. A real value is clamped
    /// to [1, 1440] on write.
    /// </summary>
    private async Task SetNullableIntAsync(string key, int? value, string description)
    {
        string raw = value.HasValue
            ? ClampWarnMinutes(value.Value).ToString(CultureInfo.InvariantCulture)
            : string.Empty;
        await _settings.SetSettingAsync(key, raw, description);
        NotifyChanged();
    }

    private static int? ParseWarnMinutes(string? raw)
    {
        // NumberStyles.Integer allows surrounding whitespace and a leading sign but no thousands
        // separators, so "1,000" reads as no override. The positive check then rejects "-5" and
        // "0".
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutes) || minutes <= 0)
        {
            return null;
        }

        // Only the upper bound can apply here because minutes is already at least 1, so anything
        // above 1440 becomes 1440.
        return ClampWarnMinutes(minutes);
    }

    /// <summary>
    /// Shared by reads and writes, so a stored value and a freshly written one obey the same 1 to
    /// 1440 range.
    /// </summary>
    private static int ClampWarnMinutes(int minutes) => Math.Clamp(minutes, 1, 1440);

    // --- Style ---

    public async Task<OverlayStyle> GetStyleAsync()
    {
        // Every style field is read through GetOrCreate, so the first call writes all nine
        // defaults; the reads run as sequential awaits.
        string fontRaw = await _settings.GetOrCreateSettingAsync(FontSizeKey,
            Inv(DefaultStyle.FontSize), description: "Overlay font size");
        string textColour = await _settings.GetOrCreateSettingAsync(TextColourKey,
            DefaultStyle.TextColourHex, description: "Overlay text colour (hex)");
        string textOpacityRaw = await _settings.GetOrCreateSettingAsync(TextOpacityKey,
            Inv(DefaultStyle.TextOpacity), description: "Overlay text opacity (0-1)");
        string bgColour = await _settings.GetOrCreateSettingAsync(BgColourKey,
            DefaultStyle.BackgroundColourHex, description: "Overlay background colour (hex)");
        string bgOpacityRaw = await _settings.GetOrCreateSettingAsync(BgOpacityKey,
            Inv(DefaultStyle.BackgroundOpacity), description: "Overlay background opacity (0-1)");
        string positionRaw = await _settings.GetOrCreateSettingAsync(PositionKey,
            DefaultStyle.Position.ToString(), description: "Overlay screen position");
        string offsetXRaw = await _settings.GetOrCreateSettingAsync(OffsetXKey,
            Inv(DefaultStyle.OffsetX), description: "Overlay horizontal offset (px)");
        string offsetYRaw = await _settings.GetOrCreateSettingAsync(OffsetYKey,
            Inv(DefaultStyle.OffsetY), description: "Overlay vertical offset (px)");

        string rebootWarnColour = await _settings.GetOrCreateSettingAsync(RebootWarnColourHexKey,
            DefaultStyle.RebootWarnColourHex, description: "Overlay reboot-warning colour (hex)");

        // A non-positive or unparsable size falls back to the default; e.g. "0" or "big" gives
        // 15.0, and "18.5" gives 18.5.
        double fontSize = double.TryParse(fontRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out double fs) && fs > 0
            ? fs
            : DefaultStyle.FontSize;
        // Out-of-range opacity is clamped rather than rejected: "1.4" becomes 1.0 and "-0.2"
        // becomes 0.0.
        double textOpacity = double.TryParse(textOpacityRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out double to)
            ? Math.Clamp(to, 0.0, 1.0)
            : DefaultStyle.TextOpacity;
        double bgOpacity = double.TryParse(bgOpacityRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out double bo)
            ? Math.Clamp(bo, 0.0, 1.0)
            : DefaultStyle.BackgroundOpacity;
        // Enum.TryParse without ignoreCase is case-sensitive, so "bottomright" falls back to the
        // default position. SetStyleAsync stores the enum's ToString text, which matches.
        OverlayPosition position = Enum.TryParse(positionRaw, out OverlayPosition parsedPosition)
            ? parsedPosition
            : DefaultStyle.Position;
        double offsetX = double.TryParse(offsetXRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out double ox)
            ? ox
            : DefaultStyle.OffsetX;
        double offsetY = double.TryParse(offsetYRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out double oy)
            ? oy
            : DefaultStyle.OffsetY;

        // Colour strings are not parsed here; only a blank value is replaced by the default hex,
        // and any other text reaches the consumer as stored.
        if (string.IsNullOrWhiteSpace(textColour))
        {
            textColour = DefaultStyle.TextColourHex;
        }
        if (string.IsNullOrWhiteSpace(bgColour))
        {
            bgColour = DefaultStyle.BackgroundColourHex;
        }
        if (string.IsNullOrWhiteSpace(rebootWarnColour))
        {
            rebootWarnColour = DefaultStyle.RebootWarnColourHex;
        }

        return new OverlayStyle(fontSize, textColour, textOpacity, bgColour, bgOpacity, position, offsetX, offsetY,
            rebootWarnColour);
    }

    /// <summary>
    /// Writes the nine rows one after another and raises Changed once at the end, so listeners
    /// reload a complete style rather than reacting once per field. Values are stored as given,
    /// with no clamping.
    /// </summary>
    public async Task SetStyleAsync(OverlayStyle style)
    {
        await _settings.SetSettingAsync(FontSizeKey, Inv(style.FontSize), description: "Overlay font size");
        await _settings.SetSettingAsync(TextColourKey, style.TextColourHex, description: "Overlay text colour (hex)");
        await _settings.SetSettingAsync(TextOpacityKey, Inv(style.TextOpacity), description: "Overlay text opacity (0-1)");
        await _settings.SetSettingAsync(BgColourKey, style.BackgroundColourHex,
            description: "Overlay background colour (hex)");
        await _settings.SetSettingAsync(BgOpacityKey, Inv(style.BackgroundOpacity),
            description: "Overlay background opacity (0-1)");
        await _settings.SetSettingAsync(PositionKey, style.Position.ToString(), description: "Overlay screen position");
        await _settings.SetSettingAsync(OffsetXKey, Inv(style.OffsetX), description: "Overlay horizontal offset (px)");
        await _settings.SetSettingAsync(OffsetYKey, Inv(style.OffsetY), description: "Overlay vertical offset (px)");
        await _settings.SetSettingAsync(RebootWarnColourHexKey, style.RebootWarnColourHex,
            description: "Overlay reboot-warning colour (hex)");
        NotifyChanged();
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator a dot on every locale, matching the invariant
    /// parsing in GetStyleAsync; e.g. 0.7 is stored as "0.7", never "0,7".
    /// </summary>
    private static string Inv(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// These keys share the Overlay.Template prefix with the global key and differ by the Group or
    /// Server segment and the id.
    /// </summary>
    private static string GroupTemplateKey(int groupId) => $"Overlay.Template.Group.{groupId}";
    private static string ServerTemplateKey(int serverId) => $"Overlay.Template.Server.{serverId}";

    /// <summary>
    /// Plain read with an empty default, so a missing row and an empty row look the same to
    /// callers.
    /// </summary>
    private Task<string> GetRawAsync(string key) => _settings.GetSettingAsync(key, string.Empty);

    /// <summary>
    /// Persists before notifying, so a Changed handler that re-reads sees the new value.
    /// </summary>
    private async Task WriteAsync(string key, string value, string description)
    {
        await _settings.SetSettingAsync(key, value, description);
        NotifyChanged();
    }
}
