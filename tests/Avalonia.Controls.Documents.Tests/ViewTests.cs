/*
 * Headless rendering tests that show FlowDocuments through Harness.Show and check the results from
 * the laid-out nodes. They read paragraph TextLayout lines and runs, list marker and table cell
 * bounds, and pixels sampled from a captured frame with Pixel. Other tests check how many nodes
 * are realized while scrolling, that edits show up after Relayout, how a fixed page width is
 * placed, and the marker text that MarkerTextSource produces for each numbering style.
 */
using System;
using System.Linq;
using Avalonia.Controls.Documents.Primitives;
using Avalonia.Controls.Documents.Primitives.DocumentNodes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.VisualTree;
using Xunit;
using static Avalonia.Controls.Documents.Tests.Harness;

namespace Avalonia.Controls.Documents.Tests;

public class ViewTests
{
    private const string Long = "The quick brown fox jumps over the lazy dog and keeps running far away. ";

    [AvaloniaFact]
    public void Paragraphs_wrap_align_and_show_their_runs_formatting()
    {
        var bold = InlineFactory.Bold("Bold");
        var super = new RichSuperscript(new RichRun("2"));
        var under = InlineFactory.Underline("under");
        var wrapped = Para(Long + Long);
        var centered = new Paragraph { TextAlignment = TextAlignment.Center, Inlines = { bold, super, under, new RichLineBreak(), new RichRun("x") } };
        // A 40 px line height sets the line's height, and right-to-left flow starts the short line
        // past the middle of the 200 px width.
        var tall = new Paragraph { LineHeight = 40, FlowDirection = FlowDirection.RightToLeft, Inlines = { new RichRun("tall") } };
        var document = new FlowDocument { Blocks = { wrapped, centered, tall } };
        var view = Show(document, 200);

        var tallLine = Node<ParagraphNode>(view, tall).TextLayout!.TextLines[0];
        Assert.Equal(40, tallLine.Height, 1);
        Assert.True(tallLine.Start > 100);

        var wrappedLayout = Node<ParagraphNode>(view, wrapped).TextLayout!;
        Assert.True(wrappedLayout.TextLines.Count > 4);
        Assert.All(wrappedLayout.TextLines, l => Assert.True(l.Width <= 200));

        var layout = Node<ParagraphNode>(view, centered).TextLayout!;
        // The explicit line break splits the centred paragraph into two lines, and centring puts
        // the lone "x" past x 50.
        Assert.Equal(2, layout.TextLines.Count);
        Assert.True(layout.TextLines[1].Start > 50);
        // On the first line, the runs are bold, then superscript, then underline. The superscript
        // is smaller than the bold text and has a smaller baseline offset, so it sits higher.
        var runs = layout.TextLines[0].TextRuns.OfType<ShapedTextRun>().ToList();
        Assert.Equal(FontWeight.Bold, runs[0].Properties.Typeface.Weight);
        Assert.Equal(BaselineAlignment.Superscript, runs[1].Properties.BaselineAlignment);
        Assert.True(runs[1].Properties.FontRenderingEmSize < runs[0].Properties.FontRenderingEmSize);
        Assert.True(layout.TextLines[0].GetBaselineOffset(runs[1]) < layout.TextLines[0].GetBaselineOffset(runs[0]));
        Assert.Contains(runs[2].Properties.TextDecorations!, d => d.Location == TextDecorationLocation.Underline);
    }

