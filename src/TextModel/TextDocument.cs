using System;
using System.Collections.Generic;
using Avalonia.Controls.Documents.Serialization.Snapshot;

namespace Avalonia.Controls.Documents.TextModel;

/// <summary>
/// The content of a <see cref="FlowDocument"/>: one text buffer and a tree of <see cref="TextNode"/>s,
/// one per element, whose lengths add up to the text each subtree holds.
/// </summary>
public partial class TextDocument
{
    private readonly TextNode _root;
    private readonly TextBuffer _text = new();
    private long _version;

    internal TextDocument(TextNode root)
    {
        _root = root;
        root.Attach(this);
    }

    internal TextNode RootNode => _root;

    /// <summary>
    /// Bumped by every length or structure change; node offset caches are keyed on it.
    /// </summary>
    internal long Version => _version;

    /// <summary>
    /// Set while elements are made for nodes that already hold their text (a loaded snapshot), so that
    /// attaching them inserts no text and raises no change.
    /// </summary>
    internal bool IsReloading { get; set; }

    internal TextBuffer RawTextContent => _text;

    /// <summary>
    /// Raised when a property of an attached element changes.
    /// </summary>
    internal event Action<TextNode, AvaloniaPropertyChangedEventArgs>? NodePropertyChanged;

    /// <summary>
    /// Raised when the text or the children inside a node change.
    /// </summary>
    internal event Action<TextNode>? NodeInvalidated;

    /// <summary>
    /// Gets the number of characters in the document.
    /// </summary>
    public int Length => _root.Length;

    /// <summary>
    /// Gets the position before all content, belonging to the first content.
    /// </summary>
    public TextPointer ContentStart => CreatePointer(0, LogicalDirection.Forward, null);

    /// <summary>
    /// Gets the position after all content, belonging to the last content.
    /// </summary>
    public TextPointer ContentEnd => CreatePointer(Length, LogicalDirection.Backward, null);

    /// <summary>
    /// Gets whether the page width was set on the document rather than taken from the view.
    /// </summary>
    public bool IsPageWidthFixed { get; private set; }

    /// <summary>
    /// Gets whether the page height was set on the document rather than taken from the view.
    /// </summary>
    public bool IsPageHeightFixed { get; private set; }

    /// <summary>
    /// Gets or sets the page width: the fixed one, or what the showing view offers.
    /// </summary>
    public double? PageWidth { get; set; }

    /// <summary>
    /// Gets or sets the page height: the fixed one, or what the showing view offers.
    /// </summary>
    public double? PageHeight { get; set; }

    internal void SetFixedPageSize(double width, double height)
    {
        IsPageWidthFixed = !double.IsNaN(width);
        IsPageHeightFixed = !double.IsNaN(height);
        if (IsPageWidthFixed)
            PageWidth = width;
        if (IsPageHeightFixed)
            PageHeight = height;
    }

    internal void InvalidateNodeLengths() => _version++;

    internal void RaiseNodePropertyChanged(TextNode node, AvaloniaPropertyChangedEventArgs e) =>
        NodePropertyChanged?.Invoke(node, e);

    internal void RaiseNodeInvalidated(TextNode node) => NodeInvalidated?.Invoke(node);

    /// <summary>
    /// Attaches an element to its node; the root element makes the document's root.
    /// </summary>
    internal void AppendNode(TextNode node, RichTextElement element)
    {
        if (!ReferenceEquals(node, _root))
            _root.AppendChild(node);
        element.Attach(this, node);
    }

    /// <summary>
    /// Gets <paramref name="count"/> characters from <paramref name="offset"/>.
    /// </summary>
    public string GetText(int offset, int count)
    {
        if (offset < 0 || count < 0 || offset + count > Length)
            throw new ArgumentOutOfRangeException(nameof(offset), $"The range {offset}+{count} is outside the document of length {Length}.");
        return _text.GetText(offset, count);
    }

    /// <summary>
    /// Appends text to a leaf's node, as its element attaches. While reloading the text is already there.
    /// </summary>
    internal void InsertText(TextNode node, ReadOnlyMemory<char> text)
    {
        if (IsReloading || text.Length == 0)
            return;
        InsertAt(node, node.Length, text);
        RaiseNodeInvalidated(node);
    }

    /// <summary>
    /// Puts text captured by <see cref="TextBuffer.Capture"/> back into a node.
    /// </summary>
    internal void UndoDelete(TextNode node, DetachedRange range) => InsertText(node, range.ToString().AsMemory());

