namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Helpers for combining the insets of a node (border plus padding).
/// </summary>
internal static class ThicknessExtensions
{
    /// <summary>
    /// Adds the thicknesses side by side.
    /// </summary>
    public static Thickness SumAll(Thickness[] values)
    {
        double left = 0, top = 0, right = 0, bottom = 0;
        foreach (var value in values)
        {
            left += value.Left;
            top += value.Top;
            right += value.Right;
            bottom += value.Bottom;
        }

        return new Thickness(left, top, right, bottom);
    }

    /// <summary>
    /// Replaces negative sides with zero; NaN counts as zero too, so layout never deflates by it.
    /// </summary>
    public static Thickness ClampToZero(Thickness value)
    {
        return new Thickness(Positive(value.Left), Positive(value.Top), Positive(value.Right), Positive(value.Bottom));
    }

    private static double Positive(double value) => value > 0 ? value : 0;
}
