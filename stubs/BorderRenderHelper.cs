// Stands in for Avalonia's internal Avalonia.Controls.Utils.BorderRenderHelper (not public in
// Avalonia 12): draws a background and a uniform or per-side border in a box.
using System;
using Avalonia.Media;

namespace Avalonia.Controls.Utils;

internal class BorderRenderHelper
{
    /// <summary>
    /// Draws the background and the border of a box of <paramref name="finalSize"/>. The border
    /// lies inside the box. With <see cref="BackgroundSizing.InnerBorderEdge"/> the background
    /// fills only the area inside the border; otherwise it reaches the outer edge. Box shadows are
    /// drawn under the background.
    /// </summary>
    public void Render(DrawingContext context, Size finalSize, Thickness borderThickness, CornerRadius cornerRadius,
        BackgroundSizing backgroundSizing, IBrush? background, IBrush? borderBrush, BoxShadows boxShadows)
    {
        if (finalSize.Width <= 0 || finalSize.Height <= 0)
            return;

        var outer = new Rect(finalSize);
        var inner = outer.Deflate(borderThickness);
        var hasBorder = borderBrush is not null && borderThickness != default;

        if (background is not null || boxShadows.Count > 0)
        {
            var fill = backgroundSizing == BackgroundSizing.InnerBorderEdge && hasBorder ? inner : outer;
            var radius = backgroundSizing == BackgroundSizing.InnerBorderEdge && hasBorder
                ? Shrink(cornerRadius, borderThickness)
                : cornerRadius;
            if (fill.Width > 0 && fill.Height > 0)
                context.DrawRectangle(background, null, new RoundedRect(fill, radius), boxShadows);
        }

        if (!hasBorder)
            return;

        if (borderThickness.IsUniform)
        {
            // A pen is centred on its path, so the stroke path runs half the thickness inside.
            var half = borderThickness.Left / 2;
            var path = outer.Deflate(half);
            if (path.Width >= 0 && path.Height >= 0)
            {
                var pen = new Pen(borderBrush, borderThickness.Left);
                context.DrawRectangle(null, pen, new RoundedRect(path, Shrink(cornerRadius, new Thickness(half))));
            }

            return;
        }

        // Unequal sides: fill the ring between the outer and inner edges.
        var geometry = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(outer), new RectangleGeometry(inner.Width > 0 && inner.Height > 0 ? inner : default));
        context.DrawGeometry(borderBrush, null, geometry);
    }

    private static CornerRadius Shrink(CornerRadius radius, Thickness by)
    {
        return new CornerRadius(
            Math.Max(0, radius.TopLeft - Math.Max(by.Left, by.Top)),
            Math.Max(0, radius.TopRight - Math.Max(by.Right, by.Top)),
            Math.Max(0, radius.BottomRight - Math.Max(by.Right, by.Bottom)),
            Math.Max(0, radius.BottomLeft - Math.Max(by.Left, by.Bottom)));
    }
}
