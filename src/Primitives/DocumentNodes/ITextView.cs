using System;
using Avalonia.Controls.Documents.TextModel;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// The view that lays out a document; document nodes use it to map their rectangles into
/// the view's coordinates.
/// </summary>
public interface ITextView
{
    /// <summary>
    /// Gets the text document shown by the view, or <c>null</c> when there is none.
    /// </summary>
    TextDocument? TextDocument { get; }

    /// <summary>
    /// Gets a value indicating whether the last layout pass is still current.
    /// </summary>
    bool IsLayoutValid { get; }

    /// <summary>
    /// Raised after the view completed a layout pass.
    /// </summary>
    event EventHandler LayoutUpdated;
}
