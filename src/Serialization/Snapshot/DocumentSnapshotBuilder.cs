using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia.Controls.Documents.Primitives.DocumentNodes;
using Avalonia.Controls.Documents.Serialization.Authoring;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.Controls.Documents.TextModel.Formatting;

namespace Avalonia.Controls.Documents.Serialization.Snapshot;

/// <summary>
/// A fluent helper for constructing <see cref="DocumentSnapshot"/> instances directly.
/// </summary>
public sealed class DocumentSnapshotBuilder
{
    /// <summary> A builder node used for tracking structure as we apply mappings fluently. </summary>
    private sealed class SnapshotNodeBuilder
    {
        private readonly TextDocumentNodeKind kind;
        private readonly int offset;
        private BlockFormatting blockFormatting = BlockFormatting.Default;
        private TextElementFormatting textElementFormatting;
        private ListFormatting listFormatting = ListFormatting.Default;
        private TableFormatting tableFormatting = TableFormatting.Default;
        private object? formatMetadata;
        private object? customData;
        private SnapshotNode[] children = [];
        private int childCount;

        public SnapshotNodeBuilder(TextDocumentNodeKind kind, int offset)
        {
            this.kind = kind;
            this.offset = offset;
        }

        public TextDocumentNodeKind Kind => kind;
        public int Offset => offset;
        public BlockFormatting BlockFormatting { get => blockFormatting; set => blockFormatting = value; }
        public TextElementFormatting TextElementFormatting { get => textElementFormatting; set => textElementFormatting = value; }
        public ListFormatting ListFormatting { get => listFormatting; set => listFormatting = value; }
        public TableFormatting TableFormatting { get => tableFormatting; set => tableFormatting = value; }
        public object? FormatMetadata { get => formatMetadata; set => formatMetadata = value; }
        public object? CustomData { get => customData; set => customData = value; }
        public int ChildCount => childCount;

        /// <summary>
        /// The capacity only ever grows, so a smaller estimate is ignored. The child count is not
        /// changed.
        /// </summary>
        public void EnsureCapacity(int estimatedCapacity)
        {
            if (estimatedCapacity > children.Length)
                Array.Resize(ref children, estimatedCapacity);
        }

        public void AddChild(SnapshotNode node)
        {
            if (childCount == children.Length)
            {
                // The child array grows to 4 first, then doubles: 4, 8, 16.
                int newSize = childCount == 0 ? 4 : childCount * 2;
                Array.Resize(ref children, newSize);
            }
            children[childCount++] = node;
        }

        public SnapshotNode Build()
        {
            // A childless node shares SnapshotNode.Empty instead of allocating a child array.
            SnapshotNodeChildren nodeChildren = childCount == 0
                ? SnapshotNode.Empty
                : new SnapshotNodeChildren(children, childCount);

            // A node's length is the sum of its children's lengths, and a childless node gets 0.
            // For example, runs of 3 and 4 characters give a paragraph length 7.
            int totalLength = 0;
            for (int i = 0; i < childCount; i++)
                totalLength += children[i].Length;

            SnapshotNode node;
            if (Kind == TextDocumentNodeKind.List)
                node = new ListSnapshotNode(Offset, totalLength, BlockFormatting, ListFormatting, nodeChildren, TextElementFormatting);
            else if (Kind == TextDocumentNodeKind.Table)
                node = new TableSnapshotNode(Offset, totalLength, BlockFormatting, TableFormatting, nodeChildren, TextElementFormatting);
            else
                node = new BlockSnapshotNode(Kind, Offset, totalLength, BlockFormatting, nodeChildren, TextElementFormatting);

            if (FormatMetadata != null)
                node.FormatMetadata = FormatMetadata;
            if (CustomData != null)
                node.CustomData = CustomData;

            return node;
        }
    }

    /// <summary>
    /// This is the next free text offset; every node takes its start offset from it when created.
    /// </summary>
    private int totalCharacterOffsetTracker;
    private bool bulkTextSet;
    /// <summary>
    /// This is the end of the last bulk range and starts at 0, so the first range must start at 0.
    /// </summary>
    private int bulkTextEnd;

    private readonly TextBuffer charAccum = new();

    private readonly SnapshotNodeBuilder rootBuilder;
    private SnapshotNodeBuilder? currentBlock;

    private SnapshotNodeBuilder? currentList;
    private SnapshotNodeBuilder? currentListItem;

    /// <summary>
    /// These values are held for the next paragraph created while no paragraph is open.
    /// </summary>
    private BlockFormatting lastSetBlockFormatting;
    private bool pendingBlockFormattingSet;
    private TextElementFormatting lastSetTextElementFormatting;
    private bool pendingTextElementFormattingSet;
    private object? pendingFormatMetadata;

