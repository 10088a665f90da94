/*
 * Describes what the renderer receives for each token and which token names it accepts.
 * OverlayTokenValue is made only through its factories. Value(text) is usable exactly when the
 * text is non-empty, UnusableValue is a Value with no text, and Flag(condition) carries no text
 * and is usable exactly when the condition holds. OverlayTokens.Known lists the accepted names and
 * compares them without regard to case, so {PING} and {ping} both count as known.
 */
using System;
using System.Collections.Generic;

namespace PelleZa.Overlay;

public readonly struct OverlayTokenValue
{
    private OverlayTokenValue(OverlayTokenKind kind, bool usable, string text)
    {
        Kind = kind;
        Usable = usable;
        Text = text;
    }

    public OverlayTokenKind Kind { get; }

    public bool Usable { get; }

    public string Text { get; }

    public static OverlayTokenValue Value(string text)
    {
        // Null text is stored as empty, so values made here never hold null Text.
        return new OverlayTokenValue(OverlayTokenKind.Value, !string.IsNullOrEmpty(text), text ?? string.Empty);
    }

    public static OverlayTokenValue UnusableValue()
    {
        return new OverlayTokenValue(OverlayTokenKind.Value, usable: false, string.Empty);
    }

    public static OverlayTokenValue Flag(bool condition)
    {
        return new OverlayTokenValue(OverlayTokenKind.Flag, condition, string.Empty);
    }
}

public static class OverlayTokens
{
    public static readonly IReadOnlyDictionary<string, OverlayTokenKind> Known =
        new Dictionary<string, OverlayTokenKind>(StringComparer.OrdinalIgnoreCase)
        {
            ["time"] = OverlayTokenKind.Value,
            ["localtime"] = OverlayTokenKind.Value,
            ["localtime12"] = OverlayTokenKind.Value,
            ["phase"] = OverlayTokenKind.Value,
            ["nextphase"] = OverlayTokenKind.Value,
            ["dncountdown"] = OverlayTokenKind.Value,
            ["phaselength"] = OverlayTokenKind.Value,
            ["reboot"] = OverlayTokenKind.Value,
            ["players"] = OverlayTokenKind.Value,
            ["maxplayers"] = OverlayTokenKind.Value,
            ["playercount"] = OverlayTokenKind.Value,
            ["server"] = OverlayTokenKind.Value,
            ["map"] = OverlayTokenKind.Value,
            ["ping"] = OverlayTokenKind.Value,
            ["query"] = OverlayTokenKind.Value,
            ["modupdate"] = OverlayTokenKind.Flag,
        };

    public static bool IsKnown(string name)
    {
        return Known.ContainsKey(name);
    }
}