    [AvaloniaFact]
    public void Lists_show_markers_in_their_indent_and_tables_lay_cells_in_columns()
    {
        var item = new ListItem { Blocks = { Para("item") } };
        var nestedItem = new ListItem { Blocks = { Para("nested") } };
        var list = new List { MarkerStyle = TextMarkerStyle.Decimal, ListItems = { item, new ListItem { Blocks = { Para("two"), new List { ListItems = { nestedItem } } } } } };
        // The wide cell spans both columns, so its width is 50 + 80 = 130.
        var wide = new TableCell { ColumnSpan = 2, Blocks = { Para("wide") } };
        var left = new TableCell { Blocks = { Para(Long) } };
        var right = new TableCell { Blocks = { Para("r") } };
        var table = new Table
        {
            Columns = { new TableColumn { Width = new GridLength(50) }, new TableColumn { Width = new GridLength(80) } },
            RowGroups = { new TableRowGroup { Rows = { new TableRow { Cells = { wide } }, new TableRow { Cells = { left, right } } } } }
        };
        var view = Show(new FlowDocument { Blocks = { list, table } });

        var itemNode = Node<ListItemNode>(view, item);
        var marker = itemNode.GetVisualChildren().OfType<ListItemNodeMarker>().Single();
        var paragraph = Node<ParagraphNode>(view, item.Blocks[0]);
        Assert.True(marker.HasLayout);
        // The marker ends at or before the paragraph's left edge, so it is drawn inside the item's
        // indent.
        Assert.True(marker.Bounds.Right <= paragraph.Bounds.Left);
        Assert.True(Node<ParagraphNode>(view, nestedItem.Blocks[0]).Bounds.Left > 0);

        Assert.Equal(130, Node<TableCellNode>(view, wide).Bounds.Width, 1);
        var leftNode = Node<TableCellNode>(view, left);
        var rightNode = Node<TableCellNode>(view, right);
        Assert.Equal(50, leftNode.Bounds.Width, 1);
        Assert.Equal(leftNode.Bounds.Right, rightNode.Bounds.Left, 1);
        // Cells in a row share the height of the tallest one. The long text, wrapped at 50 px,
        // makes the row more than 40 px tall.
        Assert.Equal(leftNode.Bounds.Height, rightNode.Bounds.Height, 1);
        Assert.True(leftNode.Bounds.Height > 40);
    }

    [AvaloniaFact]
    public void Blocks_paint_backgrounds_borders_print_margin_boxes_and_inline_backgrounds()
    {
        var section = new Section
        {
            Background = Brushes.Blue,
            BorderBrush = Brushes.Red,
            BorderThickness = new Thickness(4),
            Padding = new Thickness(10),
            Blocks = { Para("in a box") }
        };
        var marked = new RichRun("marked") { Background = Brushes.Lime };
        var boxed = new Paragraph
        {
            BorderBrush = Brushes.Red,
            BorderThickness = new Thickness(6, 0, 0, 0),
            Inlines = { marked }
        };
        // The border spec has a left line colour, and the check at 3 px into the 6 px left border
        // expects blue there, not the red border brush.
        boxed.SetValue(Block.BorderSpecProperty, new BorderSpec { PrintMarginBox = true, LeftLine = 0xFF0000FF });
        var view = Show(new FlowDocument { Blocks = { section, boxed } }, scroll: false);
        var frame = ((Window)TopLevel.GetTopLevel(view)!).CaptureRenderedFrame()!;
        var bounds = BoundsInView(view, Node<SectionNode>(view, section));
        var box = BoundsInView(view, Node<ParagraphNode>(view, boxed));
        var caret = view.GetRectangleFromTextPosition(marked.ContentStart!, LogicalDirection.Forward);

        // One pixel in lies inside the 4 px red border. Six pixels in from the left and bottom
        // lies in the padding, which shows the blue background.
        Assert.Equal(Colors.Red, Pixel(frame, bounds.X + 1, bounds.Y + 1));
        Assert.Equal(Colors.Blue, Pixel(frame, bounds.X + 6, bounds.Bottom - 6));
        Assert.Equal(Colors.Blue, Pixel(frame, box.X + 3, box.Center.Y));
        // Just inside the caret rectangle at the run's start, the lime run background is painted.
        Assert.Equal(Colors.Lime, Pixel(frame, caret.X + 1, caret.Y + 1));
    }

