using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Media.TextFormatting;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Visual node representing a <see cref="ListItem"/>.
/// </summary>
internal class ListItemNode(ListItem element) : StackLayoutNode(element)
{
    /// <summary>
    /// Gets the underlying list item.
    /// </summary>
    public ListItem ListItem => element;

    /// <summary>
    /// Gets a value that determines whether the list item paints without a marker.
    /// </summary>
    protected internal virtual bool IgnoresListMarker => false;

    /// <inheritdoc />
    protected override bool EmitsSyntheticLineWhenChildless => true;

    /// <inheritdoc />
    internal override void RefreshLayout()
    {
        // The marker cache is cleared before the base refresh, so the next measure rebuilds the
        // marker text from current list state.
        ResetMarker();
        base.RefreshLayout();
        // The child sync drops visual children beyond the item's blocks,
        // which removes the marker visual; add it back.
        if (_markerNode is not null && _markerNode.GetVisualParent() is null)
        {
            VisualChildren.Add(_markerNode);
        }
    }

    /// <inheritdoc />
    internal override void RefreshMeasureState()
    {
        ResetMarker();
        base.RefreshMeasureState();
    }

    /// <summary>
    /// Drop the marker layout and its cache keys so the next
    /// <see cref="MeasureMarker"/> call rebuilds the
    /// <see cref="TextLayout"/> from the current list state. The
    /// <see cref="_markerNode"/> instance is left in place.
    /// </summary>
    private void ResetMarker()
    {
        _markerNode?.SetLayout(null);
        _markerStyle = TextMarkerStyle.None;
        _markerNumber = -1;
        _markerNestingDepth = -1;
    }

    internal virtual double MeasureMarker()
    {
        if (IgnoresListMarker)
        {
            ResetMarker();
            return 0;
        }

        // An item outside a list node draws no marker and reports a width of zero.
        if (ParentNode is not ListNode parentNode)
        {
            ResetMarker();
            return 0;
        }

        var list = parentNode.List;
        var markerStyle = list.MarkerStyle;

        if (markerStyle == TextMarkerStyle.None)
        {
            ResetMarker();
            return 0;
        }

        // The child index equals the item's position in the list; the
        // IndexOf lookup covers a negative index.
        int itemIndex = ChildIndex >= 0
            ? ChildIndex
            : list.ListItems.IndexOf(ListItem);
        // The number is the list's start index plus the item's position. With a start of 3, the
        // third item (index 2) shows 5.
        int number = list.StartIndex + itemIndex;
        int nestingDepth = parentNode.NestingDepth;

        var markerNode = GetOrCreateMarkerNode();

        // The layout is rebuilt only when the style, number or nesting depth changed, or when it was
        // dropped. Otherwise the cached layout is only re-measured.
        if (!markerNode.HasLayout
            || _markerStyle != markerStyle
            || _markerNumber != number
            || _markerNestingDepth != nestingDepth)
        {
            // Use the first block as the anchor for resolving marker text
            // properties, or the item itself when it has no blocks.
            RichTextElement? anchorBlock = element.Blocks.FirstOrDefault();
            anchorBlock ??= element;

            var textRunProperties = ParagraphNode.GetTextRunProperties(anchorBlock);

            var paragraphProperties = new GenericTextParagraphProperties(
                element.FlowDirection,
                element.TextAlignment,
                true,
                false,
                textRunProperties,
                TextWrapping.Wrap,
                element.LineHeight,
                0,
                0);

            var markerBuilder = new MarkerLayoutBuilder(list, anchorBlock, number, nestingDepth);

            // An infinite width means the marker is never wrapped.
            var layout = new TextLayout(
                markerBuilder.CreateLayoutInfo(paragraphProperties).TextSource,
                paragraphProperties,
                null,
                double.PositiveInfinity,
                double.PositiveInfinity,
                0);

            markerNode.SetLayout(layout);

            _markerStyle = markerStyle;
            _markerNumber = number;
            _markerNestingDepth = nestingDepth;
        }

        markerNode.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return markerNode.DesiredSize.Width;
    }

    protected override Size MeasureContent(Size contentSize)
    {
        if (ParentNode is not ListNode parentNode)
        {
            ResetMarker();
            return default;
        }

        // The marker indent is reserved even when the marker itself is empty, so item content
        // aligns across the list.
        double markerIndent = parentNode.MarkerIndent;
        MeasureMarker();
        // The marker paints itself in the indent; child node layouts
        // start `markerIndent` past the item's left edge.
        Size childConstraint = new Size(
            System.Math.Max(0, contentSize.Width - markerIndent),
            contentSize.Height);
        Size size = base.MeasureContent(childConstraint);
        // The indent is added back so the item's reported width includes the marker column.
        return new Size(size.Width + markerIndent, size.Height);
    }

    protected override void ArrangeContent(Rect contentRect)
    {
        double markerIndent = ParentNode is ListNode parentNode ? parentNode.MarkerIndent : 0;
        if (markerIndent > 0)
        {
            Rect shifted = new Rect(
                contentRect.X + markerIndent,
                contentRect.Y,
                System.Math.Max(0, contentRect.Width - markerIndent),
                contentRect.Height);
            base.ArrangeContent(shifted);
        }
        else
        {
            base.ArrangeContent(contentRect);
        }

        // Right-align the marker in the indent, leaving a gap of a sixth
        // of the indent, and centre it on the first child's midline
        // (or on the content rect's midline when there are no children).
        if (markerIndent > 0
            && _markerNode is not null
            && _markerNode.HasLayout)
        {
            double markerWidth = _markerNode.DesiredSize.Width;
            double markerHeight = _markerNode.DesiredSize.Height;
            // For example, an indent of 30 gives a gap of 5, so a marker 10 wide spans x 15..25
            // within the indent.
            double gap = markerIndent / 6;
            double markerX = contentRect.X + markerIndent - markerWidth - gap;
            double midline = contentRect.Y + contentRect.Height * 0.5;
            if (ChildNodes.Count > 0)
            {
                var firstChild = ChildNodes[0];
                // The first child's bounds are already arranged at this point. Centring the marker
                // on that child's midline aligns it with the first row, not with the whole item.
                midline = firstChild.Bounds.Y + firstChild.GetMidlineOffset();
            }

            double markerY = midline - markerHeight * 0.5;
            _markerNode.Arrange(new Rect(markerX, markerY, markerWidth, markerHeight));
        }
    }

    protected override IEnumerable<RichTextElement> GetChildElements() => element.Blocks;

    private ListItemNodeMarker GetOrCreateMarkerNode()
    {
        if (_markerNode is not null)
            return _markerNode;

        _markerNode = new ListItemNodeMarker();
        // The marker is added after the block children, so it renders above them. It is also why
        // the child sync trims it off the end.
        VisualChildren.Add(_markerNode);
        LogicalChildren.Add(_markerNode);
        return _markerNode;
    }

    private TextMarkerStyle _markerStyle = TextMarkerStyle.None;
    private int _markerNumber = -1;
    private int _markerNestingDepth = -1;
    private ListItemNodeMarker? _markerNode;
}
