namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// The dash pattern of one side of a print-margin border.
/// </summary>
public enum BorderLineStyle
{
    /// <summary>A continuous line.</summary>
    Solid,
    /// <summary>A dotted line.</summary>
    Dotted,
    /// <summary>A dashed line.</summary>
    Dashed,
    /// <summary>Alternating dashes and dots.</summary>
    DashDot,
    /// <summary>A dash followed by two dots.</summary>
    DashDotDot,
}
