namespace Avalonia.Controls.Documents.TextModel.Formatting;

/// <summary>
/// Contains table formatting properties.
/// </summary>
public readonly record struct TableFormatting
{
    /// <summary>
    /// Gets the column descriptions.
    /// </summary>
    public TableColumnWidth[]? Columns { get; init; }

    /// <summary>
    /// Gets the default table formatting.
    /// </summary>
    public static TableFormatting Default { get; }
}
