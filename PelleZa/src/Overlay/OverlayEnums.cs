/*
 * Where on the screen the overlay sits (stored in settings by name), and the two kinds of
 * template token: a value that is printed and a flag that only switches a segment on or off.
 */
namespace PelleZa.Overlay;

public enum OverlayPosition
{
    TopLeft,
    TopCentre,
    TopRight,
    BottomLeft,
    BottomCentre,
    BottomRight,
}

public enum OverlayTokenKind
{
    Value,
    Flag,
}
