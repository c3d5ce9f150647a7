/*
 * Lays out child nodes in a vertical stack and maps points and text positions onto them.
 * MeasureContent reports the widest child width and the sum of child heights. ArrangeContent
 * places each child at full content width directly below the previous one, so children are ordered
 * by Y, which the binary search in HitTestPosition relies on. A node with no children still
 * reports one line of height from its font, cached by MeasureContent for the caret rectangle.
 */
using System;
using Avalonia.Controls.Documents.TextModel;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Base class for document nodes that use vertical stack layout.
/// Provides a shared implementation of hit testing based on child layout bounds.
/// </summary>
public abstract class StackLayoutNode : ContainerNode
{
    /// <summary>
    /// Set only by MeasureContent when there are no children; while it is still zero,
    /// GetRectFromTextPointer computes the height again.
    /// </summary>
    private double _emptyLineHeight;

    public StackLayoutNode(RichTextElement element)
        : base(element)
    {
    }

    /// <summary>
    /// Binary search for a child whose vertical bounds contain point.Y; when none does, lo ends as
    /// the index of the first child lying below the point.
    /// </summary>
    internal override TextPointer HitTestPosition(Point point)
    {
        var children = ChildNodes;
        if (children.Count == 0)
        {
            return ContentStart;
        }

        int lo = 0, hi = children.Count - 1;
        int matchIndex = -1;
        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            var bounds = children[mid].Bounds;
            if (point.Y < bounds.Top)
            {
                hi = mid - 1;
            }
            else if (point.Y > bounds.Bottom)
            {
                lo = mid + 1;
            }
            else
            {
                matchIndex = mid;
                break;
            }
        }

        if (matchIndex >= 0)
        {
            var exact = children[matchIndex].HitTestPoint(point);
            if (exact != null)
            {
                return exact;
            }
        }

        int insertionPoint = matchIndex >= 0 ? matchIndex : lo;
        int candidateIndex;
        if (insertionPoint <= 0)
        {
            candidateIndex = 0;
        }
        else if (insertionPoint >= children.Count)
        {
            candidateIndex = children.Count - 1;
        }
        else
        {
            var above = children[insertionPoint - 1].Bounds;
            var below = children[insertionPoint].Bounds;
            // Between two children the nearer one by vertical gap wins, ties going to the upper
            // one; above.Bottom 100, below.Top 120 and Y 108 give gaps 8 and 12, so the upper
            // child.
            candidateIndex = (point.Y - above.Bottom) <= (below.Top - point.Y) ? insertionPoint - 1 : insertionPoint;
        }

        var candidate = children[candidateIndex];
        var candidateBounds = candidate.Bounds;
        // Y is clamped into the candidate's bounds so a point in a gap or beyond either end is
        // tested as if on that child's nearest edge.
        var clampedY = Math.Max(candidateBounds.Top, Math.Min(point.Y, candidateBounds.Bottom));
        var clampedPoint = candidate.HitTestPoint(new Point(point.X, clampedY));
        if (clampedPoint != null)
        {
            return clampedPoint;
        }
        // If the child still finds nothing, its upper half maps to its start and its lower half to
        // its end; this node's own start is the last fallback.
        var edge = point.Y <= candidateBounds.Top + candidateBounds.Height * 0.5 ? candidate.ContentStart : candidate.ContentEnd;
        return edge ?? ContentStart;
    }

    protected override Size MeasureContent(Size availableSize)
    {
        var children = ChildNodes;
        if (children.Count == 0)
        {
            _emptyLineHeight = ComputeLineHeight();
            return new Size(0, _emptyLineHeight);
        }

        var maxWidth = 0.0;
        var totalHeight = 0.0;
        foreach (var child in children)
        {
            // Every child is measured against the full available size, not the height left after
            // earlier children.
            child.Measure(availableSize);
            var desiredSize = child.DesiredSize;
            maxWidth = Math.Max(maxWidth, desiredSize.Width);
            totalHeight += desiredSize.Height;
        }
        return new Size(maxWidth, totalHeight);
    }

    public override Rect? GetRectFromTextPointer(TextPointer position, LogicalDirection direction)
    {
        if (ChildNodes.Count == 0)
        {
            if (!ContentContainsPosition(position))
            {
                return null;
            }
            // Empty content gives a zero-width caret at the inner top-left, inside border and
            // padding, one line high.
            var pad = BorderThickness + Padding;
            var height = _emptyLineHeight > 0 ? _emptyLineHeight : ComputeLineHeight();
            return new Rect(pad.Left, pad.Top, 0, height);
        }
        return base.GetRectFromTextPointer(position, direction);
    }

    private double ComputeLineHeight()
    {
        var fontFamily = GetValue(TextElement.FontFamilyProperty);
        var fontSize = GetValue(TextElement.FontSizeProperty);
        var typeface = new Media.Typeface(fontFamily);
        var metrics = new Media.TextFormatting.TextMetrics(typeface.GlyphTypeface, fontSize);
        // Ascent is negative above the baseline, so ascent -12, descent 4 and gap 2 give 4 + 12 +
        // 2 = 18.
        return metrics.Descent - metrics.Ascent + metrics.LineGap;
    }

    protected override void ArrangeContent(Rect contentRect)
    {
        var currentY = contentRect.Y;
        foreach (var child in ChildNodes)
        {
            // Children keep their measured height and take the full content width;
            // contentRect.Height is not used, so any extra space stays below the last child.
            var childRect = new Rect(contentRect.X, currentY, contentRect.Width, child.DesiredSize.Height);
            child.Arrange(childRect);
            currentY += child.DesiredSize.Height;
        }
    }
}
