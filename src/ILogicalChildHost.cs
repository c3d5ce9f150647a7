using Avalonia.Collections;
using Avalonia.LogicalTree;

namespace Avalonia.Controls.Documents;

/// <summary>
/// An object whose logical children can be reached from outside, so elements made lazily for a
/// document node can join their parent's logical tree.
/// </summary>
public interface ILogicalChildHost
{
    /// <summary>
    /// Gets the logical children.
    /// </summary>
    IAvaloniaList<ILogical> LogicalChildren { get; }
}
