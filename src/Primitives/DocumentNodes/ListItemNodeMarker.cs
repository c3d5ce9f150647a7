using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Control that paints a list item's marker. It is not hit-test
/// visible. The owning <see cref="ListItemNode"/> positions the
/// marker by calling <see cref="Avalonia.Layout.Layoutable.Arrange"/>
/// directly in its own <see cref="ListItemNode.ArrangeContent"/>.
/// </summary>
internal class ListItemNodeMarker : Avalonia.Controls.Control
{
    private TextLayout? _layout;

    public ListItemNodeMarker()
    {
        IsHitTestVisible = false;
    }

    /// <summary>
    /// True when a marker layout has been built.
    /// </summary>
    internal bool HasLayout => _layout is not null;

    /// <summary>
    /// Replaces the marker layout, disposing the previous one, and
    /// invalidates measure.
    /// </summary>
    internal void SetLayout(TextLayout? layout)
    {
        // Setting the same layout again must not dispose it, because it is still in use.
        if (_layout == layout)
            return;
        // The previous layout is disposed here, so callers must not keep using a layout they have
        // replaced.
        _layout?.Dispose();
        _layout = layout;
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (_layout is null)
            return default;
        // The marker's desired size is its text layout's full width and height, with no padding.
        return new Size(_layout.Width, _layout.Height);
    }

    /// <inheritdoc />
    public override void Render(DrawingContext context)
    {
        if (_layout is null)
            return;
        // The owning ListItemNode positions us via Arrange; we paint
        // at our own (0, 0) origin.
        _layout.Draw(context, default);
    }
}
