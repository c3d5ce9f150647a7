using Avalonia.Metadata;

namespace Avalonia.Controls.Documents;

/// <summary>
/// A block that groups other blocks, for example under one border or background.
/// </summary>
public class Section : Block
{
    private BlockCollection? _blocks;

    /// <summary>
    /// Gets the blocks of the section.
    /// </summary>
    [Content]
    public BlockCollection Blocks => _blocks ??= new BlockCollection(this);

    internal override int GetDetachedLength() => _blocks?.ComputeLength() ?? 0;

    protected override void MaterializePendingChildren() => Blocks.AttachPendingItems();
}
