using Avalonia.Controls.Documents.Primitives.DocumentNodes;
using Avalonia.Metadata;

namespace Avalonia.Controls.Documents;

/// <summary>
/// A block of list items, each shown after a marker.
/// </summary>
public class List : Block
{
    public static readonly StyledProperty<TextMarkerStyle> MarkerStyleProperty =
        AvaloniaProperty.Register<List, TextMarkerStyle>(nameof(MarkerStyle), TextMarkerStyle.Disc);

    /// <summary>
    /// The number of the first item, for numbered marker styles.
    /// </summary>
    public static readonly StyledProperty<int> StartIndexProperty =
        AvaloniaProperty.Register<List, int>(nameof(StartIndex), 1);

    private RichTextElementCollection<ListItem>? _listItems;

    static List()
    {
        PropertyOptionsRegistry.Register(MarkerStyleProperty, DefaultMetadata.Inherits);
        PropertyOptionsRegistry.Register(StartIndexProperty, DefaultMetadata.Inherits);
    }

    /// <summary>Gets or sets the style of the item markers.</summary>
    public TextMarkerStyle MarkerStyle
    {
        get => GetValue(MarkerStyleProperty);
        set => SetValue(MarkerStyleProperty, value);
    }

    /// <summary>Gets or sets the number of the first item.</summary>
    public int StartIndex
    {
        get => GetValue(StartIndexProperty);
        set => SetValue(StartIndexProperty, value);
    }

    /// <summary>
    /// Gets the items of the list.
    /// </summary>
    [Content]
    public RichTextElementCollection<ListItem> ListItems => _listItems ??= new RichTextElementCollection<ListItem>(this);

    internal override int GetDetachedLength() => _listItems?.ComputeLength() ?? 0;

    protected override void MaterializePendingChildren() => ListItems.AttachPendingItems();
}
