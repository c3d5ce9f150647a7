using System.ComponentModel;

namespace Avalonia.Controls.Documents.TextModel.Formatting;

/// <summary>
/// Contains properties shared by every text element, block or inline.
/// </summary>
[ImmutableObject(true)]
public readonly record struct TextElementFormatting
{
    /// <summary>
    /// Gets the colour of the background brush as a 32-bit ARGB value.
    /// This property can be <see langword="null"/> if it's not set by the element.
    /// </summary>
    public uint? BackgroundArgb { get; init; }
}
