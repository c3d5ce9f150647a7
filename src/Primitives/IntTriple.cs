namespace Avalonia.Controls.Documents.Primitives;

/// <summary>
/// Three integers carried together, such as a top-level edit given as (index, removed count,
/// inserted count).
/// </summary>
internal readonly struct IntTriple
{
    public IntTriple(int firstValue, int secondValue, int thirdValue)
    {
        FirstValue = firstValue;
        SecondValue = secondValue;
        ThirdValue = thirdValue;
    }

    /// <summary>
    /// Gets the first value.
    /// </summary>
    public int FirstValue { get; }

    /// <summary>
    /// Gets the second value.
    /// </summary>
    public int SecondValue { get; }

    /// <summary>
    /// Gets the third value.
    /// </summary>
    public int ThirdValue { get; }
}
