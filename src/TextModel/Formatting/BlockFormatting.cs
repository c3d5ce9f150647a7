using System.ComponentModel;

namespace Avalonia.Controls.Documents.TextModel.Formatting;

/// <summary>
/// Contains properties that describe the box of a block container: its border and padding.
/// </summary>
[ImmutableObject(true)]
public readonly record struct BlockFormatting
{
    /// <summary>
    /// Gets the default block formatting, which sets nothing.
    /// </summary>
    public static BlockFormatting Default => default;

    /// <summary>
    /// Gets the border thickness.
    /// This property can be <see langword="null"/> if it's not set by the block container.
    /// </summary>
    public Thickness? BorderThickness { get; init; }

    /// <summary>
    /// Gets the colour of the border brush as a 32-bit ARGB value.
    /// This property can be <see langword="null"/> if it's not set by the block container.
    /// </summary>
    public uint? BorderBrushArgb { get; init; }

    /// <summary>
    /// Gets the padding inside the border.
    /// This property can be <see langword="null"/> if it's not set by the block container.
    /// </summary>
    public Thickness? Padding { get; init; }
}
