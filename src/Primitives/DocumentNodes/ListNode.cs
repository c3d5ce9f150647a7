using System;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Visual node representing a <see cref="Documents.List"/>: its items stacked top to bottom,
/// each indented by the width reserved for the markers.
/// </summary>
internal class ListNode(List list) : StackLayoutNode(list)
{
    /// <summary>
    /// Numbers past this many items are not measured one by one; the last number stands for
    /// the rest, since marker text only grows with the number.
    /// </summary>
    private const int MaxMeasuredMarkers = 64;

    // Key of the last marker-indent computation; the indent is rebuilt when any part changes.
    private (TextMarkerStyle Style, int Start, int Count, int Depth, double FontSize, FontFamily Family)? _indentKey;

    /// <summary>
    /// Gets the underlying list.
    /// </summary>
    public List List => list;

    /// <summary>
    /// Gets the number of lists enclosing this one: 0 for an outermost list, 1 for a list inside
    /// one of its items, and so on. Bullets vary with it.
    /// </summary>
    public int NestingDepth
    {
        get
        {
            int depth = 0;
            for (var node = ParentNode; node is not null; node = node.ParentNode)
            {
                if (node is ListNode)
                    depth++;
            }

            return depth;
        }
    }

    /// <summary>
    /// Gets the width reserved left of every item for its marker, as computed by the last
    /// measure: the widest marker's indent, at least the font-based default.
    /// </summary>
    public double MarkerIndent { get; private set; }

    protected override IEnumerable<RichTextElement> GetChildElements() => list.ListItems;

    internal override void RefreshLayout()
    {
        // A changed marker style or start index changes the marker widths.
        _indentKey = null;
        base.RefreshLayout();
    }

    protected override Size MeasureContent(Size availableSize)
    {
        // Items read MarkerIndent while they are measured, so it is computed first.
        MarkerIndent = ComputeMarkerIndent();
        return base.MeasureContent(availableSize);
    }

    private double ComputeMarkerIndent()
    {
        var properties = ParagraphNode.GetTextRunProperties(list);
        var key = (list.MarkerStyle, list.StartIndex, list.ListItems.Count, NestingDepth,
            properties.FontRenderingEmSize, properties.Typeface.FontFamily);
        if (_indentKey == key)
            return MarkerIndent;
        _indentKey = key;

        var paragraphProperties = new GenericTextParagraphProperties(
            list.FlowDirection, list.TextAlignment, true, false, properties, TextWrapping.NoWrap, list.LineHeight, 0, 0);
        var depth = NestingDepth;
        int count = Math.Max(1, list.ListItems.Count);
        double indent = 0;
        // Bullets do not depend on the number, so one marker is enough for them.
        int measured = MarkerTextSource.IsNumberedStyle(list.MarkerStyle) ? Math.Min(count, MaxMeasuredMarkers) : 1;
        for (int i = 0; i < measured; i++)
        {
            indent = Math.Max(indent, MarkerIndentFor(list.StartIndex + i, depth, paragraphProperties));
        }

        if (measured < count)
            indent = Math.Max(indent, MarkerIndentFor(list.StartIndex + count - 1, depth, paragraphProperties));

        return indent;
    }

    private double MarkerIndentFor(int number, int depth, TextParagraphProperties paragraphProperties)
    {
        var info = new MarkerLayoutBuilder(list, list, number, depth).CreateLayoutInfo(paragraphProperties);
        return info.Indent;
    }
}
