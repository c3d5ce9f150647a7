/*
 * Tests DocumentSnapshotBuilder and FlowDocument.Load. The builder is a fluent chain that adds
 * text and opens and closes blocks, lists, tables, sections and containers, and Build produces a
 * DocumentSnapshot holding the flat Text and a node tree with start offsets and lengths. Load
 * turns the snapshot into the document's TextDocument, whose nodes start without an Owner and get
 * elements only through CreateElement, through access to Blocks or when the view realizes them.
 * The last tests compare a loaded document against the same content composed from elements, both
 * by node bounds and by text.
 */
using System;
using System.Linq;
using Avalonia.Controls.Documents.Primitives.DocumentNodes;
using Avalonia.Controls.Documents.Serialization.Authoring;
using Avalonia.Controls.Documents.Serialization.Snapshot;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.Controls.Documents.TextModel.Formatting;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Xunit;

namespace Avalonia.Controls.Documents.Tests;

public class SnapshotTests
{
    /// <summary>
    /// The text ends up as "Hello " (0–5), "bold" (6–9), "link" (10–13), list "one" and "inner"
    /// (14–21) and cell "cell" (22–25). Pending paragraph formatting applies to the next paragraph
    /// added, and SetParagraphFormatMetadata and the cell setters apply to the paragraph or cell
    /// that is currently open. In SetTableCellBorders, the first thickness is the border and the
    /// last one is the padding, as the padding check of 2 below shows.
    /// </summary>
    private static DocumentSnapshot BuildMixed() =>
        DocumentSnapshotBuilder.Create()
            .SetPendingParagraphFormatting(BlockFormatting.Default with { Padding = new Thickness(3) })
            .AddParagraph("Hello ")
            .AddBold("bold")
            .AddHyperlink("link", "https://example.com/")
            .SetParagraphFormatMetadata("meta")
            .StartList(TextMarkerStyle.Decimal, 3)
            .AddListItem("one")
            .StartNestedList(TextMarkerStyle.LowerRoman)
            .AddListItem("inner")
            .EndList()
            .EndList()
            .StartTable()
            .SetTableColumns(new[] { 40.0, 60.0 })
            .StartTableRow()
            .StartTableCell()
            .SetTableCellBackground(0xFFFF0000)
            .SetTableCellBorders(new Thickness(1), 0xFF000000, new Thickness(2))
            .AddParagraph("cell")
            .EndTableCell()
            .EndTableRow()
            .EndTable()
            .Build();

    [AvaloniaFact]
    public void Builder_gives_the_text_and_node_tree_that_was_built()
    {
        var snapshot = BuildMixed();
        var root = snapshot.Root;

        Assert.Equal("Hello boldlinkoneinnercell", snapshot.Text);
        // The root's length equals the whole text length, so the blocks tile the text with no
        // separator characters.
        Assert.Equal(snapshot.Text.Length, root.Length);
        Assert.Equal(new[] { TextDocumentNodeKind.Paragraph, TextDocumentNodeKind.List, TextDocumentNodeKind.Table },
            root.Children.Select(c => c.Kind));

        var paragraph = (BlockSnapshotNode)root.Children[0];
        Assert.Equal(new Thickness(3), paragraph.BlockFormatting.Padding);
        Assert.Equal("meta", paragraph.FormatMetadata);
        // The inlines start at 0 for "Hello ", 6 for "bold" and 10 for the four-character link.
        Assert.Equal(new[] { 0, 6, 10 }, paragraph.Children.Select(c => c.StartOffset));
        var link = Assert.IsType<HyperlinkSnapshotNode>(paragraph.Children[2]);
        Assert.Equal(4, link.Length);

        var list = Assert.IsType<ListSnapshotNode>(root.Children[1]);
        Assert.Equal(TextMarkerStyle.Decimal, list.ListFormatting.MarkerStyle);
        Assert.Equal(3, list.ListFormatting.StartIndex);
        var item = list.Children[0];
        // The first list item spans both "one" and the nested list's "inner": it starts at 14 and
        // is 3 + 5 = 8 long. The nested list is the item's second child and starts at 17.
        Assert.Equal((14, 8), (item.StartOffset, item.Length));
        var nested = Assert.IsType<ListSnapshotNode>(item.Children[1]);
        Assert.Equal((17, 5), (nested.StartOffset, nested.Length));

        var table = Assert.IsType<TableSnapshotNode>(root.Children[2]);
        Assert.Equal(new[] { 40.0, 60.0 }, table.TableFormatting.Columns!.Select(c => c.Value));
        // The cell sits three levels below the table node, and it is the first child at each
        // level.
        var cell = (BlockSnapshotNode)table.Children[0].Children[0].Children[0];
        Assert.Equal(TextDocumentNodeKind.TableCell, cell.Kind);
        Assert.Equal(0xFFFF0000u, cell.TextElementFormatting.BackgroundArgb);
        Assert.Equal(new Thickness(2), cell.BlockFormatting.Padding);
        Assert.Equal((22, 4), (cell.StartOffset, cell.Length));
    }