    /// <summary> Context for a in-progress list being built on a stack. </summary>
    /// <param name="List">The list node container being populated.</param>
    /// <param name="Parent">The parent node container the list will be added to.</param>
    /// <param name="ParentListItem">The parent list item if this is a nested list, otherwise null.</param>
    private readonly record struct ListContext(
        SnapshotNodeBuilder List,
        SnapshotNodeBuilder Parent,
        SnapshotNodeBuilder? ParentListItem);

    private readonly Stack<ListContext> listStack = new();

    private SnapshotNodeBuilder? currentSection;

    private SnapshotNodeBuilder? currentTable;
    private SnapshotNodeBuilder? currentRowGroup;
    private SnapshotNodeBuilder? currentRow;
    private SnapshotNodeBuilder? currentCell;

    private readonly Stack<SnapshotNodeBuilder> sectionStack = new();
    private DocumentFormatting documentFormatting;
    private object? documentFormatMetadata;

    private DocumentSnapshotBuilder()
    {
        rootBuilder = new SnapshotNodeBuilder(TextDocumentNodeKind.Document, 0);
    }

    /// <summary> Creates a new direct snapshot builder. </summary>
    /// <returns>The new direct snapshot builder instance.</returns>
    public static DocumentSnapshotBuilder Create()
    {
        return new DocumentSnapshotBuilder();
    }

    /// <summary> Adds a new paragraph containing the supplied text. </summary>
    public DocumentSnapshotBuilder AddParagraph(string text)
    {
        AddParagraph();
        AddText(text);
        return this;
    }

    /// <summary> Adds a new paragraph containing the supplied text memory, avoiding string allocations. </summary>
    public DocumentSnapshotBuilder AddParagraph(ReadOnlyMemory<char> text)
    {
        // This overload repeats AddParagraph(kind) for a Paragraph and then adds one default run
        // directly, without building a RunInlineDraft.
        FlushCurrentBlock();
        currentBlock = new SnapshotNodeBuilder(
            TextDocumentNodeKind.Paragraph, totalCharacterOffsetTracker);

        // Pending formatting is consumed by exactly one paragraph and then cleared.
        if (pendingBlockFormattingSet)
        {
            currentBlock.BlockFormatting = lastSetBlockFormatting;
            pendingBlockFormattingSet = false;
        }

        if (pendingTextElementFormattingSet)
        {
            currentBlock.TextElementFormatting = lastSetTextElementFormatting;
            pendingTextElementFormattingSet = false;
        }

        if (pendingFormatMetadata != null)
        {
            currentBlock.FormatMetadata = pendingFormatMetadata;
            pendingFormatMetadata = null;
        }

        if (text.Length > 0)
        {
            int start = totalCharacterOffsetTracker;
            charAccum.Append(start, text);
            totalCharacterOffsetTracker += text.Length;

            var run = new RunSnapshotNode(start, text.Length, InlineFormatting.Default, SnapshotNode.Empty, default(TextElementFormatting));
            currentBlock.AddChild(run);
        }

        return this;
    }

    /// <summary> Adds a new paragraph. </summary>
    public DocumentSnapshotBuilder AddParagraph() => AddParagraph(TextDocumentNodeKind.Paragraph);

    /// <summary> Adds a new paragraph of a specific kind. </summary>
    public DocumentSnapshotBuilder AddParagraph(TextDocumentNodeKind kind)
    {
        FlushCurrentBlock();
        currentBlock = new SnapshotNodeBuilder(kind, totalCharacterOffsetTracker);

        if (pendingBlockFormattingSet)
        {
            currentBlock.BlockFormatting = lastSetBlockFormatting;
            pendingBlockFormattingSet = false;
        }

        if (pendingTextElementFormattingSet)
        {
            currentBlock.TextElementFormatting = lastSetTextElementFormatting;
            pendingTextElementFormattingSet = false;
        }

        if (pendingFormatMetadata != null)
        {
            currentBlock.FormatMetadata = pendingFormatMetadata;
            pendingFormatMetadata = null;
        }

        return this;
    }

    /// <summary> Sets the current paragraph's container custom data. </summary>
    public DocumentSnapshotBuilder SetParagraphCustomData(object? data)
    {
        if (currentBlock != null)
        {
            currentBlock.CustomData = data;
        }
        return this;
    }

    /// <summary> Provides the complete document text up front for performance. </summary>
    public DocumentSnapshotBuilder SetBulkText(ReadOnlyMemory<char> text)
    {
        // Bulk text occupies offsets 0 to its length, so it has to come first. Any text added
        // afterwards is appended after it.
        if (totalCharacterOffsetTracker != 0)
            throw new InvalidOperationException("SetBulkText must be called before any text has been added.");

        if (text.Length > 0)
        {
            charAccum.Append(0, text);
            totalCharacterOffsetTracker = text.Length;
        }

        bulkTextSet = true;
        return this;
    }

