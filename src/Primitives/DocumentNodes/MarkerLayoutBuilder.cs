using System;
using Avalonia.Media.TextFormatting;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Builds the marker of one list item: its text source and the indent the marker needs.
/// </summary>
internal class MarkerLayoutBuilder
{
    /// <summary>
    /// The indent every list reserves at least, in ems of the anchor's font.
    /// </summary>
    private const double DefaultIndentEms = 2.0;

    private readonly List _list;
    private readonly RichTextElement _anchor;
    private readonly int _number;
    private readonly int _nestingDepth;

    /// <summary>
    /// Initializes a new builder for the marker of item <paramref name="number"/> of
    /// <paramref name="list"/>, nested in <paramref name="nestingDepth"/> lists; the font of
    /// <paramref name="anchor"/> sets the default indent.
    /// </summary>
    public MarkerLayoutBuilder(List list, RichTextElement anchor, int number, int nestingDepth)
    {
        _list = list;
        _anchor = anchor;
        _number = number;
        _nestingDepth = nestingDepth;
    }

    /// <summary>
    /// Creates the marker's text source and its indent. A list item right-aligns its marker in
    /// the indent with a gap of a sixth of the indent, so the indent is six fifths of the
    /// marker's width, and never less than the font-based default.
    /// </summary>
    public MarkerLayoutInfo CreateLayoutInfo(TextParagraphProperties paragraphProperties)
    {
        var style = _list.MarkerStyle;
        var indent = _anchor.FontSize * DefaultIndentEms;
        if (style != TextMarkerStyle.None)
        {
            var markerSource = new MarkerTextSource(paragraphProperties, style, _number, _nestingDepth);
            using var layout = new TextLayout(markerSource, paragraphProperties, null,
                double.PositiveInfinity, double.PositiveInfinity, 0);
            indent = Math.Max(indent, layout.WidthIncludingTrailingWhitespace * 6 / 5);
        }

        return new MarkerLayoutInfo(style, indent, _number, _nestingDepth, paragraphProperties);
    }
}