    [AvaloniaFact]
    public void Inline_drafts_and_bulk_ranges_tile_the_text()
    {
        var bold = new BoldInlineDraft();
        bold.Inlines.Add(new RunInlineDraft("ab"));
        bold.Inlines.Add(new LineBreakInlineDraft { PreserveTextContent = true });
        var custom = new CustomInlineDraft { InsertObjectReplacementCharacter = true, CustomData = 42 };
        var drafted = DocumentSnapshotBuilder.Create().AddParagraph(bold, custom).Build();
        var paragraph = drafted.Root.Children[0];
        // Bold "ab" is 2 characters, the preserved line break adds Environment.NewLine and the
        // custom inline adds one object replacement character. That gives 5 where NewLine is
        // "\r\n" and 4 where it is "\n".
        Assert.Equal(2 + Environment.NewLine.Length + 1, paragraph.Length);
        Assert.Equal(42, paragraph.Children[1].CustomData);
        Assert.EndsWith("\uFFFC", drafted.Text);

        // Bulk text is set once, and each AddParagraphRange then claims a start and a length in
        // it. Here the ranges 0–2, 3–4 and 5 tile "aaabbc" exactly.
        var bulk = DocumentSnapshotBuilder.Create().SetBulkText("aaabbc".AsMemory())
            .AddParagraphRange(0, 3).AddParagraphRange(3, 2).AddParagraphRange(5, 1).Build();
        Assert.Equal(new[] { (0, 3), (3, 2), (5, 1) }, bulk.Root.Children.Select(c => (c.StartOffset, c.Length)));
    }

    [AvaloniaFact]
    public void Sections_and_containers_nest_and_carry_formatting_and_data()
    {
        var background = new TextElementFormatting { BackgroundArgb = 0xFF00FF00 };
        var snapshot = DocumentSnapshotBuilder.Create()
            .SetDocumentFormatMetadata("doc")
            .StartSection(BlockFormatting.Default with { BorderThickness = new Thickness(1) }, background)
            .SetContainerCustomData("section data")
            .AddParagraph("in section".AsMemory())
            .SetParagraphCustomData("para data")
            .StartContainer(TextDocumentNodeKind.Section)
            .AddParagraph().AddItalic("deep").AddUnderline("er")
            .EndContainer()
            .AddParagraph("after")
            .EndSection()
            .SetPendingParagraphTextElementFormatting(background)
            .AddParagraph("top")
            .StartList().AddListItem("apples")
            .SetListItemFormatting(new BlockFormatting { Padding = new Thickness(6), BorderThickness = new Thickness(2), BorderBrushArgb = 0xFFC02020 })
            .AddListItem("pears").EndList()
            .Build();
        var root = snapshot.Root;

        Assert.Equal("doc", root.FormatMetadata);
        Assert.Equal(3, root.Children.Count);
        var section = (BlockSnapshotNode)root.Children[0];
        Assert.Equal("section data", section.CustomData);
        Assert.Equal(new Thickness(1), section.BlockFormatting.BorderThickness);
        Assert.Equal(new[] { TextDocumentNodeKind.Paragraph, TextDocumentNodeKind.Section, TextDocumentNodeKind.Paragraph }, section.Children.Select(c => c.Kind));
        Assert.Equal("para data", section.Children[0].CustomData);
        var inner = section.Children[1];
        Assert.Equal((10, 6), (inner.StartOffset, inner.Length));
        Assert.Equal(new[] { TextDocumentNodeKind.Italic, TextDocumentNodeKind.Underline }, inner.Children[0].Children.Select(c => c.Kind));
        Assert.Equal(0xFF00FF00u, root.Children[1].TextElementFormatting.BackgroundArgb);

        // Build closes a list or table left open inside a section into that section.
        var open = DocumentSnapshotBuilder.Create().StartSection().AddParagraph("p").StartList().AddListItem("i").Build();
        Assert.Equal(new[] { TextDocumentNodeKind.Paragraph, TextDocumentNodeKind.List }, open.Root.Children.Single().Children.Select(c => c.Kind));
        // A table cell started directly inside a container gets a table wrapped around it, which
        // becomes the container's only child.
        open = DocumentSnapshotBuilder.Create().StartContainer(TextDocumentNodeKind.Section).StartTableCell().AddText("c").Build();
        Assert.Equal(TextDocumentNodeKind.Table, open.Root.Children.Single().Children.Single().Kind);

        var document = new FlowDocument();
        document.Load(snapshot);
        var made = (Section)document.Blocks[0];
        // Load turns the section's background of 0xFF00FF00 into a solid brush of Colors.Lime.
        Assert.Equal(Colors.Lime, ((ISolidColorBrush)made.Background!).Color);
        Assert.IsType<RichItalic>(((Paragraph)((Section)made.Blocks[1]).Blocks[0]).Inlines[0]);

        // The list item's box shows: its border is painted and its text is inset by border and padding.
        var view = Harness.Show(document, scroll: false);
        var frame = ((Window)TopLevel.GetTopLevel(view)!).CaptureRenderedFrame()!;
        var items = Harness.AllNodes(view).OfType<ListItemNode>().ToList();
        var apples = Harness.BoundsInView(view, items[0]);
        // One pixel inside the left edge of "apples" lies in its 2 px border, so it shows the
        // border colour.
        Assert.Equal(Color.FromUInt32(0xFFC02020), ViewTests.Pixel(frame, apples.X + 1, apples.Center.Y));
        var texts = items.Select(i => Harness.BoundsInView(view, i.ChildNodes[0])).ToList();
        // The "apples" text is inset by 6 of padding plus 2 of border, which is 8 more than
        // unformatted "pears" both across and down.
        Assert.Equal(texts[1].X + 8, texts[0].X, 3);
        Assert.Equal(apples.Y + 8, texts[0].Y, 3);
    }

