/*
 * Shows flow documents in a headless window and reads back the document nodes the view realized,
 * so tests can check both layout and node structure. `Show` builds a `TextViewBase` for the
 * document, optionally wraps it in a `ScrollViewer`, opens the window and runs a layout pass
 * before returning. `AllNodes` and `Node` walk the realized trees depth first to find the node
 * made for a given element.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls.Documents.Primitives;
using Avalonia.Controls.Documents.Primitives.DocumentNodes;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Avalonia.Controls.Documents.Tests;

/// <summary>
/// Shows documents in a headless window and reads what the view realized.
/// </summary>
internal static class Harness
{
    public static Paragraph Para(string text) => new() { Inlines = { new RichRun(text) } };

    public static TextViewBase Show(FlowDocument document, double width = 400, double height = 300, bool scroll = true)
    {
        var view = new TextViewBase { Document = document };
        var window = new Window { Width = width, Height = height, Content = scroll ? new ScrollViewer { Content = view } : view };
        window.Show();
        // Run a layout pass straight away, so the view has realized nodes when `Show` returns.
        Relayout(view);
        return view;
    }

    public static void Relayout(TextViewBase view)
    {
        // Run queued dispatcher work first, so that work is in place before the layout update
        // measures and arranges the view.
        Dispatcher.UIThread.RunJobs();
        ((Window)TopLevel.GetTopLevel(view)!).UpdateLayout();
    }

    public static List<DocumentNode> Realized(TextViewBase view)
    {
        var nodes = new List<DocumentNode>();
        view.CopyRealizedNodes(nodes);
        return nodes;
    }

    /// <summary>All nodes of the realized trees, depth first.</summary>
    public static IEnumerable<DocumentNode> AllNodes(TextViewBase view) => Realized(view).SelectMany(Descend);

    /// <summary>
    /// Yields the node and then each child's subtree in order, so every parent comes before its
    /// descendants.
    /// </summary>
    private static IEnumerable<DocumentNode> Descend(DocumentNode node) =>
        new[] { node }.Concat(node is ContainerNode container ? container.ChildNodes.SelectMany(Descend) : Enumerable.Empty<DocumentNode>());

    /// <summary>
    /// Matches by reference, not equality; `Single` throws when the element has no node of type `T`
    /// or more than one.
    /// </summary>
    public static T Node<T>(TextViewBase view, RichTextElement element) where T : DocumentNode =>
        AllNodes(view).OfType<T>().Single(n => ReferenceEquals(n.Element, element));

    /// <summary>The node's bounds in the view's coordinates.</summary>
    public static Rect BoundsInView(TextViewBase view, Visual node) =>
        new(node.TranslatePoint(default, view)!.Value, node.Bounds.Size);
}