    /// <summary> Reserves an estimated capacity for the root container. </summary>
    public DocumentSnapshotBuilder SetRootCapacity(int estimatedCapacity)
    {
        rootBuilder.EnsureCapacity(estimatedCapacity);
        return this;
    }

    /// <summary> Adds a paragraph covering a specific range of the bulk text. </summary>
    public DocumentSnapshotBuilder AddParagraphRange(int offset, int length)
    {
        if (!bulkTextSet)
            throw new InvalidOperationException("SetBulkText must be called before AddParagraphRange.");
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
        // Ranges must tile the bulk text with no gaps or overlaps. After (0, 5) the next call must
        // start at 5, which is why trailing line breaks belong to the earlier range.
        if (offset != bulkTextEnd)
            throw new ArgumentException(
                $"Paragraph ranges must be contiguous. Expected offset {bulkTextEnd}, got {offset}. " +
                "Include any line-break characters in the preceding paragraph's range.", nameof(offset));

        // The end is recorded before the flush, so the next call's contiguity check compares
        // against this range.
        bulkTextEnd = offset + length;

        FlushCurrentBlock();
        currentBlock = new SnapshotNodeBuilder(
            TextDocumentNodeKind.Paragraph, offset);

        // One combined test skips the three separate checks when nothing is pending.
        if (pendingBlockFormattingSet || pendingTextElementFormattingSet || pendingFormatMetadata != null)
        {
            if (pendingBlockFormattingSet)
            {
                currentBlock.BlockFormatting = lastSetBlockFormatting;
                pendingBlockFormattingSet = false;
            }
            if (pendingTextElementFormattingSet)
            {
                currentBlock.TextElementFormatting = lastSetTextElementFormatting;
                pendingTextElementFormattingSet = false;
            }
            if (pendingFormatMetadata != null)
            {
                currentBlock.FormatMetadata = pendingFormatMetadata;
                pendingFormatMetadata = null;
            }
        }

        if (length > 0)
        {
            // A range paragraph appends nothing to the buffer; its run only points into the bulk
            // text already stored.
            var run = new RunSnapshotNode(offset, length, InlineFormatting.Default, SnapshotNode.Empty, default(TextElementFormatting));
            currentBlock.AddChild(run);
        }

        return this;
    }

    /// <summary> Adds a new paragraph and populates it with given inlines. </summary>
    public DocumentSnapshotBuilder AddParagraph(params InlineDraft[] inlines)
    {
        AddParagraph();
        foreach (var inline in inlines)
        {
            AddInline(inline);
        }
        return this;
    }

    /// <summary> Appends plain text to the active paragraph. </summary>
    public DocumentSnapshotBuilder AddText(string text) => AddInline(new RunInlineDraft(text));

    /// <summary> Appends plain text memory to the active paragraph directly without string allocation. </summary>
    public DocumentSnapshotBuilder AddText(ReadOnlyMemory<char> text)
    {
        if (text.Length == 0)
            return this;

        EnsureBlockActive();

        int start = totalCharacterOffsetTracker;
        charAccum.Append(start, text);
        totalCharacterOffsetTracker += text.Length;

        var run = new RunSnapshotNode(start, text.Length, InlineFormatting.Default, SnapshotNode.Empty, default(TextElementFormatting));
        currentBlock!.AddChild(run);

        return this;
    }

    /// <summary> Appends bold text to the active paragraph. </summary>
    public DocumentSnapshotBuilder AddBold(string text)
    {
        var bold = new BoldInlineDraft();
        bold.Inlines.Add(new RunInlineDraft(text));
        return AddInline(bold);
    }

    /// <summary> Appends italic text to the active paragraph. </summary>
    public DocumentSnapshotBuilder AddItalic(string text)
    {
        var italic = new ItalicInlineDraft();
        italic.Inlines.Add(new RunInlineDraft(text));
        return AddInline(italic);
    }

    /// <summary> Appends underlined text to the active paragraph. </summary>
    public DocumentSnapshotBuilder AddUnderline(string text)
    {
        var underline = new UnderlineInlineDraft();
        underline.Inlines.Add(new RunInlineDraft(text));
        return AddInline(underline);
    }

    /// <summary> Appends a hyperlink to the active paragraph. </summary>
    public DocumentSnapshotBuilder AddHyperlink(string text, string? navigateUri = null)
    {
        var link = new HyperlinkInlineDraft(navigateUri);
        link.Inlines.Add(new RunInlineDraft(text));
        return AddInline(link);
    }

