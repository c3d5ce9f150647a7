namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// The kind of marker drawn before each item of a <see cref="List"/>.
/// </summary>
public enum TextMarkerStyle
{
    /// <summary>No marker.</summary>
    None,
    /// <summary>A filled circle.</summary>
    Disc,
    /// <summary>A hollow circle.</summary>
    Circle,
    /// <summary>A filled square.</summary>
    Square,
    /// <summary>A hollow square.</summary>
    Box,
    /// <summary>Lowercase roman numerals: i., ii., iii.</summary>
    LowerRoman,
    /// <summary>Uppercase roman numerals: I., II., III.</summary>
    UpperRoman,
    /// <summary>Lowercase letters: a., b., c.</summary>
    LowerLatin,
    /// <summary>Uppercase letters: A., B., C.</summary>
    UpperLatin,
    /// <summary>Decimal numbers: 1., 2., 3.</summary>
    Decimal,
}
