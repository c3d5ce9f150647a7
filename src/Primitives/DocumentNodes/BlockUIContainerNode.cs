using System.Collections.Generic;
using Avalonia.VisualTree;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Visual node representing a <see cref="BlockUIContainer"/>: it hosts the container's child
/// control as its visual child and lays it out in its content box.
/// </summary>
internal class BlockUIContainerNode(BlockUIContainer container) : DocumentNode(container)
{
    private Control? _hosted;

    /// <summary>
    /// Gets the underlying container.
    /// </summary>
    public BlockUIContainer Container => container;

    protected override void OnTextNodeChanged()
    {
        SyncHostedChild();
        base.OnTextNodeChanged();
    }

    internal override void RefreshLayout()
    {
        // The container's child may have been replaced.
        SyncHostedChild();
        base.RefreshLayout();
    }

    protected override Size MeasureContent(Size contentSize)
    {
        SyncHostedChild();
        if (_hosted is null)
            return default;
        _hosted.Measure(contentSize);
        return _hosted.DesiredSize;
    }

    protected override void ArrangeContent(Rect contentRect)
    {
        // The child's own alignment places it within the content box.
        _hosted?.Arrange(contentRect);
    }

    /// <summary>
    /// The control has no text positions of its own: the left half maps to the container's start
    /// and the right half to its end.
    /// </summary>
    internal override TextPointer? HitTestPosition(Point point)
    {
        return point.X < Bounds.Width * 0.5 ? ContentStart : ContentEnd;
    }

    public override TextLineInfo? GetLineFromPosition(TextPointer position)
    {
        return ContentContainsPosition(position) ? CreateLineInfo() : null;
    }

    public override IEnumerable<TextLineInfo> GetLines()
    {
        if (CreateLineInfo() is { } line)
            yield return line;
    }

    /// <summary>
    /// The whole container is one line, so caret navigation can step over it.
    /// </summary>
    private TextLineInfo? CreateLineInfo()
    {
        if (TextNode is null)
            return null;
        var start = TextNode.DocumentStart;
        var bounds = new Rect(Bounds.Size);
        if (TextView is Visual view && this.TransformToVisual(view) is { } matrix)
            bounds = bounds.TransformToAABB(matrix);
        return new TextLineInfo(
            new StaticTextPointer(start, LogicalDirection.Forward),
            new StaticTextPointer(start + TextNode.Length, LogicalDirection.Forward),
            bounds,
            bounds.Height,
            isLastLineInParagraph: true,
            node: this);
    }

    /// <summary>
    /// Hosts the container's current child while the node is bound to a text node, and lets it
    /// go once the node is recycled, so a node realized later for the same container can host it.
    /// </summary>
    private void SyncHostedChild()
    {
        var wanted = TextNode is null ? null : container.Child;
        if (ReferenceEquals(wanted, _hosted))
            return;

        if (_hosted is not null)
            VisualChildren.Remove(_hosted);
        _hosted = null;

        if (wanted is null)
            return;

        // A node dropped from its parent without being recycled may still hold the control.
        if (wanted.GetVisualParent() is BlockUIContainerNode previous)
        {
            previous.VisualChildren.Remove(wanted);
            previous._hosted = null;
        }

        if (wanted.GetVisualParent() is null)
        {
            VisualChildren.Add(wanted);
            _hosted = wanted;
        }

        InvalidateMeasure();
    }
}
