using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Avalonia.Collections;
using Avalonia.Controls.Documents.TextModel;

namespace Avalonia.Controls.Documents;

/// <summary>
/// The children of a document element. Adding to the collection of an attached element attaches the
/// child at once (its node and text join the document); children added while the owner is detached wait
/// until the owner attaches.
/// </summary>
public class RichTextElementCollection<T> : AvaloniaList<T> where T : RichTextElement
{
    private readonly AvaloniaObject _owner;
    private bool _adopting;

    public RichTextElementCollection(AvaloniaObject owner)
    {
        _owner = owner;
        ResetBehavior = ResetBehavior.Remove;
        Validate = item =>
        {
            if (!_adopting)
                ValidateChild(item);
        };
        CollectionChanged += OnCollectionChanged;
        Adopt();
    }

    /// <summary>
    /// Gets the element the collection belongs to.
    /// </summary>
    public AvaloniaObject Owner => _owner;

    private RichTextElement? OwnerElement => _owner as RichTextElement;

    /// <summary>
    /// Throws when <paramref name="item"/> may not be added.
    /// </summary>
    protected virtual void ValidateChild(T item)
    {
        if (item == null)
            throw new ArgumentNullException(nameof(item));

        if (OwnerElement is { } element)
            NestingRules.ValidateChild(element, item, true, true);
    }

    /// <summary>
    /// Sums the lengths the items will have once attached.
    /// </summary>
    internal int ComputeLength()
    {
        var length = 0;
        foreach (var item in this)
            length += item.GetDetachedLength();
        return length;
    }

    /// <summary>
    /// Attaches the items added while the owner was detached, now that it is attached; for an owner
    /// made from a loaded node, takes the elements of the node's children instead.
    /// </summary>
    internal void AttachPendingItems()
    {
        if (Count == 0)
        {
            Adopt();
            return;
        }

        for (var i = 0; i < Count; i++)
        {
            if (!this[i].IsAttachedToDocument)
                AttachItem(this[i], i);
        }
    }

    /// <summary>
    /// Fills the collection of an owner made lazily from a loaded node with the elements of the node's
    /// children, made on the way, without touching the document.
    /// </summary>
    private void Adopt()
    {
        if (Count > 0 || OwnerElement is not { AttachedNode: { HasChildren: true } node })
            return;

        var items = new List<T>(node.Children.Count);
        foreach (var child in node.Children)
        {
            if ((child.Owner ?? child.CreateElement()) is T element)
                items.Add(element);
        }

        _adopting = true;
        try
        {
            AddRange(items);
        }
        finally
        {
            _adopting = false;
        }
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                AddItems(e.NewItems!, e.NewStartingIndex);
                break;
            case NotifyCollectionChangedAction.Remove:
                RemoveItems(e.OldItems!, e.OldStartingIndex);
                break;
            case NotifyCollectionChangedAction.Replace:
                RemoveItems(e.OldItems!, e.OldStartingIndex);
                AddItems(e.NewItems!, e.NewStartingIndex);
                break;
            case NotifyCollectionChangedAction.Move:
                RemoveItems(e.OldItems!, e.OldStartingIndex);
                AddItems(e.NewItems!, e.NewStartingIndex);
                break;
        }
    }

    private void AddItems(IList items, int index)
    {
        for (var i = 0; i < items.Count; i++)
        {
            var item = (T)items[i]!;
            var owner = OwnerElement;
            if (owner != null && item.Parent == null)
                owner.LogicalChildren.Add(item);
            if (!_adopting && owner is { IsAttachedToDocument: true })
                AttachItem(item, index + i);
        }
    }

    private void AttachItem(T item, int index)
    {
        var owner = OwnerElement!;
        var document = owner.TextDocument!;
        var ownerNode = owner.AttachedNode!;
        var node = TextNodeFactory.CreateElementNode(item, TextLengthInfo.Empty);
        ownerNode.InsertChild(Math.Min(index, ownerNode.Children.Count), node);
        document.InvalidateNodeLengths();

        // The view learns of a new top-level line before its text arrives, so the slots it keeps per
        // line are shifted first.
        (owner as FlowDocument)?.RaiseChildIndexChanged(node.GetIndex(), 0, 1);

        item.Attach(document, node);
        document.RaiseNodeInvalidated(ownerNode);
    }

    private void RemoveItems(IList items, int index)
    {
        foreach (T item in items)
        {
            if (OwnerElement is { } owner)
                owner.LogicalChildren.Remove(item);

            if (item.AttachedNode is not { Parent: { } parentNode } node || item.TextDocument is not { } document)
                continue;

            var nodeIndex = node.GetIndex();
            item.Detach();
            // Text no leaf captured (a line break, an inline control's placeholder) leaves with the node.
            if (node.Length > 0)
                document.DeleteContent(node.DocumentStart, node.Length);
            parentNode.RemoveChild(node);
            (_owner as FlowDocument)?.RaiseChildIndexChanged(nodeIndex, 1, 0);
            document.RaiseNodeInvalidated(parentNode);
        }
    }
}
