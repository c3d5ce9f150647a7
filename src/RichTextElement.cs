using Avalonia.Collections;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.LogicalTree;

namespace Avalonia.Controls.Documents;

/// <summary>
/// Base class of every element of a <see cref="FlowDocument"/>: blocks, inlines, list and table parts.
/// An attached element owns one <see cref="TextNode"/> in its document's tree.
/// </summary>
public abstract class RichTextElement : TextElement, ILogicalChildHost
{
    private TextDocument? _textDocument;
    private TextNode? _attachedNode;

    static RichTextElement()
    {
        PropertyOptionsRegistry.Register(BackgroundProperty, DefaultMetadata.Background);
    }

    /// <summary>
    /// Gets the document this element is attached to, or null while it is not in one.
    /// </summary>
    public TextDocument? TextDocument => IsAttachedToDocument ? _textDocument : null;

    /// <summary>
    /// Gets whether the element is part of a document's content.
    /// </summary>
    public bool IsAttachedToDocument => _textDocument != null && _attachedNode is { IsAttached: true };

    /// <summary>
    /// Gets the position at the start of the element's content, or null while it is detached.
    /// The document element's is the document's own, on the innermost node there, as the view places it.
    /// </summary>
    public TextPointer? ContentStart =>
        !IsAttachedToDocument ? null
        : _attachedNode!.IsRoot ? _textDocument!.ContentStart
        : new TextPointer(_textDocument!, _attachedNode.DocumentStart, LogicalDirection.Forward, _attachedNode);

    /// <summary>
    /// Gets the position at the end of the element's content, or null while it is detached.
    /// </summary>
    public TextPointer? ContentEnd =>
        !IsAttachedToDocument ? null
        : _attachedNode!.IsRoot ? _textDocument!.ContentEnd
        : new TextPointer(_textDocument!, _attachedNode.DocumentEnd, LogicalDirection.Backward, _attachedNode);

    /// <summary>
    /// Gets the range of the element's content, or null while it is detached.
    /// </summary>
    public TextRange? ContentRange => ContentStart is { } start ? new TextRange(start, ContentEnd!) : null;

    internal TextNode? AttachedNode => _attachedNode;

    /// <summary>
    /// The element's logical children, open to the collections and nodes that place children in them.
    /// </summary>
    internal new IAvaloniaList<ILogical> LogicalChildren => base.LogicalChildren;

    IAvaloniaList<ILogical> ILogicalChildHost.LogicalChildren => base.LogicalChildren;

    /// <summary>
    /// Binds the element to its node, lets it put its own text in, then attaches the children that
    /// were added while it was detached.
    /// </summary>
    internal void Attach(TextDocument document, TextNode node)
    {
        _textDocument = document;
        _attachedNode = node;
        node.SetOwner(this);
        OnAttached(document);
        MaterializePendingChildren();
    }

    /// <summary>
    /// Takes the element and its subtree out of the document: children first, so each leaf captures
    /// the text it deletes and gets it back when it is attached again.
    /// </summary>
    internal void Detach()
    {
        if (_attachedNode is { } node)
        {
            foreach (var child in node.Children)
            {
                var childElement = child.Owner as RichTextElement ?? child.CreateElement();
                childElement?.Detach();
            }
        }

        OnDetaching();
        _textDocument = null;
        _attachedNode = null;
    }

    /// <summary>
    /// Copies the formatting set locally on this element to <paramref name="target"/>, leaving what is
    /// unset free to inherit.
    /// </summary>
    internal virtual void CopyInheritedPropertiesTo(RichTextElement target)
    {
        CopyIfSet(target, BackgroundProperty);
        CopyIfSet(target, ForegroundProperty);
        CopyIfSet(target, FontFamilyProperty);
        CopyIfSet(target, FontSizeProperty);
        CopyIfSet(target, FontStyleProperty);
        CopyIfSet(target, FontWeightProperty);
        CopyIfSet(target, FontStretchProperty);
        CopyIfSet(target, FontFeaturesProperty);
        CopyIfSet(target, LetterSpacingProperty);
    }

    private void CopyIfSet(RichTextElement target, AvaloniaProperty property)
    {
        if (IsSet(property))
            target.SetValue(property, GetValue(property));
    }

    /// <summary>
    /// The number of characters the element will hold once attached: a leaf's own text, a container's
    /// children summed.
    /// </summary>
    internal virtual int GetDetachedLength() => 0;

    /// <summary>
    /// Attaches the children added while the element was detached, in order.
    /// </summary>
    protected virtual void MaterializePendingChildren()
    {
    }

    /// <summary>
    /// Called once the element has its node; leaves insert their text here.
    /// </summary>
    internal virtual void OnAttached(TextDocument document)
    {
    }

    /// <summary>
    /// Called before the element leaves its document; leaves capture and delete their text here.
    /// </summary>
    internal virtual void OnDetaching()
    {
    }

    /// <summary>
    /// Tells the document a property changed, so a view can refresh what shows it. Changes that are not
    /// border, background or spacing also mean the content must be laid out again.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (_textDocument is not { IsReloading: false } document || _attachedNode is not { } node || !IsAttachedToDocument)
            return;

        document.RaiseNodePropertyChanged(node, change);
        if (!PropertyOptionsRegistry.IsRenderThemeProperty(change.Property, out var kind) || kind == DefaultMetadata.Inherits)
            document.RaiseNodeInvalidated(node);
    }
}
