using Avalonia.Layout;

namespace Avalonia.Controls.Documents;

/// <summary>
/// Associates <see cref="TableCell" />s with one column in a <see cref="Table" />.
/// </summary>
public class TableColumn : StyledElement
{
    /// <summary>
    /// Gets or sets the width of the column associated with a <see cref="TableColumn" />.
    /// </summary>
    public GridLength Width { get; set; }
}