    /// <summary> Appends a structured inline node to the active paragraph. </summary>
    public DocumentSnapshotBuilder AddInline(InlineDraft inline)
    {
        EnsureBlockActive();
        currentBlock!.AddChild(BuildInlineNode(inline));
        return this;
    }

    /// <summary> Applies formatting directly to the currently active paragraph. </summary>
    public DocumentSnapshotBuilder SetParagraphFormatting(BlockFormatting formatting)
    {
        if (currentBlock != null)
        {
            currentBlock.BlockFormatting = formatting;
        }
        else
        {
            lastSetBlockFormatting = formatting;
            pendingBlockFormattingSet = true;
        }
        return this;
    }

    /// <summary> Applies text element formatting directly to the currently active paragraph. </summary>
    public DocumentSnapshotBuilder SetParagraphTextElementFormatting(TextElementFormatting formatting)
    {
        if (currentBlock != null)
        {
            currentBlock.TextElementFormatting = formatting;
        }
        else
        {
            lastSetTextElementFormatting = formatting;
            pendingTextElementFormattingSet = true;
        }
        return this;
    }

    /// <summary> Sets the text element formatting to be automatically applied to the next added paragraph. </summary>
    public DocumentSnapshotBuilder SetPendingParagraphTextElementFormatting(TextElementFormatting formatting)
    {
        lastSetTextElementFormatting = formatting;
        pendingTextElementFormattingSet = true;
        return this;
    }

    /// <summary> Sets the block formatting to be automatically applied to the next added paragraph. </summary>
    public DocumentSnapshotBuilder SetPendingParagraphFormatting(BlockFormatting formatting)
    {
        lastSetBlockFormatting = formatting;
        pendingBlockFormattingSet = true;
        return this;
    }

    /// <summary> Sets format metadata directly on the currently active paragraph. </summary>
    public DocumentSnapshotBuilder SetParagraphFormatMetadata(object? metadata)
    {
        if (currentBlock != null)
        {
            currentBlock.FormatMetadata = metadata;
        }
        else
        {
            pendingFormatMetadata = metadata;
        }
        return this;
    }

    /// <summary> Starts a new section container. </summary>
    public DocumentSnapshotBuilder StartSection(BlockFormatting formatting = default, TextElementFormatting textElementFormatting = default)
    {
        FlushCurrentBlock();
        // Starting a section closes the open one first, so sections do not nest through this call;
        // StartContainer is the way to nest.
        FlushCurrentSection();
        currentSection = new SnapshotNodeBuilder(TextDocumentNodeKind.Section, totalCharacterOffsetTracker)
        {
            BlockFormatting = formatting,
            TextElementFormatting = textElementFormatting
        };
        return this;
    }

    /// <summary> Completes the active section. </summary>
    public DocumentSnapshotBuilder EndSection()
    {
        FlushCurrentBlock();
        FlushCurrentSection();
        return this;
    }

    /// <summary> Starts a new nested list container. </summary>
    /// <param name="kind">The logical kind of the container list node.</param>
    /// <param name="formatting">Optional block formatting configuration.</param>
    /// <param name="textElementFormatting">Optional text element formatting configuration.</param>
    /// <returns>The builder instance.</returns>
    public DocumentSnapshotBuilder StartContainer(TextDocumentNodeKind kind, BlockFormatting formatting = default, TextElementFormatting textElementFormatting = default)
    {
        // Containers nest: the open one is pushed onto the stack and comes back when the inner one
        // ends.
        FlushCurrentBlock();
        if (currentSection != null)
        {
            sectionStack.Push(currentSection);
            currentSection = null;
        }
        currentSection = new SnapshotNodeBuilder(kind, totalCharacterOffsetTracker)
        {
            BlockFormatting = formatting,
            TextElementFormatting = textElementFormatting
        };
        return this;
    }

    /// <summary> Closes the current container. </summary>
    /// <returns>The builder instance.</returns>
    public DocumentSnapshotBuilder EndContainer()
    {
        FlushCurrentBlock();
        FlushCurrentSection();
        // After closing, the outer container becomes current again.
        currentSection = sectionStack.Count > 0 ? sectionStack.Pop() : null;
        return this;
    }

    /// <summary> Sets the current container's custom data. </summary>
    /// <param name="data">The custom data object to apply.</param>
    /// <returns>The builder instance.</returns>
    public DocumentSnapshotBuilder SetContainerCustomData(object? data)
    {
        // When several holders are open, the target is chosen in this order: section, list item,
        // cell.
        if (currentSection != null)
        {
            currentSection.CustomData = data;
        }
        else if (currentListItem != null)
        {
            currentListItem.CustomData = data;
        }
        else if (currentCell != null)
        {
            currentCell.CustomData = data;
        }
        return this;
    }



