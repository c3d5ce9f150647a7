using System;
using Avalonia.Controls.Documents.Primitives;
using Avalonia.Controls.Documents.Serialization.Snapshot;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.LogicalTree;
using Avalonia.Metadata;

namespace Avalonia.Controls.Documents;

/// <summary>
/// The root of a document: its top-level blocks, its page settings and the <see cref="TextModel.TextDocument"/>
/// that holds its text.
/// </summary>
public class FlowDocument : RichTextElement
{
    public static readonly StyledProperty<Thickness> PagePaddingProperty =
        AvaloniaProperty.Register<FlowDocument, Thickness>(nameof(PagePadding));

    /// <summary>
    /// A fixed page width; NaN, the default, lets the page take the width of the view.
    /// </summary>
    public static readonly StyledProperty<double> PageWidthProperty =
        AvaloniaProperty.Register<FlowDocument, double>(nameof(PageWidth), double.NaN);

    /// <summary>
    /// A fixed page height; NaN, the default, lets the page take the height of the view.
    /// </summary>
    public static readonly StyledProperty<double> PageHeightProperty =
        AvaloniaProperty.Register<FlowDocument, double>(nameof(PageHeight), double.NaN);

    private readonly TextDocument _textDocument;
    private BlockCollection? _blocks;
    private IntTriple? _pendingIndexChange;

    public FlowDocument()
    {
        _textDocument = TextNodeFactory.CreateDocumentFor(this);
    }

    /// <summary>
    /// Gets the top-level blocks. For a loaded document, asking for them makes their elements.
    /// </summary>
    [Content]
    public BlockCollection Blocks => _blocks ??= new BlockCollection(this);

    /// <summary>Gets or sets the space between the page edges and the content.</summary>
    public Thickness PagePadding
    {
        get => GetValue(PagePaddingProperty);
        set => SetValue(PagePaddingProperty, value);
    }

    /// <summary>Gets or sets a fixed page width, or NaN to follow the view.</summary>
    public double PageWidth
    {
        get => GetValue(PageWidthProperty);
        set => SetValue(PageWidthProperty, value);
    }

    /// <summary>Gets or sets a fixed page height, or NaN to follow the view.</summary>
    public double PageHeight
    {
        get => GetValue(PageHeightProperty);
        set => SetValue(PageHeightProperty, value);
    }

    /// <summary>
    /// Raised when top-level blocks are inserted or removed, or the whole content is replaced.
    /// </summary>
    public event EventHandler<ChildIndexChangedEventArgs>? ChildIndexChanged;

    internal TextDocument EnsureTextDocument() => _textDocument;

    /// <summary>
    /// Gets the last top-level edit as (index, removed count, inserted count), or null when the whole
    /// content was replaced.
    /// </summary>
    internal IntTriple? GetPendingIndexChange() => _pendingIndexChange;

    /// <summary>
    /// Replaces the content with a snapshot. Elements are made later, only for the nodes asked for.
    /// </summary>
    public void Load(DocumentSnapshot snapshot)
    {
        _blocks?.Clear();
        _blocks = null;
        LogicalChildren.Clear();
        _textDocument.LoadSnapshot(snapshot);
        _pendingIndexChange = null;
        ChildIndexChanged?.Invoke(this, ChildIndexChangedEventArgs.ChildIndexesReset);
    }

    internal void RaiseChildIndexChanged(int index, int removedCount, int insertedCount)
    {
        _pendingIndexChange = new IntTriple(index, removedCount, insertedCount);
        ChildIndexChanged?.Invoke(this, ChildIndexChangedEventArgs.ChildIndexesReset);
    }

    internal override int GetDetachedLength() => _blocks?.ComputeLength() ?? 0;

    protected override void MaterializePendingChildren() => _blocks?.AttachPendingItems();

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == PageWidthProperty || change.Property == PageHeightProperty)
            _textDocument?.SetFixedPageSize(PageWidth, PageHeight);
    }
}