    /// <summary>
    /// Reads one pixel from a locked bitmap. The byte offset is the row times RowBytes plus x times
    /// 4, so (10, 2) with a RowBytes of 2400 gives byte 4840. Coordinates are truncated to whole
    /// pixels. Rgba8888 stores the bytes as R, G, B, A, and any other format is read as B, G, R, A.
    /// </summary>
    internal static Color Pixel(WriteableBitmap bitmap, double x, double y)
    {
        using var buffer = bitmap.Lock();
        var offset = (int)y * buffer.RowBytes + (int)x * 4;
        var bgra = new byte[4];
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address + offset, bgra, 0, 4);
        return buffer.Format == global::Avalonia.Platform.PixelFormat.Rgba8888
            ? Color.FromArgb(bgra[3], bgra[0], bgra[1], bgra[2])
            : Color.FromArgb(bgra[3], bgra[2], bgra[1], bgra[0]);
    }

    [AvaloniaFact]
    public void Only_lines_near_the_viewport_are_realized_and_scrolling_follows()
    {
        var document = new FlowDocument();
        for (var i = 0; i < 10000; i++)
            document.Blocks.Add(Para("Paragraph " + i));
        var view = Show(document, 400, 300);
        var scrollable = (ILogicalScrollable)view;

        var realized = Realized(view);
        // Only 5 to 40 of the 10000 paragraphs are realized, yet the extent covers all of them.
        Assert.InRange(realized.Count, 5, 40);
        Assert.True(scrollable.Extent.Height > 10000 * 10);
        // One scroll step is three times the height of the first realized paragraph, within 3 px.
        Assert.Equal(3 * realized[0].Bounds.Height, scrollable.ScrollSize.Height, 3.0);

        // Offsets are clamped: a huge one goes to Extent minus Viewport, where the last paragraph
        // is realized, and a negative one goes back to zero.
        scrollable.Offset = new Vector(0, 1e9);
        Relayout(view);
        Assert.Equal(scrollable.Extent.Height - scrollable.Viewport.Height, scrollable.Offset.Y, 1);
        Assert.Contains(Realized(view), n => ReferenceEquals(n.Element, document.Blocks[^1]));
        Assert.InRange(Realized(view).Count, 5, 40);

        scrollable.Offset = new Vector(-5, -5);
        Assert.Equal(default, scrollable.Offset);
    }

    [AvaloniaFact]
    public void Edits_show_after_the_next_layout()
    {
        var run = new RichRun("short");
        var first = new Paragraph { Inlines = { run } };
        var item = new ListItem { Blocks = { Para("item") } };
        var list = new List { ListItems = { item, new ListItem { Blocks = { Para("other") } } } };
        var document = new FlowDocument { Blocks = { first, list } };
        var view = Show(document, 200);
        var height = Node<ParagraphNode>(view, first).Bounds.Height;

        // Each edit below only shows in node bounds after Relayout has run.
        run.Text = Long + Long;
        Relayout(view);
        var wrappedHeight = Node<ParagraphNode>(view, first).Bounds.Height;
        Assert.True(wrappedHeight > 2 * height);

        run.FontSize = 40;
        Relayout(view);
        Assert.True(Node<ParagraphNode>(view, first).Bounds.Height > wrappedHeight * 1.5);

        var listHeight = Node<ListNode>(view, list).Bounds.Height;
        list.ListItems.Remove(item);
        Relayout(view);
        Assert.True(Node<ListNode>(view, list).Bounds.Height < listHeight);

        var rows = new TableRowGroup { Rows = { new TableRow { Cells = { new TableCell { Blocks = { Para("a") } } } } } };
        document.Blocks.Add(new Table { RowGroups = { rows } });
        Relayout(view);
        var added = new TableCell { Blocks = { Para("added") } };
        rows.Rows!.Add(new TableRow { Cells = { added } });
        Relayout(view);
        Assert.True(Node<TableCellNode>(view, added).Bounds.Height > 10);

        // Inserting a paragraph at the front makes it the first realized node, and the next node
        // starts at or below its bottom.
        document.Blocks.Insert(0, Para("new first"));
        Relayout(view);
        Assert.Same(document.Blocks[0], Realized(view)[0].Element);
        Assert.True(Realized(view)[1].Bounds.Top >= Realized(view)[0].Bounds.Bottom - 0.5);

        first.Background = Brushes.Yellow;
        Relayout(view);
        Assert.Same(Brushes.Yellow, Node<ParagraphNode>(view, first).Element!.Background);
    }

    [AvaloniaFact]
    public void A_fixed_page_width_is_centred_and_page_padding_applies()
    {
        var document = new FlowDocument { PageWidth = 200, PagePadding = new Thickness(10, 20, 10, 0), Blocks = { Para("centred") } };
        var view = Show(document, 600, 300, scroll: false);
        var node = Realized(view)[0];
        var bounds = BoundsInView(view, node);

        // The 200 px page is centred in the 600 px view at (600 − 200) / 2 = 200, and the left
        // padding adds 10. Its width is 200 − 10 − 10 = 180, and the top padding puts it at y 20.
        Assert.Equal(200 + 10, bounds.X, 1);
        Assert.Equal(180, bounds.Width, 1);
        Assert.Equal(20, bounds.Y, 1);
    }

    /// <summary>
    /// Latin numbering has no zero digit: 26 is "z", 27 is "aa" and 703 is 26 + 676 + 1, which is
    /// "AAA". Roman numbering uses subtractive pairs. Disc markers ignore the number, and depth 1
    /// changes the glyph.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(TextMarkerStyle.Decimal, 0, "0.")]
    [InlineData(TextMarkerStyle.Decimal, 12, "12.")]
    [InlineData(TextMarkerStyle.LowerLatin, 26, "z.")]
    [InlineData(TextMarkerStyle.LowerLatin, 27, "aa.")]
    [InlineData(TextMarkerStyle.UpperLatin, 703, "AAA.")]
    [InlineData(TextMarkerStyle.LowerRoman, 4, "iv.")]
    [InlineData(TextMarkerStyle.LowerRoman, 9, "ix.")]
    [InlineData(TextMarkerStyle.UpperRoman, 1994, "MCMXCIV.")]
    [InlineData(TextMarkerStyle.Disc, 5, "\u2022")]
    [InlineData(TextMarkerStyle.Disc, 5, "\u25E6", 1)]
    public void Marker_numbering_follows_the_style(TextMarkerStyle style, int number, string expected, int depth = 0)
    {
        // The paragraph properties come from a default Paragraph's run properties with no
        // wrapping, and the marker text is read as the first text run.
        var properties = new GenericTextParagraphProperties(ParagraphNode.GetTextRunProperties(new Paragraph()), TextAlignment.Left, TextWrapping.NoWrap, double.NaN, 0);
        var run = (TextCharacters)new MarkerTextSource(properties, style, number, depth).GetTextRun(0)!;
        Assert.Equal(System.Text.RegularExpressions.Regex.Unescape(expected), run.Text.ToString());
    }

    [AvaloniaFact]
    public void Empty_list_items_keep_a_marker_and_a_line()
    {
        // The first item has no blocks and the list starts at 3. Both markers are still laid out,
        // the second sits below the first, and the empty item keeps a full line of height.
        var list = new List { MarkerStyle = TextMarkerStyle.UpperLatin, StartIndex = 3, ListItems = { new ListItem(), new ListItem { Blocks = { Para("b") } } } };
        var view = Show(new FlowDocument { Blocks = { list } });
        var markers = list.ListItems.Select(i => Node<ListItemNode>(view, i).GetVisualChildren().OfType<ListItemNodeMarker>().Single()).ToList();
        Assert.All(markers, m => Assert.True(m.HasLayout));
        Assert.True(BoundsInView(view, markers[1]).Top >= BoundsInView(view, markers[0]).Bottom - 0.5);
        Assert.True(Node<ListItemNode>(view, list.ListItems[0]).Bounds.Height > 10);
    }
}