    /// <summary>
    /// Replaces <paramref name="count"/> characters from <paramref name="offset"/> with <paramref name="text"/>.
    /// The new text goes to the first leaf the replaced range touched, or, for a bare insertion, to an
    /// empty leaf at the offset before one that starts or ends there.
    /// </summary>
    public void ReplaceText(int offset, int count, ReadOnlyMemory<char> text)
    {
        CheckRange(offset, count);
        var target = count > 0 ? FindFirstLeaf(_root, 0, offset, offset + count) : FindInsertionLeaf(offset);
        if (count > 0)
            DeleteContent(offset, count);
        if (text.Length > 0)
        {
            InsertAt(target, offset - target.DocumentStart, text);
            (target.Owner as RichRun)?.NotifyTextChanged();
            RaiseNodeInvalidated(target);
        }
    }

    /// <summary>
    /// Deletes <paramref name="count"/> characters from <paramref name="offset"/>; the elements stay, with
    /// less text.
    /// </summary>
    public void DeleteContent(int offset, int count)
    {
        CheckRange(offset, count);
        if (count == 0)
            return;

        _text.Remove(offset, count);
        var changed = new List<TextNode>();
        Shrink(_root, 0, offset, offset + count, changed);
        foreach (var leaf in changed)
        {
            (leaf.Owner as RichRun)?.NotifyTextChanged();
            RaiseNodeInvalidated(leaf);
        }
    }

    private void CheckRange(int offset, int count)
    {
        if (offset < 0 || count < 0 || offset + count > Length)
            throw new ArgumentOutOfRangeException(nameof(offset), $"The range {offset}+{count} is outside the document of length {Length}.");
    }

    private void InsertAt(TextNode node, int localOffset, ReadOnlyMemory<char> text)
    {
        _text.Append(node.DocumentStart + localOffset, text);
        for (var n = node; n != null; n = n.Parent)
            n.SetLength(n.Length + text.Length);
    }

    /// <summary>
    /// Takes the part of [start, end) that lies in <paramref name="node"/> off it and its subtree;
    /// returns how much it took.
    /// </summary>
    private static int Shrink(TextNode node, int nodeStart, int start, int end, List<TextNode> changed)
    {
        var nodeEnd = nodeStart + node.Length;
        if (nodeEnd <= start || nodeStart >= end || node.Length == 0)
            return 0;

        int removed;
        if (node.IsLeaf)
        {
            removed = Math.Min(nodeEnd, end) - Math.Max(nodeStart, start);
            changed.Add(node);
        }
        else
        {
            removed = 0;
            var childStart = nodeStart;
            var children = node.Children;
            for (var i = 0; i < children.Count && childStart < end; i++)
            {
                var child = children[i];
                var length = child.Length;
                removed += Shrink(child, childStart, start, end, changed);
                childStart += length;
            }
        }

        node.SetLength(node.Length - removed);
        return removed;
    }

    private static TextNode FindFirstLeaf(TextNode node, int nodeStart, int start, int end)
    {
        var childStart = nodeStart;
        foreach (var child in node.Children)
        {
            var childEnd = childStart + child.Length;
            if (childEnd > start && childStart < end && child.Length > 0)
                return FindFirstLeaf(child, childStart, start, end);
            childStart = childEnd;
        }

        return node;
    }

    private TextNode FindInsertionLeaf(int offset)
    {
        var node = _root;
        var nodeStart = 0;
        while (!node.IsLeaf)
        {
            TextNode? empty = null, containing = null, ending = null;
            int emptyStart = 0, containingStart = 0, endingStart = 0;
            var start = nodeStart;
            foreach (var child in node.Children)
            {
                if (start > offset)
                    break;
                var end = start + child.Length;
                if (child.Length == 0 && start == offset && empty == null)
                    (empty, emptyStart) = (child, start);
                else if (start <= offset && offset < end && containing == null)
                    (containing, containingStart) = (child, start);
                else if (end == offset && child.Length > 0)
                    (ending, endingStart) = (child, start);
                start = end;
            }

            if (empty != null)
                (node, nodeStart) = (empty, emptyStart);
            else if (containing != null)
                (node, nodeStart) = (containing, containingStart);
            else if (ending != null)
                (node, nodeStart) = (ending, endingStart);
            else
                break;
        }

        return node;
    }