    /// <summary> Sets document-level formatting expectations. </summary>
    public DocumentSnapshotBuilder SetDocumentFormatting(DocumentFormatting formatting)
    {
        documentFormatting = formatting;
        return this;
    }

    /// <summary> Sets document-level format metadata expectations. </summary>
    public DocumentSnapshotBuilder SetDocumentFormatMetadata(object? metadata)
    {
        documentFormatMetadata = metadata;
        return this;
    }

    /// <summary> Starts a new root-level list or a nested list inside the last list item. </summary>
    public DocumentSnapshotBuilder StartList(TextMarkerStyle markerStyle = TextMarkerStyle.Disc, int startIndex = 1)
    {
        // While an item is open, StartList nests the new list inside it instead of closing the
        // item.
        if (currentListItem != null) return StartNestedList(markerStyle, startIndex);

        FlushCurrentBlock();
        // Flush any in-progress list item before starting a new list
        FlushCurrentListItem();

        // With includeListItem false, a new top-level list attaches to the open cell, section or root,
        // never to a list item.
        var parent = GetCurrentHolder(includeListItem: false);
        var list = new SnapshotNodeBuilder(
            TextDocumentNodeKind.List, totalCharacterOffsetTracker)
        {
            ListFormatting = new ListFormatting { MarkerStyle = markerStyle, StartIndex = startIndex },
            BlockFormatting = BlockFormatting.Default
        };

        listStack.Push(new ListContext(list, parent, null));
        currentList = list;
        currentListItem = null;
        return this;
    }

    /// <summary> Starts a nested list inside the active list item. </summary>
    public DocumentSnapshotBuilder StartNestedList(TextMarkerStyle markerStyle = TextMarkerStyle.Disc, int startIndex = 1)
    {
        // A nested list needs an item to hold it, so one is created when none is open.
        if (currentListItem == null)
            AddListItem();

        FlushCurrentBlock();

        var parentItem = currentListItem!;
        var list = new SnapshotNodeBuilder(
            TextDocumentNodeKind.List, totalCharacterOffsetTracker)
        {
            ListFormatting = new ListFormatting { MarkerStyle = markerStyle, StartIndex = startIndex }
        };

        // The parent item is stored twice: as the node that receives the built list, and as the
        // item to restore afterwards.
        listStack.Push(new ListContext(list, parentItem, parentItem));
        currentList = list;
        currentListItem = null;
        return this;
    }

    /// <summary> Adds a list item containing plain text. </summary>
    public DocumentSnapshotBuilder AddListItem(string text)
    {
        AddListItem();
        AddText(text);
        return this;
    }

    /// <summary> Adds a new list item to the current list. </summary>
    public DocumentSnapshotBuilder AddListItem() => AddListItem(TextDocumentNodeKind.ListItem);

    /// <summary> Adds a new list item to the current list. </summary>
    public DocumentSnapshotBuilder AddListItem(TextDocumentNodeKind kind)
    {
        if (currentList == null)
        {
            StartList();
        }

        FlushCurrentBlock();
        FlushCurrentListItem();

        currentListItem = new SnapshotNodeBuilder(
            kind, totalCharacterOffsetTracker);
        return this;
    }

    /// <summary> Sets block formatting on the current list item. </summary>
    public DocumentSnapshotBuilder SetListItemFormatting(BlockFormatting formatting)
    {
        if (currentListItem != null)
            currentListItem.BlockFormatting = formatting;
        return this;
    }

    /// <summary> Sets text element formatting on the current list item. </summary>
    public DocumentSnapshotBuilder SetListItemTextElementFormatting(TextElementFormatting formatting)
    {
        if (currentListItem != null)
            currentListItem.TextElementFormatting = formatting;
        return this;
    }

    /// <summary> Sets adapter-owned metadata on the current list item. </summary>
    public DocumentSnapshotBuilder SetListItemFormatMetadata(object? metadata)
    {
        if (currentListItem != null)
            currentListItem.FormatMetadata = metadata;
        return this;
    }

    /// <summary> Sets adapter-owned metadata on the current list. </summary>
    public DocumentSnapshotBuilder SetListFormatMetadata(object? metadata)
    {
        if (currentList != null)
            currentList.FormatMetadata = metadata;
        return this;
    }

    /// <summary> Sets block formatting on the current list. </summary>
    public DocumentSnapshotBuilder SetListBlockFormatting(BlockFormatting formatting)
    {
        if (currentList != null)
            currentList.BlockFormatting = formatting;
        return this;
    }

