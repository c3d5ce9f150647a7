namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// The text of the bullet markers of unordered lists.
/// </summary>
internal static class BulletMarker
{
    /// <summary>
    /// Bullets a disc list cycles through as lists nest: disc, white bullet, small square.
    /// </summary>
    private static readonly string[] s_discCycle = ["\u2022", "\u25E6", "\u25AA"];

    /// <summary>
    /// Gets the bullet text for <paramref name="style"/>, or <c>null</c> for a style that is not a
    /// bullet. Disc, the default style, varies with <paramref name="nestingDepth"/> (the number of
    /// enclosing lists) so nested lists are told apart the way word processors do; the other
    /// bullet styles were chosen explicitly and keep their shape at every depth.
    /// </summary>
    public static string? GetDefaultUnorderedMarkerText(TextMarkerStyle style, int nestingDepth)
    {
        return style switch
        {
            TextMarkerStyle.Disc => s_discCycle[(nestingDepth % s_discCycle.Length + s_discCycle.Length) % s_discCycle.Length],
            TextMarkerStyle.Circle => "\u25E6",
            TextMarkerStyle.Square => "\u25AA",
            TextMarkerStyle.Box => "\u25A1",
            _ => null,
        };
    }
}
