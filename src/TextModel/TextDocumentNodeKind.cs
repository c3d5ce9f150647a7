using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia.Controls.Documents.Primitives.DocumentNodes;

namespace Avalonia.Controls.Documents.TextModel;

/// <summary>
/// The kind of a node in a <see cref="TextDocument"/>. Kinds form a registry: each names the element
/// type it stands for and, for blocks, how the view shows it.
/// </summary>
public readonly record struct TextDocumentNodeKind
{
    private static readonly object s_lock = new();
    private static readonly Dictionary<Type, TextDocumentNodeKind> s_kindsByType = new();
    private static readonly Dictionary<int, Entry> s_entries = new();
    private static int s_registryVersion;
    private static int s_nextId;

    private readonly int _id;
    private readonly string? _name;
    private readonly bool _isBlock;

    private TextDocumentNodeKind(int id, string name, bool isBlock)
    {
        _id = id;
        _name = name;
        _isBlock = isBlock;
    }

    public static TextDocumentNodeKind Document { get; } = Register("Document", typeof(FlowDocument), () => new FlowDocument(), null);
    public static TextDocumentNodeKind Block { get; } = Register("Block", typeof(Block), null, null);
    public static TextDocumentNodeKind Paragraph { get; } = Register("Paragraph", typeof(Paragraph), () => new Paragraph(), e => new ParagraphNode((Paragraph)e));
    public static TextDocumentNodeKind Section { get; } = Register("Section", typeof(Section), () => new Section(), e => new SectionNode((Section)e));
    public static TextDocumentNodeKind List { get; } = Register("List", typeof(List), () => new List(), e => new ListNode((List)e));
    public static TextDocumentNodeKind ListItem { get; } = Register("ListItem", typeof(ListItem), () => new ListItem(), e => new ListItemNode((ListItem)e));
    public static TextDocumentNodeKind Table { get; } = Register("Table", typeof(Table), () => new Table(), e => new TableNode((Table)e));
    public static TextDocumentNodeKind TableRowGroup { get; } = Register("TableRowGroup", typeof(TableRowGroup), () => new TableRowGroup(), e => new TableRowGroupNode((TableRowGroup)e));
    public static TextDocumentNodeKind TableRow { get; } = Register("TableRow", typeof(TableRow), () => new TableRow(), e => new TableRowNode((TableRow)e));
    public static TextDocumentNodeKind TableCell { get; } = Register("TableCell", typeof(TableCell), () => new TableCell(), e => new TableCellNode((TableCell)e));
    public static TextDocumentNodeKind BlockUIContainer { get; } = Register("BlockUIContainer", typeof(BlockUIContainer), () => new BlockUIContainer(), e => new BlockUIContainerNode((BlockUIContainer)e));
    public static TextDocumentNodeKind Run { get; } = Register("Run", typeof(RichRun), () => new RichRun(), null);
    public static TextDocumentNodeKind Span { get; } = Register("Span", typeof(RichSpan), () => new RichSpan(), null);
    public static TextDocumentNodeKind LineBreak { get; } = Register("LineBreak", typeof(RichLineBreak), () => new RichLineBreak(), null);
    public static TextDocumentNodeKind Bold { get; } = Register("Bold", typeof(RichBold), () => new RichBold(), null);
    public static TextDocumentNodeKind Italic { get; } = Register("Italic", typeof(RichItalic), () => new RichItalic(), null);
    public static TextDocumentNodeKind Underline { get; } = Register("Underline", typeof(RichUnderline), () => new RichUnderline(), null);
    public static TextDocumentNodeKind Superscript { get; } = Register("Superscript", typeof(RichSuperscript), () => new RichSuperscript(), null);
    public static TextDocumentNodeKind Subscript { get; } = Register("Subscript", typeof(RichSubscript), () => new RichSubscript(), null);
    public static TextDocumentNodeKind Hyperlink { get; } = Register("Hyperlink", typeof(RichHyperlink), () => new RichHyperlink(), null);
    public static TextDocumentNodeKind InlineUIContainer { get; } = Register("InlineUIContainer", typeof(RichInlineUIContainer), () => new RichInlineUIContainer(), null);

    /// <summary>
    /// Gets a number that changes whenever a kind is registered, so caches built on the registry can
    /// tell they are stale.
    /// </summary>
    public static int RegistryVersion => Volatile.Read(ref s_registryVersion);

    /// <summary>
    /// Gets the name of the kind.
    /// </summary>
    public string Name => _name ?? string.Empty;

    /// <summary>
    /// True for the kinds the view lays out as blocks of their own.
    /// </summary>
    internal bool IsBlock => _isBlock;

    /// <summary>
    /// Finds the kind registered for exactly <paramref name="elementType"/>.
    /// </summary>
    public static bool TryGetKind(Type elementType, out TextDocumentNodeKind kind)
    {
        lock (s_lock)
        {
            return s_kindsByType.TryGetValue(elementType, out kind);
        }
    }

    /// <summary>
    /// Gets what makes the view node of a block kind, or null for kinds shown inside a paragraph.
    /// </summary>
    internal static TextDocumentNodeHandler? GetHandler(TextDocumentNodeKind kind) => GetEntry(kind)?.Handler;

    /// <summary>
    /// Makes a new, empty element of the kind, or null for kinds that have none (an abstract block).
    /// </summary>
    internal static RichTextElement? CreateElement(TextDocumentNodeKind kind) => GetEntry(kind)?.Create?.Invoke();

    public override string ToString() => Name;

    private static Entry? GetEntry(TextDocumentNodeKind kind)
    {
        lock (s_lock)
        {
            return s_entries.TryGetValue(kind._id, out var entry) ? entry : null;
        }
    }

    private static TextDocumentNodeKind Register(string name, Type elementType, Func<RichTextElement>? create,
        Func<RichTextElement, DocumentNode?>? createNode)
    {
        lock (s_lock)
        {
            var kind = new TextDocumentNodeKind(++s_nextId, name, createNode != null || elementType == typeof(Block));
            s_kindsByType[elementType] = kind;
            s_entries[kind._id] = new Entry(create, createNode is null ? null : new TextDocumentNodeHandler(createNode));
            Interlocked.Increment(ref s_registryVersion);
            return kind;
        }
    }

    private sealed record Entry(Func<RichTextElement>? Create, TextDocumentNodeHandler? Handler);
}

/// <summary>
/// Makes the view node that shows an element of one block kind.
/// </summary>
internal sealed class TextDocumentNodeHandler
{
    private readonly Func<RichTextElement, DocumentNode?> _createNode;

    public TextDocumentNodeHandler(Func<RichTextElement, DocumentNode?> createNode)
    {
        _createNode = createNode;
    }

    public DocumentNode? CreateDocumentNode(RichTextElement element) => _createNode(element);
}
