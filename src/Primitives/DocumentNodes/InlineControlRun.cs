using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// A text run that reserves room in a line for a control hosted by a
/// <see cref="RichInlineUIContainer"/>. It stands for the container's one replacement character.
/// </summary>
internal class InlineControlRun : DrawableTextRun
{
    private readonly TextRunProperties? _properties;
    private readonly int _length;

    /// <summary>
    /// Initializes a run for <paramref name="host"/>, which must already be measured; a
    /// container without a child takes no room.
    /// </summary>
    public InlineControlRun(Control? host, TextRunProperties? properties, int length)
    {
        Host = host;
        _properties = properties;
        _length = length;
    }

    /// <summary>
    /// Gets the hosted control, or <c>null</c> when the container has no child.
    /// </summary>
    public Control? Host { get; }

    /// <inheritdoc />
    public override int Length => _length;

    /// <inheritdoc />
    public override TextRunProperties? Properties => _properties;

    /// <summary>
    /// The control's desired size, so the line makes room for it.
    /// </summary>
    public override Size Size => Host?.DesiredSize ?? default;

    /// <summary>
    /// The control sits on the baseline: its bottom edge is the run's baseline.
    /// </summary>
    public override double Baseline => Size.Height;

    /// <summary>
    /// The hosted control is a visual child of the paragraph node and paints itself where the
    /// node arranges it, so the run has nothing of its own to draw.
    /// </summary>
    public override void Draw(DrawingContext drawingContext, Point origin)
    {
    }
}