    /// <summary> Closes the current list. </summary>
    public DocumentSnapshotBuilder EndList()
    {
        FlushCurrentBlock();
        FlushCurrentListItem();

        // Calling EndList with no open list just clears the list state.
        if (listStack.Count == 0)
        {
            currentList = null;
            currentListItem = null;
            return this;
        }

        // A list is built only here. It is added to the parent recorded when it started, not to
        // whatever holder is current now.
        var context = listStack.Pop();
        var listNode = context.List.Build();
        context.Parent.AddChild(listNode);

        currentList = listStack.Count > 0 ? listStack.Peek().List : null;
        // Restoring the parent item lets text added after a nested list continue in that same
        // item.
        currentListItem = context.ParentListItem;

        return this;
    }

    /// <summary> Starts a new table. </summary>
    public DocumentSnapshotBuilder StartTable()
    {
        FlushCurrentBlock();
        // Starting a table closes any open one first, so tables do not nest through this call.
        if (currentTable != null)
            EndTable();

        currentTable = new SnapshotNodeBuilder(
            TextDocumentNodeKind.Table, totalCharacterOffsetTracker);
        return this;
    }

    /// <summary> Sets adapter-owned metadata on the current table. </summary>
    public DocumentSnapshotBuilder SetTableFormatMetadata(object? metadata)
    {
        if (currentTable != null)
            currentTable.FormatMetadata = metadata;
        return this;
    }

    /// <summary> Sets block formatting on the current table. </summary>
    public DocumentSnapshotBuilder SetTableBlockFormatting(BlockFormatting formatting)
    {
        if (currentTable != null)
            currentTable.BlockFormatting = formatting;
        return this;
    }

    /// <summary> Sets the column widths declared on the current table. </summary>
    public DocumentSnapshotBuilder SetTableColumns(IReadOnlyList<double> widths)
    {
        if (currentTable == null || widths == null || widths.Count == 0)
            return this;

        var defs = new TableColumnWidth[widths.Count];
        for (int i = 0; i < widths.Count; i++)
            defs[i] = new TableColumnWidth(widths[i], GridUnitType.Pixel);

        // Each width becomes a pixel column, and `with` keeps the table's other formatting.
        currentTable.TableFormatting = currentTable.TableFormatting with { Columns = defs };
        return this;
    }

    internal DocumentSnapshotBuilder SetTableColumns(IReadOnlyList<TableColumnWidth> widths)
    {
        if (currentTable == null || widths == null || widths.Count == 0)
            return this;

        var defs = new TableColumnWidth[widths.Count];
        for (int i = 0; i < widths.Count; i++)
            defs[i] = widths[i];

        currentTable.TableFormatting = currentTable.TableFormatting with { Columns = defs };
        return this;
    }

    /// <summary> Starts a new row in the current table. </summary>
    public DocumentSnapshotBuilder StartTableRow()
    {
        if (currentTable == null)
            StartTable();

        FlushCurrentBlock();
        FlushCurrentRow();

        if (currentRowGroup == null)
        {
            currentRowGroup = new SnapshotNodeBuilder(
                TextDocumentNodeKind.TableRowGroup, totalCharacterOffsetTracker);
        }

        currentRow = new SnapshotNodeBuilder(
            TextDocumentNodeKind.TableRow, totalCharacterOffsetTracker);
        return this;
    }

    /// <summary> Starts a new cell in the current table row. </summary>
    public DocumentSnapshotBuilder StartTableCell()
    {
        if (currentRow == null)
            StartTableRow();

        FlushCurrentBlock();
        FlushCurrentCell();

        currentCell = new SnapshotNodeBuilder(
            TextDocumentNodeKind.TableCell, totalCharacterOffsetTracker);
        return this;
    }

    /// <summary> Sets the background colour of the currently active table cell. </summary>
    public DocumentSnapshotBuilder SetTableCellBackground(uint argb)
    {
        // Cell setters act only on a TableCell node, and are ignored when no cell is open.
        if (currentCell != null && currentCell.Kind == TextDocumentNodeKind.TableCell)
        {
            currentCell.TextElementFormatting = currentCell.TextElementFormatting with { BackgroundArgb = argb };
        }
        return this;
    }

    /// <summary> Sets text element formatting on the current table cell. </summary>
    public DocumentSnapshotBuilder SetTableCellTextElementFormatting(TextElementFormatting formatting)
    {
        if (currentCell != null && currentCell.Kind == TextDocumentNodeKind.TableCell)
        {
            currentCell.TextElementFormatting = formatting;
        }
        return this;
    }

    /// <summary> Sets text element formatting on the current table row. </summary>
    public DocumentSnapshotBuilder SetTableRowTextElementFormatting(TextElementFormatting formatting)
    {
        if (currentRow != null)
        {
            currentRow.TextElementFormatting = formatting;
        }
        return this;
    }

