using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.VisualTree;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Visual node that holds child visuals (children may be containers or leaves).
/// </summary>
public abstract class ContainerNode : DocumentNode
{
    private readonly Dictionary<RichTextElement, DocumentNode> _nodeCache = new();
    private readonly List<DocumentNode> _children = new();

    protected internal ContainerNode(RichTextElement? element) : base(element)
    {
    }

    #region Public methods

    /// <summary>
    /// Gets an enumerable of the underlying models of the child nodes.
    /// </summary>
    protected abstract IEnumerable<RichTextElement> GetChildElements();

    /// <summary>
    /// Gets the child nodes as a read-only collection.
    /// </summary>
    public IReadOnlyList<DocumentNode> ChildNodes => _children;

    /// <summary>
    /// Returns a cached child node for <paramref name="model"/>, creating one if needed.
    /// Keeps node identity stable so per-child caches (e.g. text format) can persist.
    /// </summary>
    internal DocumentNode GetChildNode(RichTextElement model) => EnsureChildNode(model);

    /// <summary>
    /// Enumerates the display rectangles of the specified <paramref name="selection"/> in the current document element.
    /// </summary>
    /// <param name="selection">The text range of the selection.</param>
    public override IEnumerable<Rect> GetSelectionRects(TextRange selection)
    {
        var range = ContentRange;
        if (range == null)
            yield break;
        if (!range.Overlaps(selection))
            yield break;
        foreach (var child in ChildNodes)
        {
            foreach (var item in child.GetSelectionRects(selection))
                yield return item;
        }
    }

    /// <summary>
    /// Enumerates the text contents of the specified <paramref name="selection"/> in the current document element.
    /// </summary>
    /// <param name="selection">The text range of the selection.</param>
    public override IEnumerable<string> GetSelectionText(TextRange selection)
    {
        var range = ContentRange;
        if (range == null)
            yield break;
        if (!range.Overlaps(selection))
            yield break;
        foreach (var child in ChildNodes)
        {
            foreach (var item in child.GetSelectionText(selection))
                yield return item;
        }
    }

    /// <summary>
    /// Gets the display rectangle for the specified text <paramref name="position"/> in the current document element.
    /// </summary>
    /// <param name="position">The text starting position for which to retrieve the display rectangle.</param>
    /// <param name="direction">An enumeration specifying whether to retrieve the upstream or downstream rectangle.</param>
    public override Rect? GetRectFromTextPointer(TextPointer position, LogicalDirection direction)
    {
        if (ContentEnd == null)
            return null;
        foreach (var child in ChildNodes)
        {
            // Children whose content ends before the position cannot contain it, so they are
            // skipped without being queried.
            if (child.ContentEnd is not { Offset: var childEnd } || childEnd < position.Offset)
                continue;
            // At an offset shared with the next sibling, the later child gets the position unless
            // the position's segment belongs to this child. This makes a boundary caret resolve to
            // one rect.
            if (childEnd == position.Offset
                && child.NextSibling is not null
                && !IsAncestorOrSelf(position.Segment, child.TextNode))
                continue;
            var rect = child.GetRectFromTextPointer(position, direction);
            if (rect != null)
                return rect.Value.Translate(new Vector(child.Bounds.X, child.Bounds.Y));
        }

        if (ChildNodes.Count == 0 && EmitsSyntheticLineWhenChildless && ContentContainsPosition(position))
        {
            return base.GetRectFromTextPointer(position, direction);
        }

        return null;
    }

