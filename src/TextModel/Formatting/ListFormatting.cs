using System.ComponentModel;
using Avalonia.Controls.Documents.Primitives.DocumentNodes;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.TextModel.Formatting;

/// <summary>
/// Contains properties that describe the appearance of the list.
/// </summary>
[ImmutableObject(true)]
public readonly record struct ListFormatting
{
    /// <summary>
    /// Gets the default list formatting.
    /// </summary>
    public static ListFormatting Default => default;

    /// <summary>
    /// Gets the displayed marker style.
    /// This property can be <see langword="null"/> if it's not set by the list container.
    /// </summary>
    public TextMarkerStyle? MarkerStyle { get; init; }

    /// <summary>
    /// Gets the start index of this list. This value is 1-based.
    /// This property can be <see langword="null"/> if it's not set by the list container.
    /// </summary>
    public int? StartIndex { get; init; }
}