    /// <summary> Sets cell border and padding on the active table cell. </summary>
    public DocumentSnapshotBuilder SetTableCellBorders(Thickness? borderThickness, uint? borderBrushArgb, Thickness? padding)
    {
        if (currentCell != null && currentCell.Kind == TextDocumentNodeKind.TableCell)
        {
            var bf = currentCell.BlockFormatting;
            // A null argument leaves that existing border or padding value unchanged.
            if (borderThickness.HasValue) bf = bf with { BorderThickness = borderThickness };
            if (borderBrushArgb.HasValue) bf = bf with { BorderBrushArgb = borderBrushArgb };
            if (padding.HasValue) bf = bf with { Padding = padding };
            currentCell.BlockFormatting = bf;
        }
        return this;
    }

    /// <summary> Closes the active table cell. </summary>
    public DocumentSnapshotBuilder EndTableCell()
    {
        FlushCurrentBlock();
        FlushCurrentCell();
        return this;
    }

    /// <summary> Sets adapter-owned metadata on the current table row. </summary>
    public DocumentSnapshotBuilder SetRowFormatMetadata(object? metadata)
    {
        if (currentRow != null)
            currentRow.FormatMetadata = metadata;
        return this;
    }

    /// <summary> Closes the active table row. </summary>
    public DocumentSnapshotBuilder EndTableRow()
    {
        FlushCurrentBlock();
        FlushCurrentRow();
        return this;
    }

    /// <summary> Closes the active table. </summary>
    public DocumentSnapshotBuilder EndTable()
    {
        // The cell, row and group are closed before the table is built, so the table's length
        // includes them.
        FlushCurrentBlock();
        FlushCurrentRowGroup();
        if (currentTable != null)
        {
            var tableNode = currentTable.Build();
            AddToParent(tableNode);
            currentTable = null;
        }
        return this;
    }

    /// <summary> Builds the document snapshot directly. </summary>
    public DocumentSnapshot Build()
    {
        FlushCurrentBlock();
        // Build closes the open table, then any open lists, then sections innermost first, so each
        // finished node lands in whatever holder is still open.
        if (currentTable != null)
            EndTable();
        while (listStack.Count > 0)
            EndList();

        FlushCurrentSection();
        while (sectionStack.Count > 0)
        {
            currentSection = sectionStack.Pop();
            FlushCurrentSection();
        }

        var rootNode = rootBuilder.Build();
        if (documentFormatMetadata != null)
            rootNode.FormatMetadata = documentFormatMetadata;

        return new DocumentSnapshot(charAccum.AsStorageAndReset(), totalCharacterOffsetTracker, rootNode, 1L, documentFormatting);
    }

    /// <summary>
    /// The implicit paragraph picks up pending block and text element formatting. Pending format
    /// metadata stays pending until a paragraph is started explicitly.
    /// </summary>
    private void EnsureBlockActive()
    {
        if (currentBlock == null)
        {
            currentBlock = new SnapshotNodeBuilder(
                TextDocumentNodeKind.Paragraph, totalCharacterOffsetTracker);
            if (pendingBlockFormattingSet)
            {
                currentBlock.BlockFormatting = lastSetBlockFormatting;
                pendingBlockFormattingSet = false;
            }
            if (pendingTextElementFormattingSet)
            {
                currentBlock.TextElementFormatting = lastSetTextElementFormatting;
                pendingTextElementFormattingSet = false;
            }
        }
    }

    /// <summary>
    /// The finished paragraph goes into the innermost open holder: list item, then cell, then
    /// section, then root.
    /// </summary>
    private void FlushCurrentBlock()
    {
        if (currentBlock == null) return;
        var node = currentBlock.Build();
        AddToParent(node);
        currentBlock = null;
    }

    private void FlushCurrentListItem()
    {
        if (currentListItem == null || currentList == null) return;
        var itemNode = currentListItem.Build();
        currentList.AddChild(itemNode);
        currentListItem = null;
    }

    private void FlushCurrentCell()
    {
        if (currentCell == null || currentRow == null) return;
        var cellNode = currentCell.Build();
        currentRow.AddChild(cellNode);
        currentCell = null;
    }

    /// <summary>
    /// A row goes to the row group when one is open. StartTableRow always creates a group, so the
    /// table usually holds a single row group.
    /// </summary>
    private void FlushCurrentRow()
    {
        FlushCurrentCell();
        if (currentRow == null) return;
        var rowNode = currentRow.Build();

        if (currentRowGroup != null)
            currentRowGroup.AddChild(rowNode);
        else if (currentTable != null)
            currentTable.AddChild(rowNode);

        currentRow = null;
    }