    /// <summary>
    /// Replaces the whole content with loaded text and already built nodes, each holding its snapshot
    /// node as pending; the elements that were there are dropped.
    /// </summary>
    internal void LoadContent(string text, List<TextNode> topLevelNodes)
    {
        while (_root.HasChildren)
            _root.RemoveChildAt(_root.Children.Count - 1);
        _text.Remove(0, _text.Length);
        _text.Append(0, text.AsMemory());
        _root.AppendChildren(topLevelNodes);
        var length = 0;
        foreach (var node in topLevelNodes)
            length += node.Length;
        _root.SetLength(length);
        InvalidateNodeLengths();
    }

    #region Positions

    /// <summary>
    /// Creates a position at <paramref name="offset"/> belonging to the innermost node of
    /// <paramref name="scope"/> (the whole document when null) on the side <paramref name="direction"/> names.
    /// </summary>
    internal TextPointer CreatePointer(int offset, LogicalDirection direction, TextNode? scope)
    {
        offset = Math.Clamp(offset, 0, Length);
        var node = FindInnermost(scope ?? _root, offset, direction);
        return new TextPointer(this, offset, direction, node);
    }

    /// <summary>
    /// Gets the position at <paramref name="offset"/> that belongs to the innermost node there.
    /// </summary>
    public TextPointer? GetTextPositionFromOffset(int offset, LogicalDirection direction)
    {
        if (offset < 0 || offset > Length)
            return null;
        return CreatePointer(offset, direction, null);
    }

    /// <summary>
    /// Gets the innermost node of <paramref name="scopeNode"/> holding the character at <paramref name="offset"/>.
    /// </summary>
    internal TextNode? GetInnermostNodeAtOffset(TextNode scopeNode, int offset)
    {
        var start = scopeNode.DocumentStart;
        if (offset < start || offset > start + scopeNode.Length)
            return null;
        return FindInnermost(scopeNode, offset, LogicalDirection.Forward);
    }

    /// <summary>
    /// Gets the nearest block (or the root) at or above <paramref name="node"/>: the scope a position
    /// found inside it stays in.
    /// </summary>
    internal static TextNode? GetInnermostScopeAt(TextNode node)
    {
        for (TextNode? n = node; n != null; n = n.Parent)
        {
            if (n.IsRoot || n.Kind.IsBlock)
                return n;
        }

        return null;
    }

    /// <summary>
    /// Gets the node a position belongs to.
    /// </summary>
    internal TextNode? GetNodeAtPosition(TextPointer p) => p.Node;

    /// <summary>
    /// Gets the position at the end of <paramref name="node"/>, leaning into it.
    /// </summary>
    internal TextPointer CreatePositionAtNode(TextNode node) =>
        new(this, node.DocumentStart + node.Length, LogicalDirection.Backward, node);

    /// <summary>
    /// Gets the start of the first caret block (a block with no blocks inside, empty or not) at or after
    /// <paramref name="p"/>.
    /// </summary>
    public TextPointer? FindFirstContextPosition(TextPointer p)
    {
        foreach (var block in EnumerateCaretBlocks())
        {
            if (block.DocumentStart >= p.Offset)
                return new TextPointer(this, block.DocumentStart, LogicalDirection.Forward, block);
        }

        return null;
    }

    /// <summary>
    /// Gets the end of the last caret block at or before <paramref name="p"/>.
    /// </summary>
    public TextPointer? FindLastContextPosition(TextPointer p)
    {
        TextNode? last = null;
        foreach (var block in EnumerateCaretBlocks())
        {
            if (block.DocumentStart + block.Length > p.Offset)
                break;
            last = block;
        }

        return last is null ? null : CreatePositionAtNode(last);
    }

    /// <summary>
    /// Gets the start of the caret block after the one holding <paramref name="p"/>; steps from block
    /// edge to block edge, so empty blocks sharing an offset are each reached.
    /// </summary>
    public TextPointer? GetNextContextPosition(TextPointer p)
    {
        var current = GetCaretBlock(p.Node);
        if (current is null)
            return FindFirstContextPosition(p);

        for (TextNode? node = current; node != null && !node.IsRoot; node = node.Parent)
        {
            for (var sibling = node.NextSibling; sibling != null; sibling = sibling.NextSibling)
            {
                if (FirstCaretBlockIn(sibling) is { } next)
                    return new TextPointer(this, next.DocumentStart, LogicalDirection.Forward, next);
            }
        }

        return null;
    }

