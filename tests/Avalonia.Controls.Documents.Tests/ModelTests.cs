/*
 * Tests the text model behind `FlowDocument`: the joined text, each element's content offsets, the
 * nesting rules, edits through elements and through the `TextDocument`, context positions and
 * change notifications. Each test builds elements, attaches them to a document and reads the
 * result back through `document.TextDocument`.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Metadata;
using Xunit;

namespace Avalonia.Controls.Documents.Tests;

public class ModelTests
{
    private static Paragraph Para(params RichInline[] inlines)
    {
        var paragraph = new Paragraph();
        paragraph.Inlines.AddRange(inlines);
        return paragraph;
    }

    private static (int Start, int End) Offsets(RichTextElement element) =>
        (element.ContentStart!.Offset, element.ContentEnd!.Offset);

    [AvaloniaFact]
    public void Composed_document_holds_its_text_and_every_element_knows_its_place()
    {
        var link = InlineFactory.Hyperlink("link", new Uri("https://example.com/"));
        var control = new RichInlineUIContainer(new Border());
        var first = Para(new RichRun("ab"), InlineFactory.Bold("cd"), new RichLineBreak(), link, control,
            new RichSuperscript(new RichRun("e")), new RichSubscript(new RichRun("f")), InlineFactory.Italic("g"),
            InlineFactory.Underline("h"), InlineFactory.Span(new RichRun("i")));
        var item = new ListItem { Blocks = { Para(new RichRun("item")) } };
        var list = new List { ListItems = { item } };
        var cell = new TableCell { Blocks = { Para(new RichRun("cell")) } };
        ((IAddChild<Control>)cell).AddChild(new Border());
        var table = new Table { RowGroups = { new TableRowGroup { Rows = { new TableRow { Cells = { cell } } } } } };
        var section = new Section { Blocks = { Para(new RichRun("sec")) } };

        var document = new FlowDocument();
        document.Blocks.Add(first);
        document.Blocks.Add(list);
        document.Blocks.Add(table);
        document.Blocks.Add(section);
        document.Blocks.Add(new BlockUIContainer(new Border()));

        var nl = Environment.NewLine;
        var expected = "abcd" + nl + "link\uFFFCefghi" + "item" + "cell" + "sec";
        var text = document.TextDocument!;
        Assert.Equal(expected.Length, text.Length);
        Assert.Equal(expected, text.GetText(0, text.Length));
        // The first paragraph holds 14 characters besides the new line: "abcd" (4), "link" (4),
        // the control (1) and "efghi" (5).
        Assert.Equal((0, 14 + nl.Length), Offsets(first));
        Assert.Equal((4 + nl.Length, 8 + nl.Length), Offsets(link));
        Assert.Equal((8 + nl.Length, 9 + nl.Length), Offsets(control));
        Assert.Equal((14 + nl.Length, 18 + nl.Length), Offsets(item));
        // The list item's "item" fills 14+nl to 18+nl, so the cell's "cell" starts right after it.
        Assert.Equal((18 + nl.Length, 22 + nl.Length), Offsets(cell));
        Assert.True(section.IsAttachedToDocument);
        Assert.Same(text, cell.TextDocument);
    }

    [AvaloniaFact]
    public void Elements_added_before_or_after_attaching_end_up_the_same()
    {
        var before = new FlowDocument();
        before.Blocks.Add(new Section { Blocks = { Para(new RichRun("x"), new RichBold(new RichRun("yz"))) } });

        var after = new FlowDocument();
        var section = new Section();
        after.Blocks.Add(section);
        var paragraph = new Paragraph();
        section.Blocks.Add(paragraph);
        paragraph.Inlines.Add(new RichRun("x"));
        var bold = new RichBold();
        paragraph.Inlines.Add(bold);
        bold.Inlines.Add(new RichRun("yz"));

        // Building the tree before attaching it and attaching each piece one by one must give the
        // same text and offsets.
        Assert.Equal("xyz", before.TextDocument!.GetText(0, 3));
        Assert.Equal("xyz", after.TextDocument!.GetText(0, 3));
        // The bold span starts after the one-character "x" and covers "yz", so its content runs
        // from 1 to 3.
        Assert.Equal((1, 3), Offsets(bold));
        Assert.Equal(3, after.TextDocument.RootNode.Length);
    }

    [AvaloniaFact]
    public void Nesting_rules_refuse_a_second_parent_a_link_in_a_link_and_a_cycle()
    {
        var run = new RichRun("a");
        var first = Para(run);
        // The run already belongs to `first`, so giving it a second paragraph must throw.
        Assert.Throws<InvalidOperationException>(() => Para(run));

        var outer = new RichHyperlink();
        Assert.Throws<InvalidOperationException>(() => outer.Inlines.Add(new RichHyperlink()));
        // A hyperlink may not hold another hyperlink, even one wrapped in a span.
        Assert.Throws<InvalidOperationException>(() => outer.Inlines.Add(new RichSpan(new RichHyperlink())));

        var span = new RichSpan();
        var inner = new RichSpan();
        span.Inlines.Add(inner);
        // `inner` already sits inside `span`, so adding `span` to `inner` would close a cycle.
        Assert.Throws<InvalidOperationException>(() => inner.Inlines.Add(span));
        Assert.Throws<ArgumentNullException>(() => first.Inlines.Add(null!));
    }

    [AvaloniaFact]
    public void Editing_a_run_replaces_its_text_and_raises_the_change()
    {
        var run = new RichRun("hello");
        var tail = new RichRun("!");
        var document = new FlowDocument { Blocks = { Para(run, tail) } };
        var changes = new List<string?>();
        run.PropertyChanged += (_, e) =>
        {
            if (e.Property == RichRun.TextProperty)
                changes.Add(run.Text);
        };
        var invalidated = new List<TextNode>();
        document.TextDocument!.NodeInvalidated += invalidated.Add;

        // "hello" (5) becomes "goodbye" (7), so `tail` moves from (5, 6) to (7, 8).
        run.Text = "goodbye";

        Assert.Equal("goodbye!", document.TextDocument.GetText(0, 8));
        Assert.Contains("goodbye", changes);
        Assert.Equal((7, 8), Offsets(tail));
        Assert.Contains(run.AttachedNode!, invalidated);

        // Null text reads back as empty, and the document shrinks to just "!".
        run.Text = null;
        Assert.Equal("", run.Text);
        Assert.Equal("!", document.TextDocument.GetText(0, 1));
    }

    [AvaloniaFact]
    public void Removing_an_inline_deletes_its_text_and_adding_it_back_restores_it()
    {
        var bold = InlineFactory.Bold("bold");
        var paragraph = Para(new RichRun("a "), bold, new RichRun(" b"));
        var document = new FlowDocument { Blocks = { paragraph } };
        var text = document.TextDocument!;

        paragraph.Inlines.Remove(bold);
        // Removing the bold leaves "a " and " b", so two spaces meet. The detached bold keeps its
        // own inline.
        Assert.Equal("a  b", text.GetText(0, text.Length));
        Assert.False(bold.IsAttachedToDocument);
        Assert.Equal("bold", ((RichRun)bold.Inlines[0]).Text);

        paragraph.Inlines.Insert(1, bold);
        Assert.Equal("a bold b", text.GetText(0, text.Length));
        // Inserting it back at index 1 puts it after "a ", so it covers 2 to 6.
        Assert.Equal((2, 6), Offsets(bold));

        var lineBreak = new RichLineBreak();
        paragraph.Inlines.Add(lineBreak);
        // Moving the line break from index 3 to 0 puts its new line before all the text.
        paragraph.Inlines.Move(3, 0);
        Assert.Equal(Environment.NewLine + "a bold b", text.GetText(0, text.Length));
        paragraph.Inlines.Remove(lineBreak);
        Assert.Equal("a bold b", text.GetText(0, text.Length));

        var section = new Section();
        document.Blocks.Add(section);
        document.Blocks.Remove(paragraph);
        section.Blocks.Add(paragraph);
        // Moving the paragraph from the document into a section keeps its text at the same
        // offsets.
        Assert.Equal("a bold b", text.GetText(0, text.Length));
        paragraph.Inlines[0] = new RichRun("A ");
        Assert.Equal("A bold b", text.GetText(0, text.Length));
        paragraph.Inlines.Clear();
        Assert.Equal(0, text.Length);
        // The section holds nothing else, so once the paragraph is empty its node length is 0.
        Assert.Equal(0, section.AttachedNode!.Length);
    }

    [AvaloniaFact]
    public void Offsets_stay_right_after_an_edit_in_the_middle_of_a_nested_tree()
    {
        var deep = new RichRun("deep");
        var cellRun = new RichRun("cell");
        var after = new RichRun("after");
        var list = new List { ListItems = { new ListItem { Blocks = { Para(new RichRun("one"), new RichItalic(new RichBold(deep))) } } } };
        var table = new Table { RowGroups = { new TableRowGroup { Rows = { new TableRow { Cells = { new TableCell { Blocks = { Para(cellRun) } } } } } } } };
        var document = new FlowDocument { Blocks = { list, table, Para(after) } };
        var version = document.TextDocument!.Version;

        // "deep" becomes "deeper!" (7). It follows "one" (3), so it covers 3 to 10; "cell" then
        // covers 10 to 14 and "after" 14 to 19.
        deep.Text = "deeper!";
        Assert.True(document.TextDocument.Version > version);
        Assert.Equal((3, 10), Offsets(deep));
        Assert.Equal((10, 14), Offsets(cellRun));
        Assert.Equal((14, 19), Offsets(after));

        // The new 4-character paragraph "new " shifts "after" by 4, to 18 to 23.
        list.ListItems[0].Blocks.Insert(0, Para(new RichRun("new ")));
        Assert.Equal((18, 23), Offsets(after));
        Assert.Equal("onedeeper!", document.TextDocument.GetText(4, 10));

        // The text starts "new onedeeper!"; deleting 4 characters at offset 2 removes "w on" and
        // leaves "needeeper!". "after" moves back by 4.
        document.TextDocument.DeleteContent(2, 4);
        Assert.Equal("needeeper!", document.TextDocument.GetText(0, 10));
        Assert.Equal((14, 19), Offsets(after));

        // Replacing the first 4 characters "need" with "NEW" shortens the text by 1, so "after"
        // moves to 13 to 18.
        document.TextDocument.ReplaceText(0, 4, "NEW".AsMemory());
        Assert.Equal("NEW", document.TextDocument.GetText(0, 3));
        Assert.Equal((13, 18), Offsets(after));

        // A node with no document still sums its earlier siblings' lengths.
        var parent = TextNodeFactory.CreateNode(TextDocumentNodeKind.Paragraph, 0, 0);
        var second = TextNodeFactory.CreateNode(TextDocumentNodeKind.Run, 0, 4);
        parent.AppendChild(TextNodeFactory.CreateNode(TextDocumentNodeKind.Run, 0, 3));
        parent.AppendChild(second);
        // The first child is 3 long, so `second` starts at 3 even though neither node is in a
        // document.
        Assert.Equal(3, second.DocumentStart);
    }

    [AvaloniaFact]
    public void Context_positions_step_into_and_out_of_an_empty_paragraph()
    {
        var first = Para(new RichRun("ab"));
        var empty = new Paragraph();
        var last = Para(new RichRun("cd"));
        var document = new FlowDocument { Blocks = { first, empty, last } };
        var text = document.TextDocument!;

        var start = text.FindFirstContextPosition(text.ContentStart)!;
        Assert.Same(first.AttachedNode, text.GetNodeAtPosition(start));

        // The empty paragraph has no characters, so the next context position stays at offset 2
        // and differs only by its node.
        var inEmpty = text.GetNextContextPosition(first.ContentStart!)!;
        Assert.Equal(2, inEmpty.Offset);
        Assert.Same(empty.AttachedNode, inEmpty.Node);

        // The last paragraph also starts at offset 2. It is the final block, so no position
        // follows it.
        var inLast = text.GetNextContextPosition(inEmpty)!;
        Assert.Equal(2, inLast.Offset);
        Assert.Same(last.AttachedNode, inLast.Node);
        Assert.Null(text.GetNextContextPosition(inLast));

        // Walking backward from the last paragraph visits the same nodes in reverse.
        var back = text.GetPreviousContextPosition(last.ContentStart!)!;
        Assert.Same(empty.AttachedNode, back.Node);
        Assert.Same(first.AttachedNode, text.GetPreviousContextPosition(back)!.Node);
        Assert.Same(last.AttachedNode, text.FindLastContextPosition(text.ContentEnd)!.Node);

        // One offset, two sides: backward leans into the first paragraph's text, forward into the empty one.
        Assert.Same(first.Inlines[0].AttachedNode, text.GetTextPositionFromOffset(2, LogicalDirection.Backward)!.Node);
        Assert.Same(empty.AttachedNode, text.GetTextPositionFromOffset(2, LogicalDirection.Forward)!.Node);
        // The first paragraph's content ends at 2 and the range starts at 2; touching ends count
        // as overlap.
        Assert.True(first.ContentRange!.Overlaps(new TextRange(inEmpty, inLast)));
        var head = new TextRange(text.GetTextPositionFromOffset(0, LogicalDirection.Forward)!, text.GetTextPositionFromOffset(1, LogicalDirection.Forward)!);
        // The last paragraph's content starts at 2, past the range's end at 1, so they do not
        // overlap.
        Assert.False(last.ContentRange!.Overlaps(head));
    }

    [AvaloniaFact]
    public void Top_level_inserts_and_removals_report_their_index_change()
    {
        var document = new FlowDocument { Blocks = { Para(new RichRun("a")), Para(new RichRun("b")) } };
        var changes = new List<(int, int, int)>();
        document.ChildIndexChanged += (_, _) =>
        {
            // Reads the change while the event is being raised.
            var change = document.GetPendingIndexChange()!.Value;
            changes.Add((change.FirstValue, change.SecondValue, change.ThirdValue));
        };

        document.Blocks.Insert(1, Para(new RichRun("x")));
        document.Blocks.RemoveAt(0);
        document.Blocks[0].Padding = new Thickness(1);

        // One entry each for the insert at index 1 and the removal at index 0. The padding change
        // is not structural and adds no entry.
        Assert.Equal(new[] { (1, 0, 1), (0, 1, 0) }, changes);
        // After the insert and removal, "x" and "b" remain.
        Assert.Equal("xb", document.TextDocument!.GetText(0, 2));
    }

    [AvaloniaFact]
    public void Property_changes_reach_the_document_by_kind()
    {
        var run = new RichRun("a");
        var paragraph = Para(run);
        var document = new FlowDocument { Blocks = { paragraph } };
        var properties = new List<AvaloniaProperty>();
        var invalidated = new List<TextNode>();
        document.TextDocument!.NodePropertyChanged += (_, e) => properties.Add(e.Property);
        document.TextDocument.NodeInvalidated += invalidated.Add;

        paragraph.Background = Media.Brushes.Red;
        Assert.Contains(TextElement.BackgroundProperty, properties);
        // A background change reports the property but invalidates no node.
        Assert.Empty(invalidated);

        run.FontSize = 30;
        // A font size change invalidates the run's own node.
        Assert.Contains(run.AttachedNode!, invalidated);
        Assert.Same(document, paragraph.GetLogicalParent());
    }
}