    public override TextLineInfo? GetLineFromPosition(TextPointer position)
    {
        foreach (var child in ChildNodes)
        {
            if (child.ContentRange is not { } childRange)
                continue;
            var offset = position.Offset;
            if (offset < childRange.Start.Offset || offset > childRange.End.Offset)
                continue;
            // Only a forward-leaning position at a shared boundary is passed on to the next
            // sibling. A backward-leaning one stays on the line that ends there.
            if (offset == childRange.End.Offset
                && position.LogicalDirection == LogicalDirection.Forward
                && child.NextSibling is not null
                && !IsAncestorOrSelf(position.Segment, child.TextNode))
                continue;
            var info = child.GetLineFromPosition(position);
            // Invalid line infos are discarded and the search continues with the next child.
            if (info is { IsValid: true })
                return info;
        }

        if (ChildNodes.Count == 0 && EmitsSyntheticLineWhenChildless && TextNode != null && ContentContainsPosition(position))
        {
            return CreateSyntheticLineInfo();
        }

        return null;
    }

    public override IEnumerable<TextLineInfo> GetLines()
    {
        // A childless container yields at most one synthetic line, and only when the subclass opts
        // in and a text node is set.
        if (ChildNodes.Count == 0)
        {
            if (EmitsSyntheticLineWhenChildless && TextNode != null)
            {
                var info = CreateSyntheticLineInfo();
                if (info is not null)
                    yield return info.Value;
            }
        }
        else
        {
            foreach (var child in ChildNodes)
            {
                foreach (var info in child.GetLines())
                    yield return info;
            }
        }
    }

    #endregion

    /// <summary>
    /// Gets a value that indicates whether the container node should emit a synthetic
    /// text line in case it does not contain any child nodes. Subclasses should override this
    /// property and return <see langword="false"/> in case they always contain at least one child node.
    /// </summary>
    protected virtual bool EmitsSyntheticLineWhenChildless => false;

    /// <summary>
    /// Gets a value that indicates whether this container forces a line break.
    /// </summary>
    internal virtual bool ForcesLineBreak => false;

    /// <summary>
    /// Creates a text line info for cases where the container node does not contain any child nodes,
    /// so that <see cref="GetLineFromPosition"/> and <see cref="GetLines"/> still report a line
    /// for the empty container.
    /// </summary>
    private TextLineInfo? CreateSyntheticLineInfo()
    {
        if (TextNode == null)
            return null;

        var offset = TextNode.DocumentStart;
        var start = new StaticTextPointer(offset, LogicalDirection.Forward);
        // Start and end share one offset, which describes an empty line at the container's start.
        var end = new StaticTextPointer(offset, LogicalDirection.Forward);
        var padding = ThicknessExtensions.SumAll(new[] { BorderThickness, Padding });
        var size = DesiredSize;
        double lineHeight = Math.Max(0, size.Height - padding.Top - padding.Bottom);
        var localBounds = new Rect(padding.Left, padding.Top, 0, lineHeight);
        // TextLineInfo.Bounds is TextView-local; transform from
        // our DocumentNode-local rect so the node's offset in the
        // viewport is preserved.
        var bounds = TransformToTextView(localBounds);
        return new TextLineInfo(
            start,
            end,
            bounds,
            lineHeight * 0.8,
            isLastLineInParagraph: true,
            node: this);
    }

    // TransformToVisual(TextView) gives the matrix that maps our local point
    // to a TextView-local point; without a text view or a transform the
    // rect is returned unchanged.
    private Rect TransformToTextView(Rect rect)
    {
        if (TextView is not Visual textViewVisual)
            return rect;
        var matrix = this.TransformToVisual(textViewVisual);
        if (matrix is null)
            return rect;
        return rect.TransformToAABB(matrix.Value);
    }

    protected override void OnTextNodeChanged()
    {
        // Base first refreshes the properties, then the children are reconciled against the
        // possibly new text node.
        base.OnTextNodeChanged();
        SyncLogicalAndVisualChildren();
    }

    internal override TextPointer? HitTestPosition(Point point)
    {
        if (ChildNodes.Count == 0)
            return ContentStart;
        foreach (var child in ChildNodes)
        {
            var result = child.HitTestPoint(point);
            if (result != null)
                return result;
        }

        return null;
    }

