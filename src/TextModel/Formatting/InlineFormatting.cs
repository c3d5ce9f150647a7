using System.ComponentModel;

namespace Avalonia.Controls.Documents.TextModel.Formatting;

/// <summary>
/// Contains properties that describe the appearance of an inline element.
/// </summary>
/// <remarks>
/// The kind of an inline (bold, italic, underline...) already carries its styling, so no
/// property is stored here yet.
/// </remarks>
[ImmutableObject(true)]
public readonly record struct InlineFormatting
{
    /// <summary>
    /// Gets the default inline formatting.
    /// </summary>
    public static InlineFormatting Default => default;
}
