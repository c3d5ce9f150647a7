// Stands in for Avalonia's internal TextDecoration.Draw(DrawingContext, GlyphRun, TextMetrics,
// IBrush) (not public in Avalonia 12): draws one decoration line of a glyph run.
using System;
using Avalonia.Media.TextFormatting;

namespace Avalonia.Media;

internal static class TextDecorationExtensions
{
    /// <summary>
    /// Draws <paramref name="decoration"/> under, through or over <paramref name="glyphRun"/>,
    /// whose baseline lies at its <see cref="GlyphRun.BaselineOrigin"/>. The position and default
    /// thickness come from <paramref name="textMetrics"/>; the decoration's stroke wins over
    /// <paramref name="defaultBrush"/>. Thickness and offset given in
    /// <see cref="TextDecorationUnit.FontRecommended"/> or <see cref="TextDecorationUnit.FontRenderingEmSize"/>
    /// units scale with the font.
    /// </summary>
    public static void Draw(this TextDecoration decoration, DrawingContext drawingContext, GlyphRun glyphRun,
        TextMetrics textMetrics, IBrush defaultBrush)
    {
        var baseline = glyphRun.BaselineOrigin.Y;
        var emSize = textMetrics.FontRenderingEmSize;

        var thickness = decoration.StrokeThicknessUnit switch
        {
            TextDecorationUnit.FontRecommended => decoration.Location == TextDecorationLocation.Strikethrough
                ? textMetrics.StrikethroughThickness
                : textMetrics.UnderlineThickness,
            TextDecorationUnit.FontRenderingEmSize => decoration.StrokeThickness * emSize,
            _ => decoration.StrokeThickness,
        };
        if (thickness <= 0)
            thickness = Math.Max(1, emSize / 14);

        // Metric positions are offsets from the baseline in drawing direction: the underline's is
        // positive (below), the strikethrough's and the ascent negative (above).
        var y = decoration.Location switch
        {
            TextDecorationLocation.Underline => baseline + textMetrics.UnderlinePosition,
            TextDecorationLocation.Strikethrough => baseline + textMetrics.StrikethroughPosition,
            TextDecorationLocation.Overline => baseline + textMetrics.Ascent,
            _ => baseline,
        };

        var offset = decoration.StrokeOffsetUnit switch
        {
            TextDecorationUnit.FontRenderingEmSize => decoration.StrokeOffset * emSize,
            TextDecorationUnit.FontRecommended => decoration.StrokeOffset * thickness,
            _ => decoration.StrokeOffset,
        };
        y += offset;

        var dashes = decoration.StrokeDashArray;
        var pen = new Pen(decoration.Stroke ?? defaultBrush, thickness,
            dashes is { Count: > 0 } ? new DashStyle(dashes, decoration.StrokeDashOffset) : null,
            decoration.StrokeLineCap);

        var x = glyphRun.BaselineOrigin.X;
        var width = glyphRun.Bounds.Width;
        drawingContext.DrawLine(pen, new Point(x, y), new Point(x + width, y));
    }
}
