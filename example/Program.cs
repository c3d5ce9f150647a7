using System;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Documents.Primitives;
using Avalonia.Controls.Documents.Primitives.DocumentNodes;
using Avalonia.Controls.Documents.Serialization.Snapshot;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

namespace Avalonia.Controls.Documents.Example;

/// <summary>
/// Shows a document composed in code with one of each element in a <see cref="TextViewBase"/>, or, with
/// <c>--snapshot N</c>, a document of N paragraphs loaded from a snapshot.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args) =>
        AppBuilder.Configure(() => new App(args)).UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime(args);

    private sealed class App(string[] args) : Application
    {
        public override void Initialize() => Styles.Add(new FluentTheme());

        public override void OnFrameworkInitializationCompleted()
        {
            // The snapshot path runs only when "--snapshot" is followed by an argument that parses
            // as an integer. A trailing flag or a non-number falls back to the composed document.
            var snapshotIndex = Array.IndexOf(args, "--snapshot");
            // A count of 0 passes the check and yields an empty bulk text with no paragraph
            // ranges.
            var document = snapshotIndex >= 0 && snapshotIndex + 1 < args.Length && int.TryParse(args[snapshotIndex + 1], out var count)
                ? LoadSnapshot(count)
                : Compose();

            var view = new TextViewBase { Document = document, PagePadding = new Thickness(24) };
            // Every hyperlink's navigate request bubbles up to the view, so one handler here
            // covers all links. It only prints the URI. Marking the request handled stops it from
            // routing further.
            view.AddHandler(RichHyperlink.RequestNavigateEvent, (_, e) =>
            {
                Console.WriteLine(e.Uri);
                e.Handled = true;
            });

            // Only the classic desktop lifetime gets a window. Under any other lifetime the view
            // is built but never shown.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new Window
                {
                    Title = "Avalonia.Controls.Documents example",
                    Width = 800,
                    Height = 600,
                    Content = new ScrollViewer { Content = view }
                };
            }

            base.OnFrameworkInitializationCompleted();
        }
    }

    /// <summary>
    /// Builds one of each element kind so that every node type gets laid out and drawn at least
    /// once.
    /// </summary>
    private static FlowDocument Compose()
    {
        var paragraph = new Paragraph
        {
            Inlines =
            {
                new RichRun("Plain, "),
                InlineFactory.Bold("bold"),
                new RichRun(", "),
                InlineFactory.Italic("italic"),
                new RichRun(", "),
                InlineFactory.Underline("underlined"),
                new RichRun(", E = mc"),
                new RichSuperscript(new RichRun("2")),
                new RichRun(" and H"),
                new RichSubscript(new RichRun("2")),
                new RichRun("O."),
                new RichLineBreak(),
                new RichRun("After a line break: "),
                Link("a link", "https://avaloniaui.net/"),
                new RichRun(" and an inline control "),
                new RichInlineUIContainer(new Button { Content = "Button" }),
                new RichRun(".")
            }
        };

        // The numbered list goes into the item's Blocks after the item's own paragraph, so it
        // appears beneath that item's text.
        var nested = new List { MarkerStyle = TextMarkerStyle.Decimal };
        nested.ListItems.Add(Item("First numbered item"));
        nested.ListItems.Add(Item("Second numbered item"));
        var bullets = new List { MarkerStyle = TextMarkerStyle.Disc };
        bullets.ListItems.Add(Item("A bullet"));
        var withNested = Item("A bullet holding a numbered list");
        withNested.Blocks.Add(nested);
        bullets.ListItems.Add(withNested);

        // The two fixed columns add up to 400 wide. The header cell below spans both of them.
        var table = new Table { Columns = { new TableColumn { Width = new GridLength(160) }, new TableColumn { Width = new GridLength(240) } } };
        var rows = new TableRowGroup();
        var header = new TableRow();
        header.Cells.Add(Cell("Spanning two columns", 2));
        var row = new TableRow();
        row.Cells.Add(Cell("Left cell", 1));
        row.Cells.Add(Cell("Right cell with more text that wraps inside its column", 1));
        rows.Rows!.Add(header);
        rows.Rows.Add(row);
        table.RowGroups!.Add(rows);

        var section = new Section
        {
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.SteelBlue,
            Background = Brushes.AliceBlue,
            Padding = new Thickness(8),
            Blocks = { new Paragraph { Inlines = { new RichRun("A section with a border and a background.") } } }
        };

        var document = new FlowDocument();
        document.Blocks.Add(paragraph);
        document.Blocks.Add(bullets);
        document.Blocks.Add(table);
        document.Blocks.Add(section);
        document.Blocks.Add(new BlockUIContainer(new Slider { Minimum = 0, Maximum = 100, Value = 40, Width = 300, HorizontalAlignment = HorizontalAlignment.Left }));
        return document;
    }

    private static RichHyperlink Link(string text, string uri)
    {
        var link = InlineFactory.Hyperlink(text, new Uri(uri));
        link.Foreground = Brushes.RoyalBlue;
        link.TextDecorations = TextDecorations.Underline;
        return link;
    }

    private static ListItem Item(string text) => new() { Blocks = { new Paragraph { Inlines = { new RichRun(text) } } } };

    private static TableCell Cell(string text, int columnSpan) => new()
    {
        ColumnSpan = columnSpan,
        BorderThickness = new Thickness(1),
        BorderBrush = Brushes.Gray,
        Padding = new Thickness(4),
        Blocks = { new Paragraph { Inlines = { new RichRun(text) } } }
    };

    /// <summary>
    /// All paragraphs share one bulk text, and their ranges are laid end to end. For example, with
    /// count 2 each line is 41 characters long, giving ranges (0, 41) and (41, 41).
    /// </summary>
    private static FlowDocument LoadSnapshot(int count)
    {
        var text = new StringBuilder();
        var builder = DocumentSnapshotBuilder.Create();
        var lengths = new int[count];
        for (var i = 0; i < count; i++)
        {
            var line = $"Paragraph {i + 1} of {count}, loaded from a snapshot.";
            lengths[i] = line.Length;
            text.Append(line);
        }

        // The bulk text has to be set before any range is added. The builder throws if a range
        // comes first, or if bulk text is set after a paragraph has been added.
        builder.SetBulkText(text.ToString().AsMemory());
        var offset = 0;
        foreach (var length in lengths)
        {
            // Each range must start exactly where the previous one ended. A gap or a negative
            // start or length throws.
            builder.AddParagraphRange(offset, length);
            offset += length;
        }

        var document = new FlowDocument();
        // Load builds the text tree from the snapshot. Elements for its nodes are made later, only
        // when something asks for them.
        document.Load(builder.Build());
        return document;
    }
}