    private void FlushCurrentRowGroup()
    {
        FlushCurrentRow();
        // The row group is added to the table only after its last row has been closed.
        if (currentRowGroup == null || currentTable == null) return;
        var groupNode = currentRowGroup.Build();
        currentTable.AddChild(groupNode);
        currentRowGroup = null;
    }

    private void AddToParent(SnapshotNode node)
    {
        var target = GetCurrentHolder(includeListItem: true);
        target.AddChild(node);
    }

    /// <summary>
    /// The holders are checked in this order: list item (only when includeListItem is set), cell,
    /// section, root.
    /// </summary>
    private SnapshotNodeBuilder GetCurrentHolder(bool includeListItem)
    {
        if (includeListItem && currentListItem != null)
            return currentListItem;
        if (currentCell != null)
            return currentCell;
        if (currentSection != null)
            return currentSection;

        return rootBuilder;
    }

    private void FlushCurrentSection()
    {
        if (currentSection == null) return;
        var sectionNode = currentSection.Build();
        currentSection = null;

        // A closed section goes into the enclosing container still on the stack, or into the root
        // when the stack is empty.
        if (sectionStack.Count > 0)
            sectionStack.Peek().AddChild(sectionNode);
        else
            rootBuilder.AddChild(sectionNode);
    }

    private SnapshotNode BuildInlineNode(InlineDraft inline)
    {
        if (inline is RunInlineDraft run)
        {
            int start = totalCharacterOffsetTracker;
            if (!string.IsNullOrEmpty(run.Text))
            {
                charAccum.Append(start, run.Text.AsMemory());
                totalCharacterOffsetTracker += run.Text.Length;
            }
            // The length is taken from the text even when nothing was appended, so a null or empty
            // run gets length 0 at the current offset.
            return new RunSnapshotNode(start, run.Text.Length, run.Formatting, SnapshotNode.Empty, run.ElementFormatting) { FormatMetadata = run.FormatMetadata, CustomData = run.CustomData };
        }

        if (inline is LineBreakInlineDraft lb)
        {
            int lbStart = totalCharacterOffsetTracker;
            int lbLength = 0;
            // Without PreserveTextContent the break takes up zero characters. With it, the break's
            // length is Environment.NewLine's length, so later offsets differ between platforms
            // whose newline has one or two characters.
            if (lb.PreserveTextContent)
            {
                string newLine = Environment.NewLine;
                charAccum.Append(lbStart, newLine.AsMemory());
                totalCharacterOffsetTracker += newLine.Length;
                lbLength = newLine.Length;
            }
            var lbNode = new InlineSnapshotNode(TextDocumentNodeKind.LineBreak, lbStart, lbLength, lb.Formatting, SnapshotNode.Empty, lb.ElementFormatting) { CustomData = lb.CustomData };
            if (lb.FormatMetadata != null)
                lbNode.FormatMetadata = lb.FormatMetadata;
            return lbNode;
        }

        int containerStart = totalCharacterOffsetTracker;
        SnapshotNodeChildren children;
        if (inline.Inlines.Count == 0)
        {
            children = SnapshotNode.Empty;
        }
        else
        {
            var buffer = new SnapshotNode[inline.Inlines.Count];
            for (int i = 0; i < inline.Inlines.Count; i++)
                buffer[i] = BuildInlineNode(inline.Inlines[i]);
            children = new SnapshotNodeChildren(buffer, buffer.Length);
        }
        // The length of a container inline is measured as the text its children appended, read
        // from the offset tracker before and after the recursion. For example, starting at offset
        // 10, a bold wrapping runs "ab" and "cde" ends at 15 and gets length 5.
        int containerLength = totalCharacterOffsetTracker - containerStart;

        if (inline is HyperlinkInlineDraft link)
        {
            return new HyperlinkSnapshotNode(containerStart, containerLength, inline.Formatting, children, link.NavigateUri ?? string.Empty, inline.ElementFormatting) { FormatMetadata = inline.FormatMetadata, CustomData = inline.CustomData };
        }

        // Only a custom inline that produced no text and asks for it gets a placeholder. The
        // placeholder adds exactly one character to the buffer, gives the node length 1, and
        // shifts every later offset by one.
        if (containerLength == 0 && inline is CustomInlineDraft customInline && customInline.InsertObjectReplacementCharacter)
        {
            charAccum.Append(containerStart, "￼".AsMemory());
            totalCharacterOffsetTracker += 1;
            containerLength = 1;
        }

        var node = new InlineSnapshotNode(inline.Kind, containerStart, containerLength, inline.Formatting, children, inline.ElementFormatting);

        if (inline.FormatMetadata != null)
            node.FormatMetadata = inline.FormatMetadata;
        if (inline.CustomData != null)
            node.CustomData = inline.CustomData;

        return node;
    }
}