    internal override void RefreshLayout()
    {
        base.RefreshLayout();
        // Children are synced before they are refreshed, so newly added child nodes also get
        // refreshed.
        SyncLogicalAndVisualChildren();
        foreach (var child in _children)
        {
            child.RefreshLayout();
        }
    }

    /// <summary>
    /// Reconciles the underlying document children and the avalonia logical and child nodes.
    /// </summary>
    protected void SyncLogicalAndVisualChildren()
    {
        int count = 0;

        bool anyChange = false;
        // Touch/create nodes in document order so ChildIndex stays correct as
        // newly created nodes are appended to the avalonia collections.
        foreach (var model in GetChildElements())
        {
            DocumentNode node;
            // A slot past the current end is appended. A slot holding a different element is
            // replaced, with the node for the new element taken from the cache when one exists.
            if (_children.Count <= count)
            {
                node = EnsureChildNode(model);
                _children.Add(node);
                anyChange = true;
            }
            else if (!ReferenceEquals(_children[count].Element, model))
            {
                node = EnsureChildNode(model);
                _children[count] = node;
                anyChange = true;
            }
            else
            {
                node = _children[count];
            }

            // Move the node to this position in the avalonia children collections.
            // This keeps visual z-order aligned with document order.
            if (VisualChildren is not null)
            {
                // A reused node may already be a visual child at another index. It is removed
                // before being reinserted at this slot, so a node never appears twice.
                if (node.GetVisualParent() is not null)
                    VisualChildren.Remove(node);
                VisualChildren.Insert(count, node);
            }
            node.ChildIndex = count;
            node.TextView = TextView;
            // A model without a text node leaves the node's existing text node in place.
            if (model.AttachedNode is not null)
            {
                node.TextNode = model.AttachedNode;
            }

            count++;
        }

        if (_children.Count != count)
            anyChange = true;

        if (VisualChildren is not null)
        {
            // Visual children past the last document child are trimmed. This includes any extra
            // visual a subclass added, such as a list marker.
            while (VisualChildren.Count > count)
                VisualChildren.RemoveAt(VisualChildren.Count - 1);
        }
        if (_children.Count > count)
            _children.RemoveRange(count, _children.Count - count);

        List<RichTextElement>? stale = null;
        // Cache entries whose node is no longer a child are dropped, along with their logical
        // child and text view. Removal happens after enumeration, because changing a dictionary
        // while enumerating it throws.
        foreach (var kvp in _nodeCache)
        {
            if (!ContainsNode(_children, kvp.Value))
                (stale ??= []).Add(kvp.Key);
        }
        if (stale is not null)
        {
            for (int i = 0; i < stale.Count; i++)
            {
                var key = stale[i];
                var node = _nodeCache[key];
                _nodeCache.Remove(key);
                LogicalChildren.Remove(node);
                node.TextView = null;
            }
        }

        // Measure is invalidated only when the set or order of children changed. A pure re-sync
        // costs no layout pass.
        if (anyChange)
            InvalidateMeasure();

        // Link the children to their siblings in document order.
        DocumentNode? prev = null;
        foreach (var child in ChildNodes)
        {
            child.PreviousSibling = prev;
            if (prev is not null)
                prev.NextSibling = child;
            prev = child;
        }

        // The last child's next pointer is cleared explicitly, because the loop only sets the next
        // pointer on predecessors.
        if (ChildNodes.Count > 0)
            ChildNodes[ChildNodes.Count - 1].NextSibling = null;
    }

    private static bool ContainsNode(List<DocumentNode> nodes, DocumentNode target)
    {
        for (int i = 0; i < nodes.Count; i++)
        {
            if (ReferenceEquals(nodes[i], target))
                return true;
        }

        return false;
    }

    private DocumentNode EnsureChildNode(RichTextElement model)
    {
        // There is one node per element instance, so a reordered element keeps its node and that
        // node's state.
        if (_nodeCache.TryGetValue(model, out var node))
            return node;
        var created = CreateFromElement(model);
        _nodeCache[model] = created;
        return created;
    }
}
