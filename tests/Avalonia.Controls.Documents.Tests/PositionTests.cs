/*
 * Headless layout tests that show a FlowDocument in a view through Harness.Show and check how the
 * view maps points to text positions, positions to caret rectangles, lines to their neighbours,
 * positions into the scrolled viewport, selections to rectangles and text, and pointer input to
 * hyperlink events. Most tests first show the document and then query the view's methods with
 * positions taken from the document's TextDocument or from element ContentStart and ContentEnd.
 * After EnsurePositionVisible or BringIntoView, each test calls Relayout before reading offsets or
 * rectangles, because the scroll only takes effect in the next layout pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls.Documents.Primitives;
using Avalonia.Controls.Documents.Primitives.DocumentNodes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using static Avalonia.Controls.Documents.Tests.Harness;

namespace Avalonia.Controls.Documents.Tests;

public class PositionTests
{
    /// <summary>
    /// The string is 72 characters long, so two copies give a 144-character paragraph that wraps
    /// over several lines at the narrow view widths used here.
    /// </summary>
    private const string Long = "The quick brown fox jumps over the lazy dog and keeps running far away. ";

    /// <summary>
    /// Builds one block of each kind: a wrapping paragraph, an empty paragraph, a two-item list, a
    /// two-column table and a last paragraph. The out parameters hand back the elements that the
    /// tests later look up by position. Both table columns are fixed at 100, so the right cell's
    /// content starts at least 100 px from the left edge.
    /// </summary>
    private static FlowDocument Mixed(out Paragraph wrapped, out Paragraph empty, out TableCell right)
    {
        wrapped = Para(Long + Long);
        empty = new Paragraph();
        right = new TableCell { Blocks = { Para("right") } };
        return new FlowDocument
        {
            Blocks =
            {
                wrapped,
                empty,
                new List { ListItems = { new ListItem { Blocks = { Para("item one") } }, new ListItem { Blocks = { Para("item two") } } } },
                new Table
                {
                    Columns = { new TableColumn { Width = new GridLength(100) }, new TableColumn { Width = new GridLength(100) } },
                    RowGroups = { new TableRowGroup { Rows = { new TableRow { Cells = { new TableCell { Blocks = { Para("left") } }, right } } } } }
                },
                Para("last")
            }
        };
    }

    [AvaloniaFact]
    public void Points_map_to_positions_and_positions_to_caret_rectangles()
    {
        var document = Mixed(out var wrapped, out var empty, out var right);
        var view = Show(document, 250);

        // The caret for offset 4 has zero width and the height of its line, and it sits on the
        // first line of the wrapped paragraph.
        var caret = view.GetRectangleFromTextPosition(document.TextDocument!.GetTextPositionFromOffset(4, LogicalDirection.Forward)!, LogicalDirection.Forward);
        Assert.True(caret.Height > 10);
        Assert.Equal(0, caret.Width);
        // A point one pixel right of the caret, at its vertical centre, hit-tests back to offset
        // 4, so the two mappings round-trip.
        var hit = view.GetTextPositionFromPoint(new Point(caret.X + 1, caret.Center.Y), false)!;
        Assert.Equal(4, hit.Offset);

        // An empty paragraph still gets a caret one line tall, placed at or below the bottom of
        // the wrapped paragraph's last line. The 0.5 allows for rounding.
        var emptyCaret = view.GetRectangleFromTextPosition(empty.ContentStart!, LogicalDirection.Forward);
        Assert.True(emptyCaret.Height > 10);
        Assert.True(emptyCaret.Top >= view.GetRectangleFromTextPosition(wrapped.ContentEnd!, LogicalDirection.Backward).Bottom - 0.5);
        // Hit-testing the empty caret's centre lands in the empty paragraph's own node, not in a
        // neighbouring block.
        Assert.Same(empty.AttachedNode, view.GetTextPositionFromPoint(emptyCaret.Center, false)!.Node);

        var cellCaret = view.GetRectangleFromTextPosition(right.ContentStart!, LogicalDirection.Forward);
        // The first column is 100 wide, so the right cell's caret starts at x 100 or beyond.
        Assert.True(cellCaret.X >= 100);
        var inCell = view.GetTextPositionFromPoint(new Point(cellCaret.X + 2, cellCaret.Center.Y), false)!;
        // A point two pixels into the cell resolves to an offset inside that cell's content range
        // and not in the left cell.
        Assert.InRange(inCell.Offset, right.ContentStart!.Offset, right.ContentEnd!.Offset);
    }

    [AvaloniaFact]
    public void Snapping_takes_the_ends_above_and_below_and_no_snap_gives_null()
    {
        var document = new FlowDocument { Blocks = { Para("first"), Para("second") } };
        // At 300 by 300 with scrolling off, the two short paragraphs fill only the top of the
        // view, so y 290 lies below all content.
        var view = Show(document, 300, 300, scroll: false);

        // With snapping on, a point above the first line snaps to offset 0 and a point below the
        // last line snaps to the document length. With snapping off, the same point below gives
        // null.
        Assert.Equal(0, view.GetTextPositionFromPoint(new Point(5, -20), true)!.Offset);
        Assert.Equal(document.TextDocument!.Length, view.GetTextPositionFromPoint(new Point(5, 290), true)!.Offset);
        Assert.Null(view.GetTextPositionFromPoint(new Point(5, 290), false));

        var empty = Show(new FlowDocument(), scroll: false);
        // A document with no blocks still reports a caret one line tall at its start.
        Assert.True(empty.GetRectangleFromTextPosition(empty.Document!.TextDocument!.ContentStart, LogicalDirection.Forward).Height > 10);
    }

    [AvaloniaFact]
    public void Lines_are_walked_in_order_through_every_kind_of_block()
    {
        var document = Mixed(out var wrapped, out _, out _);
        var view = Show(document, 250, 600);

        var lines = new List<ITextLine>();
        // Walks forward from the first position through GetNextLine until it returns null. The
        // count guard stops the loop if the walk ever cycles.
        for (var line = view.GetLineFromPosition(document.TextDocument!.ContentStart.CreatePointer(0, LogicalDirection.Forward)!); line != null; line = view.GetNextLine(line))
        {
            lines.Add(line);
            Assert.True(lines.Count < 50);
        }

        var wrappedLines = Node<ParagraphNode>(view, wrapped).TextLayout!.TextLines.Count;
        // One entry per line: the wrapped paragraph's own layout lines, one for the empty
        // paragraph, one for each list item, one for each table cell and one for the last
        // paragraph. For example, a four-line wrap gives 4 + 1 + 2 + 2 + 1 = 10.
        Assert.Equal(wrappedLines + 1 + 2 + 2 + 1, lines.Count);
        Assert.All(lines.Zip(lines.Skip(1)), p => Assert.True(p.Second.StartPosition.Offset >= p.First.StartPosition.Offset));
        // The line right after the wrapped paragraph's lines belongs to the empty paragraph and
        // has length 0.
        Assert.Equal(0, lines[wrappedLines].Length);

        var back = new List<ITextLine>();
        // Walking back from the last line with GetPreviousLine must visit the same lines in
        // reverse, which the next assertion checks by comparing start offsets.
        for (var line = lines[^1]; line != null; line = view.GetPreviousLine(line))
            back.Add(line);
        Assert.Equal(lines.Select(l => l.StartPosition.Offset).Reverse(), back.Select(l => l.StartPosition.Offset));

        var secondLine = lines[1];
        // A position three characters into the second line maps back to that line's start offset.
        var start = view.GetPositionAtLineStart(document.TextDocument.GetTextPositionFromOffset(secondLine.StartPosition.Offset + 3, LogicalDirection.Forward)!)!;
        Assert.Equal(secondLine.StartPosition.Offset, start.Offset);
        var end = view.GetPositionAtLineEnd(start)!;
        Assert.Equal(secondLine.EndPosition.Offset, end.Offset);
        // The line end uses Backward direction, so the caret stays at the end of this line and
        // does not jump to the start of the next one.
        Assert.Equal(LogicalDirection.Backward, end.LogicalDirection);

        // The caret x of offset 5 on the first line is used to find the position at the same x on
        // the line below. The 6 px tolerance allows for landing on the nearest character boundary.
        var x = view.GetRectangleFromTextPosition(document.TextDocument.GetTextPositionFromOffset(5, LogicalDirection.Forward)!, LogicalDirection.Forward).X;
        var below = view.GetPositionAtLineX(lines[1], x)!;
        Assert.Equal(x, view.GetRectangleFromTextPosition(below, below.LogicalDirection).X, 6.0);
        // Starting from the very first position, the first visible line belongs to the same
        // element as the first walked line.
        Assert.Same(lines[0].ContainingElement, view.GetVisibleLineAtOrAfter(document.TextDocument.ContentStart.CreatePointer(0, LogicalDirection.Forward)!)!.ContainingElement);
    }

    [AvaloniaFact]
    public void Positions_and_controls_are_scrolled_into_view()
    {
        var document = new FlowDocument();
        for (var i = 0; i < 200; i++)
            document.Blocks.Add(Para("Paragraph " + i));
        var button = new Button { Content = "far" };
        document.Blocks.Add(new BlockUIContainer(button));
        // Two hundred paragraphs and a trailing button in a 200 px tall view give content far
        // taller than the viewport, so each call below has to scroll.
        var view = Show(document, 300, 200);
        // The view is read through ILogicalScrollable to get Offset, Viewport and Extent.
        var scrollable = (Avalonia.Controls.Primitives.ILogicalScrollable)view;
        // The document element's own ends are placed like the text document's.
        Assert.Same(view.GetLineFromPosition(document.TextDocument!.ContentStart)!.ContainingElement, view.GetLineFromPosition(document.ContentStart!)!.ContainingElement);

        // Scrolls paragraph 150 into view. Its caret top must then fall inside the viewport, with
        // 0.5 px of rounding allowed.
        view.EnsurePositionVisible(document.Blocks[150].ContentStart!);
        Relayout(view);
        Assert.True(scrollable.Offset.Y > 0);
        var rect = view.GetRectangleFromTextPosition(document.Blocks[150].ContentStart!, LogicalDirection.Forward);
        Assert.InRange(rect.Top, -0.5, scrollable.Viewport.Height);

        var before = scrollable.Offset.Y;
        // The document end lies well below paragraph 150, so the offset grows by more than 500.
        // The end rectangle is the same whether it is taken from the FlowDocument or from its
        // TextDocument.
        view.EnsurePositionVisible(document.ContentEnd!);
        Relayout(view);
        Assert.True(scrollable.Offset.Y > before + 500);
        var end = view.GetRectangleFromTextPosition(document.ContentEnd!, LogicalDirection.Backward);
        Assert.Equal(view.GetRectangleFromTextPosition(document.TextDocument!.ContentEnd, LogicalDirection.Backward), end);
        Assert.True(end.Height > 10);

        // Paragraph 198 fits in the view without scrolling to the bottom, so the offset stays more
        // than 1 px short of the maximum, which is Extent minus Viewport.
        view.EnsurePositionVisible(document.Blocks[198].ContentStart!);
        Relayout(view);
        Assert.True(scrollable.Offset.Y < scrollable.Extent.Height - scrollable.Viewport.Height - 1);
        // Bringing the button into view scrolls all the way to the maximum offset, so a control
        // hosted in a BlockUIContainer takes part in bring-into-view.
        button.BringIntoView();
        Relayout(view);
        Assert.Equal(scrollable.Extent.Height - scrollable.Viewport.Height, scrollable.Offset.Y, 1);
    }

    [AvaloniaFact]
    public void Selection_across_paragraphs_gives_rectangles_and_text()
    {
        var first = Para("Hello world");
        var second = Para("Second paragraph");
        var document = new FlowDocument { Blocks = { first, second, new List { ListItems = { new ListItem { Blocks = { Para("item") } } } } } };
        var view = Show(document, 400);
        var text = document.TextDocument!;
        // Offsets run 0–10 for "Hello world" and start at 11 for "Second paragraph", with no
        // separator character between paragraphs. The range 6 to 17 therefore covers "world" and
        // then "Second".
        var selection = new TextRange(text.GetTextPositionFromOffset(6, LogicalDirection.Forward)!, text.GetTextPositionFromOffset(17, LogicalDirection.Backward)!);

        // Each realized node adds the rectangles and text of its own part of the selection.
        // Joining them in realized order rebuilds the whole selection.
        var realized = Realized(view);
        var rects = realized.SelectMany(n => n.GetSelectionRects(selection)).ToList();
        var selected = string.Concat(realized.SelectMany(n => n.GetSelectionText(selection)));

        Assert.Equal("worldSecond", selected);
        // There is one rectangle per paragraph touched, and the second one sits at or below the
        // first.
        Assert.Equal(2, rects.Count);
        Assert.True(rects[1].Top >= rects[0].Bottom - 0.5);
        // The first rectangle starts at the caret x of the selection start, within 1 px.
        Assert.Equal(view.GetRectangleFromTextPosition(selection.Start, LogicalDirection.Forward).X, rects[0].X, 1);

        var all = new TextRange(text.ContentStart, text.ContentEnd);
        // Selecting everything concatenates every paragraph's text, including the list item's,
        // with no separators.
        Assert.Equal("Hello worldSecond paragraphitem", string.Concat(realized.SelectMany(n => n.GetSelectionText(all))));
    }

    [AvaloniaFact]
    public void Pressing_a_link_raises_its_events_and_hovering_shows_the_tip()
    {
        var link = InlineFactory.Hyperlink("a link", new Uri("https://example.com/"));
        // Padding and a border shift the text; the pointer still finds the link.
        var paragraph = new Paragraph { Padding = new Thickness(60, 20, 0, 0), BorderThickness = new Thickness(2), Inlines = { new RichRun("Go to "), link } };
        var view = Show(new FlowDocument { Blocks = { paragraph } }, 400, 200, scroll: false);
        // The headless MouseMove and MouseDown calls take window coordinates, so every view point
        // is converted with TranslatePoint.
        var window = (Window)TopLevel.GetTopLevel(view)!;
        var order = new List<string>();
        // The link's own handler and a routed handler on the view both record into one list, so
        // the test can check the order in which they run.
        link.RequestNavigate += (_, e) => order.Add("link " + e.Uri);
        view.AddHandler(RichHyperlink.RequestNavigateEvent, (_, _) => order.Add("routed"));

        var caret = view.GetRectangleFromTextPosition(link.ContentStart!, LogicalDirection.Forward);
        // Five pixels right of the link's start caret, at line centre, lies inside the link's
        // first character.
        var point = view.TranslatePoint(new Point(caret.X + 5, caret.Center.Y), window)!.Value;
        window.MouseMove(point);
        // RunJobs lets queued dispatcher work run before the tooltip and the pointer-over
        // pseudo-class are checked.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(new Uri("https://example.com/"), ToolTip.GetTip(view));
        Assert.Contains(":pointerover", link.Classes);

        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        // A press and release on the link raises the link's own event first and then the routed
        // event on the view.
        Assert.Equal(new[] { "link https://example.com/", "routed" }, order);

        // Moving onto plain text in the same paragraph clears the hand cursor.
        var node = Node<ParagraphNode>(view, paragraph);
        Assert.NotNull(node.Cursor);
        var plain = view.GetRectangleFromTextPosition(paragraph.ContentStart!, LogicalDirection.Forward);
        window.MouseMove(view.TranslatePoint(new Point(plain.X + 5, plain.Center.Y), window)!.Value);
        Assert.Null(node.Cursor);

        // The pointer leaves the link through the lower part of the 200 px tall window, after
        // which the link must lose its pointer-over class.
        window.MouseMove(new Point(point.X, 190));
        window.MouseMove(new Point(390, 190));
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain(":pointerover", link.Classes);
    }

    [AvaloniaFact]
    public void A_handled_link_event_stops_the_routed_event()
    {
        var link = InlineFactory.Hyperlink("link", new Uri("https://example.com/"));
        var view = Show(new FlowDocument { Blocks = { new Paragraph { Inlines = { link } } } }, 300, 100, scroll: false);
        var window = (Window)TopLevel.GetTopLevel(view)!;
        var routed = 0;
        // Marking the link's event handled must keep the routed handler on the view from running
        // and leave the link not visited.
        link.RequestNavigate += (_, e) => e.Handled = true;
        view.AddHandler(RichHyperlink.RequestNavigateEvent, (_, _) => routed++);

        var caret = view.GetRectangleFromTextPosition(link.ContentStart!, LogicalDirection.Forward);
        var point = view.TranslatePoint(new Point(caret.X + 5, caret.Center.Y), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(0, routed);
        Assert.False(link.IsVisited);
    }
}