    [AvaloniaFact]
    public void Builder_error_paths_throw()
    {
        // Paragraph ranges need bulk text set first. Once a range covers 0–0, a range starting at
        // 2 leaves offset 1 uncovered and throws. A negative start or length is out of range, and
        // bulk text cannot be set once a paragraph has been added.
        Assert.Throws<InvalidOperationException>(() => DocumentSnapshotBuilder.Create().AddParagraphRange(0, 1));
        var builder = DocumentSnapshotBuilder.Create().SetBulkText("abc".AsMemory()).AddParagraphRange(0, 1);
        Assert.Throws<ArgumentException>(() => builder.AddParagraphRange(2, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => builder.AddParagraphRange(-1, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => builder.AddParagraphRange(1, -1));
        Assert.Throws<InvalidOperationException>(() => DocumentSnapshotBuilder.Create().AddParagraph("x").SetBulkText("y".AsMemory()));
    }

    [AvaloniaFact]
    public void Loading_builds_the_whole_tree_and_makes_elements_only_when_asked()
    {
        var snapshot = BuildMixed();
        var document = new FlowDocument();
        document.Load(snapshot);
        var text = document.TextDocument!;
        var root = text.RootNode;

        Assert.Equal(snapshot.Text, text.GetText(0, text.Length));
        Assert.Equal(3, root.Children.Count);
        // After Load, no node has an Owner yet, so no elements exist until one is asked for.
        Assert.All(root.Children, n => Assert.Null(n.Owner));
        var listNode = root.Children[1];
        Assert.Equal((14, 8), (listNode.DocumentStart, listNode.Length));

        // CreateElement builds the list element with its marker style and start index and sets it
        // as the node's Owner. The sibling paragraph node stays without an element.
        var list = Assert.IsType<List>(listNode.CreateElement());
        Assert.Equal(TextMarkerStyle.Decimal, list.MarkerStyle);
        Assert.Equal(3, list.StartIndex);
        Assert.Same(list, root.Children[1].Owner);
        Assert.Null(root.Children[0].Owner);
        var inner = (Paragraph)list.ListItems[0].Blocks[0];
        Assert.Equal("one", ((RichRun)inner.Inlines[0]).Text);

        var table = (Table)root.Children[2].CreateElement()!;
        Assert.Equal(new GridLength(60), table.Columns[1].Width);
        var cell = table.RowGroups![0].Rows![0].Cells[0];
        Assert.Equal(new Thickness(2), cell.Padding);
        Assert.Equal(Colors.Red, ((ISolidColorBrush)cell.Background!).Color);

        // Reading Blocks makes the paragraph element, and its hyperlink gets the Uri from the
        // snapshot string.
        var paragraph = (Paragraph)document.Blocks[0];
        var link = paragraph.Inlines.OfType<RichHyperlink>().Single();
        Assert.Equal(new Uri("https://example.com/"), link.NavigateUri);
        Assert.Equal(new Thickness(3), paragraph.Padding);

        // A made element behaves as a composed one.
        ((RichRun)inner.Inlines[0]).Text = "ONE!";
        Assert.Equal("Hello boldlinkONE!innercell", text.GetText(0, text.Length));
        // "ONE!" is one character longer than "one", so the cell that started at 22 now starts at
        // 23.
        Assert.Equal(23, cell.ContentStart!.Offset);
    }

    [AvaloniaFact]
    public void A_large_loaded_document_shows_making_elements_only_for_realized_lines()
    {
        // Each paragraph is "p" plus the number right-aligned in 5 columns, so all are 6
        // characters long. Paragraph i therefore covers offsets i*6 to i*6+5, and 20000 paragraphs
        // span 120000 characters.
        var builder = DocumentSnapshotBuilder.Create().SetBulkText(string.Concat(Enumerable.Range(0, 20000).Select(i => $"p{i,5}")).AsMemory());
        for (var i = 0; i < 20000; i++)
            builder.AddParagraphRange(i * 6, 6);
        var document = new FlowDocument();
        document.Load(builder.Build());

        var view = Harness.Show(document, 300, 200);
        var made = document.TextDocument!.RootNode.Children.Count(n => n.Owner != null);
        var realized = Harness.Realized(view);

        // Only about as many elements are made as there are realized nodes, with up to 5 extra
        // allowed, rather than one per paragraph in the document.
        Assert.InRange(made, realized.Count, realized.Count + 5);
        Assert.InRange(realized.Count, 3, 40);
        var first = Assert.IsType<ParagraphNode>(realized[0]);
        Assert.Equal("p    0", ((RichRun)first.Paragraph.Inlines[0]).Text);
        Assert.Equal(1, first.TextLayout!.TextLines.Count);

        ((Avalonia.Controls.Primitives.IScrollable)view).Offset = new Vector(0, 1e9);
        Harness.Relayout(view);
        Assert.Equal("p19999", ((RichRun)((Paragraph)Harness.Realized(view)[^1].Element!).Inlines[0]).Text);
    }

    [AvaloniaFact]
    public void A_loaded_document_lays_out_like_the_same_document_composed()
    {
        var loaded = new FlowDocument();
        loaded.Load(DocumentSnapshotBuilder.Create()
            .AddParagraph("Hello ").AddBold("bold world, wrapping at a narrow width")
            .StartList(TextMarkerStyle.Decimal).AddListItem("one").AddListItem("two").EndList()
            .StartTable().SetTableColumns(new[] { 60.0, 90.0 }).StartTableRow()
            .StartTableCell().AddParagraph("left cell text").EndTableCell()
            .StartTableCell().AddParagraph("right").EndTableCell().EndTableRow().EndTable()
            .Build());
        var composed = new FlowDocument
        {
            Blocks =
            {
                new Paragraph { Inlines = { new RichRun("Hello "), InlineFactory.Bold("bold world, wrapping at a narrow width") } },
                new List { MarkerStyle = TextMarkerStyle.Decimal, ListItems = { new ListItem { Blocks = { Harness.Para("one") } }, new ListItem { Blocks = { Harness.Para("two") } } } },
                new Table
                {
                    Columns = { new TableColumn { Width = new GridLength(60) }, new TableColumn { Width = new GridLength(90) } },
                    RowGroups = { new TableRowGroup { Rows = { new TableRow { Cells = { new TableCell { Blocks = { Harness.Para("left cell text") } }, new TableCell { Blocks = { Harness.Para("right") } } } } } } }
                }
            }
        };

        // Both documents are shown 160 wide, which makes the bold run wrap. Their realized
        // top-level nodes must have identical bounds, and both documents must hold the same text.
        var loadedBounds = Harness.Realized(Harness.Show(loaded, 160)).Select(n => n.Bounds).ToList();
        var composedBounds = Harness.Realized(Harness.Show(composed, 160)).Select(n => n.Bounds).ToList();

        Assert.Equal(3, loadedBounds.Count);
        Assert.Equal(composedBounds, loadedBounds);
        Assert.Equal(composed.TextDocument!.GetText(0, composed.TextDocument.Length), loaded.TextDocument!.GetText(0, loaded.TextDocument.Length));
    }
}
