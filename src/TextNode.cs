/*
 * Holds one node of a text document tree: its kind, own length, parent, position in the parent's
 * child list, and the document it belongs to. Offsets are never stored as input but derived:
 * StartOffset sums the lengths of earlier siblings, and DocumentStart adds the StartOffsets of
 * every ancestor. Both results are cached against the document's Version, and changes to the tree
 * or to lengths call Invalidate, which passes the work to the document when there is one. The node
 * also keeps a weak link to its owning object and pending snapshot data, which CreateElement uses
 * up when it builds a RichTextElement and inserts it among its parent's logical children.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls.Documents.Serialization.Snapshot;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.Controls.Documents.TextModel.Formatting;
using Avalonia.LogicalTree;

namespace Avalonia.Controls.Documents;

internal sealed class TextNode
{
    /// <summary>
    /// Shared empty list returned by Children while no child list has been allocated, so callers
    /// never get null.
    /// </summary>
    private static readonly IReadOnlyList<TextNode> s_emptyChildren = Array.Empty<TextNode>();

    private readonly TextDocumentNodeKind _kind;
    /// <summary>
    /// Weak, so the node does not keep its owner alive; Owner returns null once the target is gone.
    /// </summary>
    private WeakReference<AvaloniaObject?>? _ownerRef;
    private int _length;
    /// <summary>
    /// -1 means the node is in no child list; the child-mutation methods keep it equal to the
    /// node's position in its parent's list.
    /// </summary>
    private int _indexInParent = -1;
    private TextNode? _parent;
    private TextDocument? _document;
    /// <summary>
    /// Holds a stored snapshot, or _hasPendingBlockSnapshot asks for a placeholder block snapshot;
    /// the setters clear one form when they set the other.
    /// </summary>
    private SnapshotNode? _pendingSnapshot;
    private Action<RichTextElement, SnapshotNode>? _pendingContentApplier;
    private bool _hasPendingBlockSnapshot;
    /// <summary>
    /// Kept valid only while _hasMeasure is true; ClearMeasure drops the flag but leaves this value
    /// in place.
    /// </summary>
    private double _measuredSize = -1d;
    private bool _hasMeasure;

    // Cached offset of the node inside the document, keyed by the document version.
    private int _cachedOffset;
    /// <summary>
    /// long.MinValue marks "not computed" and differs from the -1 that DocumentStart uses as the
    /// version for a detached node.
    /// </summary>
    private long _cachedOffsetVersion = long.MinValue;

    // Cached offset of the node inside its parent, keyed by the document version.
    private int _cachedStartOffset;
    /// <summary>
    /// Read and written only while a document is set; detached nodes recompute StartOffset on every
    /// call.
    /// </summary>
    private long _cachedStartOffsetVersion = -1;

    // Capacity-retaining buffer for child nodes.
    private List<TextNode>? _childNodes;

    /// <summary>
    /// Only the length of position is kept; its start is ignored because offsets come from the
    /// node's place in the tree.
    /// </summary>
    internal TextNode(TextDocumentNodeKind nodeKind, TextLengthInfo position)
    {
        _kind = nodeKind;
        _length = position.Length;
    }

    /// <summary>
    /// Gets the kind of node.
    /// </summary>
    public TextDocumentNodeKind Kind => _kind;

    internal TextNode? Parent
    {
        get => _parent;
        private set => _parent = value;
    }

    internal IReadOnlyList<TextNode> Children => _childNodes ?? s_emptyChildren;

    internal bool HasChildren => _childNodes is { Count: > 0 };

    internal int Length
    {
        get => _length;
        private set => _length = value;
    }

    internal int StartOffset
    {
        get
        {
            // The first child, or a node with no parent, starts at 0 relative to its parent; this
            // path never writes the cache.
            if (Parent is null || _indexInParent <= 0)
            {
                return 0;
            }

            var currentVersion = _document?.Version ?? -1L;
            if (_document is not null && _cachedStartOffsetVersion == currentVersion)
            {
                return _cachedStartOffset;
            }

            var parentChildNodes = Parent.Children;
            var offset = 0;
            var searchStartIndex = 0;
            var searchEndIndex = _indexInParent;

            if (_document is not null)
            {
                // Looks back for the nearest earlier sibling whose cached start matches the
                // current version and resumes the sum from it. Example: sibling lengths 3, 5, 2
                // and sibling 1 cached at 3; for index 2 the loop starts at i = 1 with offset 3
                // and adds 5, giving 8.
                for (var i = _indexInParent - 1; i >= 0; i--)
                {
                    var sibling = parentChildNodes[i];
                    if (sibling._cachedStartOffsetVersion == currentVersion)
                    {
                        searchStartIndex = i;
                        offset = sibling._cachedStartOffset;
                        break;
                    }
                }
            }

            for (var i = searchStartIndex; i < searchEndIndex; i++)
            {
                var child = parentChildNodes[i];
                offset += child.Length;
            }

            if (_document is not null)
            {
                _cachedStartOffset = offset;
                _cachedStartOffsetVersion = currentVersion;
            }

            return offset;
        }
    }

    /// <summary>
    /// Relative to the parent, like StartOffset.
    /// </summary>
    internal int EndOffset => StartOffset + Length;

    /// <summary>
    /// The start here is parent-relative; use DocumentStart for the absolute position.
    /// </summary>
    internal TextLengthInfo Span
    {
        get
        {
            return new TextLengthInfo(StartOffset, Length);
        }
    }

    internal bool HasSnapshot => _pendingSnapshot is not null || _hasPendingBlockSnapshot;

    internal bool HasMeasure => _hasMeasure;

    internal double MeasuredSize
    {
        get
        {
            // Returns -1 after ClearMeasure even though the old size is still stored.
            if (!_hasMeasure)
            {
                return -1d;
            }

            return _measuredSize;
        }
    }

    internal void SetMeasuredSize(double size)
    {
        _measuredSize = size;
        _hasMeasure = true;
    }

    internal void ClearMeasure()
    {
        _hasMeasure = false;
    }

    public int DocumentStart
    {
        get
        {
            var doc = _document;
            var currentVersion = doc?.Version ?? -1L;
            // A detached node has version -1, so once computed it keeps returning the cached value
            // until InvalidateOffsets or Invalidate resets the cached version to long.MinValue.
            if (_cachedOffsetVersion == currentVersion)
            {
                return _cachedOffset;
            }

            // Adds this node's parent-relative start and then each ancestor's. Example: offset 4
            // inside a paragraph at offset 10 under the root gives 14.
            var offset = Span.Start;

            TextNode? node = Parent;
            while (node is not null)
            {
                offset += node.Span.Start;
                node = node.Parent;
            }

            _cachedOffset = offset;
            _cachedOffsetVersion = currentVersion;
            return offset;
        }
    }

    public int DocumentEnd => DocumentStart + Span.Length;

    internal bool IsLeaf => _childNodes is null || _childNodes.Count == 0;

    internal bool IsRoot => Parent is null;

    internal bool IsAttached
    {
        get
        {
            // A node that still has a document but was cut from the tree keeps _document, so the
            // check walks up to the root and compares it with the document's root node.
            if (_document is null)
            {
                return false;
            }

            var root = this;
            while (root.Parent is not null)
            {
                root = root.Parent;
            }

            return ReferenceEquals(root, _document.RootNode);
        }
    }

    public AvaloniaObject? Owner
    {
        get
        {
            if (_ownerRef?.TryGetTarget(out var result) ?? false)
            {
                return result;
            }

            return null;
        }
    }

    internal TextNode? NextSibling
    {
        get
        {
            if (Parent is null)
            {
                return null;
            }

            var index = _indexInParent;

            // Null for the last child and for a node with no valid index.
            if (index < 0 || index >= Parent.Children.Count - 1)
            {
                return null;
            }

            return Parent.Children[index + 1];
        }
    }

    internal TextNode? PreviousSibling
    {
        get
        {
            if (Parent is null)
            {
                return null;
            }

            var index = _indexInParent;

            if (index <= 0)
            {
                return null;
            }

            return Parent.Children[index - 1];
        }
    }

    internal void SetOwner(AvaloniaObject owner)
    {
        // Replaces any earlier owner link.
        _ownerRef = new WeakReference<AvaloniaObject?>(owner);
    }

    internal void SetPendingSnapshot(
        SnapshotNode snapshotNode,
        Action<RichTextElement, SnapshotNode>? contentApplier = null)
    {
        _pendingSnapshot = snapshotNode;
        _pendingContentApplier = contentApplier;
        // A stored snapshot supersedes a block placeholder.
        _hasPendingBlockSnapshot = false;
    }

    internal void MarkPendingBlock()
    {
        // Drops any stored snapshot; a placeholder is built on demand from the node's current
        // position instead.
        _pendingSnapshot = null;
        _pendingContentApplier = null;
        _hasPendingBlockSnapshot = true;
    }

    internal void ClearPending()
    {
        _pendingSnapshot = null;
        _pendingContentApplier = null;
        _hasPendingBlockSnapshot = false;
    }

    /// <summary>
    /// Does not consume; in the block case each call builds a new snapshot with the current
    /// DocumentStart, length, default formatting and empty content.
    /// </summary>
    internal SnapshotNode? PeekSnapshot()
    {
        if (_pendingSnapshot is not null)
        {
            return _pendingSnapshot;
        }

        if (_hasPendingBlockSnapshot)
        {
            return new BlockSnapshotNode(Kind, DocumentStart, Span.Length, BlockFormatting.Default, SnapshotNode.Empty, default(TextElementFormatting));
        }

        return null;
    }

    /// <summary>
    /// Consumes the pending state, so a second call returns null; the content applier is dropped as
    /// well.
    /// </summary>
    internal SnapshotNode? TakeSnapshot()
    {
        var snapshot = _pendingSnapshot;
        _pendingSnapshot = null;
        _pendingContentApplier = null;
        if (snapshot is not null)
        {
            return snapshot;
        }

        if (_hasPendingBlockSnapshot)
        {
            _hasPendingBlockSnapshot = false;
            return new BlockSnapshotNode(Kind, DocumentStart, Span.Length, BlockFormatting.Default, SnapshotNode.Empty, default(TextElementFormatting));
        }

        return null;
    }

    internal RichTextElement? CreateElement()
    {
        // An existing RichTextElement owner is returned as is; any other kind of owner is replaced
        // by a new element below.
        if (_ownerRef?.TryGetTarget(out var owner) ?? false)
        {
            if (owner is RichTextElement ownerElement)
            {
                return ownerElement;
            }
        }

        if (_document is null)
        {
            return null;
        }

        var element = TextDocument.CreateRichTextElementForNode(Kind);
        if (element is null)
        {
            return null;
        }

        // Pending state is used once and cleared, and the owner is set before attaching, so a
        // later call on this node returns the same element instead of building another.
        var snapshot = _pendingSnapshot;
        var applier = _pendingContentApplier;
        _pendingSnapshot = null;
        _pendingContentApplier = null;
        _hasPendingBlockSnapshot = false;
        SetOwner(element);

        if (snapshot is not null)
        {
            TextDocument.RestoreElementFormatting(element, snapshot);
            applier?.Invoke(element, snapshot);
        }

        // The previous flag value is restored in finally, so nested calls made while attaching,
        // such as the parent's CreateElement, leave it as they found it even on failure.
        var oldReloading = _document.IsReloading;
        _document.IsReloading = true;

        try
        {
            element.Attach(_document, this);
            AttachRichElementToLogicalTree(element);
        }
        finally
        {
            _document.IsReloading = oldReloading;
        }

        return element;
    }

    private void AttachRichElementToLogicalTree(RichTextElement element)
    {
        if (Parent is null)
        {
            return;
        }

        // Builds the parent's element when needed, which can recurse up the tree; only parents
        // whose element is an ILogicalChildHost receive the child.
        var parentOwner = Parent.Owner ?? Parent.CreateElement();

        if (parentOwner is ILogicalChildHost host)
        {
            IAvaloniaList<ILogical> parentLogical = host.LogicalChildren;

            var desiredIndex = ComputeInsertionIndex(parentLogical);
            // An index outside 0..Count falls back to appending.
            if (desiredIndex >= 0 && desiredIndex <= parentLogical.Count)
            {
                parentLogical.Insert(desiredIndex, element);
                return;
            }

            parentLogical.Add(element);
        }
    }

    /// <summary>
    /// Inserts before the first later sibling whose element is already among the parent's logical
    /// children, so logical order follows node order even when elements are built out of order.
    /// Example: children A, B, C with only C's element present at 0; for B this returns 0. Called
    /// only when Parent is set.
    /// </summary>
    private int ComputeInsertionIndex(IList<ILogical> parentLogical)
    {
        var index = GetIndex();
        if (index < 0)
        {
            return parentLogical.Count;
        }

        for (var i = index + 1; i < Parent!.Children.Count; i++)
        {
            var sibling = Parent.Children[i];
            if (sibling.Owner is RichTextElement siblingElement)
            {
                var idx = parentLogical.IndexOf(siblingElement);
                if (idx >= 0)
                {
                    return idx;
                }
            }
        }

        return parentLogical.Count;
    }

    internal void AppendChild(TextNode node)
    {
        var list = _childNodes ??= new List<TextNode>();
        // The index is set from the count before the add, so it matches the new position.
        node._indexInParent = list.Count;
        if (_document is not null)
        {
            // Attach hands the document to the whole subtree.
            node.Attach(_document);
        }

        node.SetParent(this);
        list.Add(node);
        // The parent's measured size no longer covers its content.
        ClearMeasure();
    }

    internal void AddChildRaw(TextNode node)
    {
        var list = _childNodes ??= new List<TextNode>();
        node._indexInParent = list.Count;
        node.Parent = this;
        list.Add(node);
    }

    /// <summary>
    /// Sets Parent directly and invalidates once after the loop instead of once per node; the
    /// measure is not cleared, and an empty list changes nothing.
    /// </summary>
    internal void AppendChildren(List<TextNode> list)
    {
        if (list.Count == 0)
        {
            return;
        }

        var existing = _childNodes ??= new List<TextNode>();
        var baseIndex = existing.Count;
        for (var i = 0; i < list.Count; i++)
        {
            var node = list[i];
            node._indexInParent = baseIndex + i;
            node.Parent = this;
            if (_document is not null)
            {
                node.Attach(_document);
            }

            existing.Add(node);
        }

        Invalidate();
    }

    internal void InsertChild(int index, TextNode node)
    {
        var list = _childNodes ??= new List<TextNode>();
        node._indexInParent = index;
        if (_document is not null)
        {
            node.Attach(_document);
        }

        node.SetParent(this);
        list.Insert(index, node);
        // Inserting at index K only invalidates _indexInParent for indices >= K.
        for (var i = index + 1; i < list.Count; i++)
        {
            list[i]._indexInParent = i;
        }

        ClearMeasure();
    }

    internal void RemoveChild(TextNode node)
    {
        if (_childNodes is null)
        {
            return;
        }

        // Use the cached index and fall back to the IndexOf scan only if it is stale.
        var index = node._indexInParent;
        // Example: a stale index 5 in a 3-item list fails the range check and falls back to
        // IndexOf.
        if (index < 0 || index >= _childNodes.Count || !ReferenceEquals(_childNodes[index], node))
        {
            index = _childNodes.IndexOf(node);
        }

        // A node that is not a child is ignored.
        if (index < 0)
        {
            return;
        }

        _childNodes.RemoveAt(index);
        for (var i = index; i < _childNodes.Count; i++)
        {
            _childNodes[i]._indexInParent = i;
        }

        // Shrinks storage when fewer than a quarter of the slots are in use, e.g. 3 items in
        // capacity 16; an emptied list keeps its capacity.
        if (_childNodes.Count > 0 && _childNodes.Count < (_childNodes.Capacity >> 2))
        {
            _childNodes.TrimExcess();
        }

        // The removed node keeps its document reference, so IsAttached reports false for it
        // afterwards.
        node._indexInParent = -1;
        node.SetParent(null);
        Invalidate();
        ClearMeasure();
    }

    internal void RemoveChildAt(int index)
    {
        // An index outside the list also throws ArgumentOutOfRangeException, from the list
        // indexer.
        if (_childNodes is null)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        var node = _childNodes[index];
        _childNodes.RemoveAt(index);
        node._indexInParent = -1;
        node.SetParent(null);
        for (var i = index; i < _childNodes.Count; i++)
        {
            _childNodes[i]._indexInParent = i;
        }

        if (_childNodes.Count > 0 && _childNodes.Count < (_childNodes.Capacity >> 2))
        {
            _childNodes.TrimExcess();
        }

        Invalidate();
        ClearMeasure();
    }

    internal void ClearChildren()
    {
        if (_childNodes is null)
        {
            return;
        }

        // Only the indices are reset; the children's Parent references are not changed here,
        // nothing is invalidated, and the list itself is dropped rather than cleared.
        for (var i = 0; i < _childNodes.Count; i++)
        {
            _childNodes[i]._indexInParent = -1;
        }

        _childNodes = null;
    }

    internal void InvalidateOffsets()
    {
        // With a document, invalidation is document-wide; without one, each node in the subtree
        // resets its own DocumentStart cache.
        if (_document is not null)
        {
            Invalidate();
            return;
        }

        _cachedOffsetVersion = long.MinValue;

        if (_childNodes is null)
        {
            return;
        }

        foreach (var child in _childNodes)
        {
            child.InvalidateOffsets();
        }
    }

    internal void SetSpan(TextLengthInfo range)
    {
        // Only the length is used; the start comes from the tree.
        SetLength(range.Length);
    }

    internal void SetLength(int length)
    {
        // An unchanged length returns early, so no invalidation or measure clearing happens.
        if (Length == length)
        {
            return;
        }

        Length = length;
        Invalidate();
        ClearMeasure();
    }

    internal int GetIndex() => _indexInParent;

    internal int[] GetPath()
    {
        // First counts the depth, then fills the path from the deepest index upward. Example:
        // root, then child 2, then its child 0 gives [2, 0]; the root gives an empty path.
        var depth = 0;
        var walker = this;
        while (walker.Parent is not null)
        {
            depth++;
            walker = walker.Parent;
        }

        if (depth == 0)
        {
            return Array.Empty<int>();
        }

        var path = new int[depth];
        var current = this;
        for (var i = depth - 1; i >= 0; i--)
        {
            path[i] = current._indexInParent;
            current = current.Parent!;
        }

        return path;
    }

    internal TextNode? FindChildAt(
        int offset,
        bool snapToParent = false)
    {
        // Binary search over parent-relative child spans, which are contiguous because each start
        // is the sum of earlier lengths. Example: lengths 3 and 4, offset 3 returns the second
        // child, or the first when snapToParent is set. A zero-length child matches at its start,
        // and an offset past the last end returns null.
        var low = 0;
        var high = Children.Count - 1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            var node = Children[mid];

            if (offset < node.StartOffset)
            {
                high = mid - 1;
            }
            else if (offset > node.EndOffset || (!snapToParent && offset == node.EndOffset && node.Length > 0))
            {
                low = mid + 1;
            }
            else
            {
                return node;
            }
        }

        return null;
    }

    internal void Attach(TextDocument doc)
    {
        // Sets the document on this node and, recursively, on every descendant.
        _document = doc;

        if (_childNodes is null)
        {
            return;
        }

        foreach (var child in _childNodes)
        {
            child.Attach(doc);
        }
    }

    internal void SetParent(TextNode? newParent)
    {
        Parent = newParent;
        Invalidate();
    }

    internal void Invalidate()
    {
        // Detached nodes reset only their DocumentStart cache; StartOffset keeps no cache without
        // a document.
        if (_document is not null)
        {
            _document.InvalidateNodeLengths();
            return;
        }

        _cachedOffsetVersion = long.MinValue;
    }

    internal void Refresh()
    {
        Invalidate();
    }
}
