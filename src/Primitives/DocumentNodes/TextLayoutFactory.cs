using System;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.Media.TextFormatting;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Creates the text sources paragraphs are laid out from.
/// </summary>
internal static class TextLayoutFactory
{
    /// <summary>
    /// Creates a text source over the inlines under <paramref name="paragraphNode"/>, with
    /// paragraph-local offsets. Hosted controls are handed to <paramref name="addChildControl"/>
    /// and measured against <paramref name="constraint"/>.
    /// </summary>
    public static ITextSource CreateSource(TextDocument document, TextNode paragraphNode, TextRunProperties defaults,
        Size constraint, Action<Control> addChildControl)
    {
        return new ConstrainedTextSource(document, paragraphNode, defaults, addChildControl) { Size = constraint };
    }
}
