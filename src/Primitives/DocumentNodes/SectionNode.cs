using System.Collections.Generic;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Visual node representing a <see cref="Section"/>: its blocks stacked top to bottom.
/// </summary>
internal class SectionNode(Section section) : StackLayoutNode(section)
{
    /// <summary>
    /// Gets the underlying section.
    /// </summary>
    public Section Section => section;

    /// <summary>
    /// An empty section still offers one caret line.
    /// </summary>
    protected override bool EmitsSyntheticLineWhenChildless => true;

    protected override IEnumerable<RichTextElement> GetChildElements() => section.Blocks;
}
