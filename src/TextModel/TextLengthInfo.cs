namespace Avalonia.Controls.Documents.TextModel;

/// <summary>
/// A node's start offset (relative to its parent) and its length in characters.
/// </summary>
public readonly record struct TextLengthInfo(int Start, int Length)
{
    /// <summary>
    /// Gets an empty span at offset 0.
    /// </summary>
    public static TextLengthInfo Empty => default;
}
