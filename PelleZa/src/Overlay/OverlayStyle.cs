/*
 * Two immutable records hold overlay settings: one for text, background and placement styling, one
 * for reboot-warning options.
 */
namespace PelleZa.Overlay;

/// <summary>
/// Records compare by value, so two styles with equal fields are equal.
/// </summary>
public sealed record OverlayStyle(
    double FontSize,
    string TextColourHex,
    double TextOpacity,
    string BackgroundColourHex,
    double BackgroundOpacity,
    OverlayPosition Position,
    double OffsetX,
    double OffsetY,
    string RebootWarnColourHex);

public sealed record OverlayRebootWarnConfig(
    bool ColourEnabled,
    bool SoundEnabled,
    int WarnMinutes);