    /// <summary>
    /// Gets the end of the caret block before the one holding <paramref name="p"/>.
    /// </summary>
    public TextPointer? GetPreviousContextPosition(TextPointer p)
    {
        var current = GetCaretBlock(p.Node);
        if (current is null)
            return FindLastContextPosition(p);

        for (TextNode? node = current; node != null && !node.IsRoot; node = node.Parent)
        {
            for (var sibling = node.PreviousSibling; sibling != null; sibling = sibling.PreviousSibling)
            {
                if (LastCaretBlockIn(sibling) is { } previous)
                    return CreatePositionAtNode(previous);
            }
        }

        return null;
    }

    private static TextNode? FirstCaretBlockIn(TextNode node)
    {
        if (!node.Kind.IsBlock)
            return null;
        foreach (var child in node.Children)
        {
            if (FirstCaretBlockIn(child) is { } found)
                return found;
        }

        return HasBlockChildren(node) ? null : node;
    }

    private static TextNode? LastCaretBlockIn(TextNode node)
    {
        if (!node.Kind.IsBlock)
            return null;
        for (var i = node.Children.Count - 1; i >= 0; i--)
        {
            if (LastCaretBlockIn(node.Children[i]) is { } found)
                return found;
        }

        return HasBlockChildren(node) ? null : node;
    }

    /// <summary>
    /// The caret block at or above <paramref name="node"/>, or null outside any (the root).
    /// </summary>
    private static TextNode? GetCaretBlock(TextNode node)
    {
        for (TextNode? n = node; n != null && !n.IsRoot; n = n.Parent)
        {
            if (n.Kind.IsBlock && !HasBlockChildren(n))
                return n;
        }

        return null;
    }

    private static bool HasBlockChildren(TextNode node)
    {
        foreach (var child in node.Children)
        {
            if (child.Kind.IsBlock)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The blocks a caret can stand in, in document order.
    /// </summary>
    private IEnumerable<TextNode> EnumerateCaretBlocks()
    {
        var stack = new Stack<TextNode>();
        for (var i = _root.Children.Count - 1; i >= 0; i--)
            stack.Push(_root.Children[i]);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (!node.Kind.IsBlock)
                continue;
            if (!HasBlockChildren(node))
            {
                yield return node;
                continue;
            }

            for (var i = node.Children.Count - 1; i >= 0; i--)
                stack.Push(node.Children[i]);
        }
    }

    /// <summary>
    /// Walks down from <paramref name="scope"/> to the innermost node at <paramref name="offset"/>: going
    /// forward, a child that holds the next character, else an empty child at the offset; going
    /// backward, a child that holds the previous character, else the last empty child there.
    /// </summary>
    private static TextNode FindInnermost(TextNode scope, int offset, LogicalDirection direction)
    {
        var node = scope;
        var nodeStart = scope.DocumentStart;
        while (node.HasChildren)
        {
            TextNode? found = null, empty = null;
            var foundStart = 0;
            var emptyStart = 0;
            var childStart = nodeStart;
            foreach (var child in node.Children)
            {
                if (childStart > offset)
                    break;
                var childEnd = childStart + child.Length;
                if (child.Length == 0)
                {
                    if (childStart == offset && (empty == null || direction == LogicalDirection.Backward))
                    {
                        empty = child;
                        emptyStart = childStart;
                    }
                }
                else if (direction == LogicalDirection.Forward ? childStart <= offset && offset < childEnd : childStart < offset && offset <= childEnd)
                {
                    found = child;
                    foundStart = childStart;
                    break;
                }

                childStart = childEnd;
            }

            if (found == null && empty == null)
                break;
            // Going forward an empty child before the content at the offset comes first; going
            // backward the content that ends at the offset does.
            var takeEmpty = found == null || (direction == LogicalDirection.Forward && empty != null);
            node = takeEmpty ? empty! : found!;
            nodeStart = takeEmpty ? emptyStart : foundStart;
        }

        return node;
    }

    #endregion

    /// <summary>
    /// Makes a new element of the kind a loaded node has, for <see cref="TextNode.CreateElement"/>.
    /// </summary>
    internal static RichTextElement? CreateRichTextElementForNode(TextDocumentNodeKind kind) =>
        TextDocumentNodeKind.CreateElement(kind);
}
