using Avalonia.Controls.Documents.Primitives.DocumentNodes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace Avalonia.Controls.Documents.Primitives;

/// <summary>
/// The template part <c>PART_ContentHost</c> of a <see cref="TextViewBase"/>: it holds the
/// realized document nodes as its visual and logical children. The text view measures and
/// arranges the nodes itself; the host keeps them in line order and tells the view when a node's
/// size changes on its own (after an edit).
/// </summary>
public class VirtualizingContentHost : Control
{
    /// <summary>
    /// The name of the template part.
    /// </summary>
    internal const string PartName = "PART_ContentHost";

    public VirtualizingContentHost()
    {
        // Lines scrolled partly out of the view are arranged past its edges.
        ClipToBounds = true;
    }

    /// <summary>
    /// Gets or sets a value indicating whether child size changes are kept from the text view;
    /// set while the view itself measures the host.
    /// </summary>
    internal bool SuppressMeasureInvalidation { get; set; }

    /// <summary>
    /// Gets the template a <see cref="TextViewBase"/> shows without any style: a border
    /// carrying the view's background and padding around the content host.
    /// </summary>
    internal static IControlTemplate CreateDefaultTemplate() =>
        new FuncControlTemplate<TextViewBase>((_, scope) =>
        {
            var host = new VirtualizingContentHost { Name = PartName };
            scope.Register(PartName, host);
            var border = new Border { Child = host };
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            return border;
        });

    /// <summary>
    /// Makes <paramref name="node"/> a child, at <paramref name="index"/> among the nodes placed in
    /// the current realization pass, so children stay in line order.
    /// </summary>
    internal void PlaceNode(DocumentNode node, int index)
    {
        if (node.Parent is null)
            LogicalChildren.Add(node);

        var current = VisualChildren.IndexOf(node);
        var target = index < VisualChildren.Count ? index : VisualChildren.Count;
        if (current < 0)
        {
            VisualChildren.Insert(target, node);
        }
        else if (current != target)
        {
            // Moving keeps the node attached, so it keeps its layout state.
            VisualChildren.Move(current, target < VisualChildren.Count ? target : VisualChildren.Count - 1);
        }
    }

    /// <summary>
    /// Removes <paramref name="node"/> from the children.
    /// </summary>
    internal void Recycle(DocumentNode node)
    {
        VisualChildren.Remove(node);
        LogicalChildren.Remove(node);
    }

    /// <summary>
    /// The realized nodes stacked: the widest node's width and the sum of their heights.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0, height = 0;
        foreach (var child in VisualChildren)
        {
            if (child is Layoutable layoutable)
            {
                width = System.Math.Max(width, layoutable.DesiredSize.Width);
                height += layoutable.DesiredSize.Height;
            }
        }

        return new Size(width, height);
    }

    /// <summary>
    /// The text view arranges the nodes after the host, at their scrolled positions.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize) => finalSize;

    /// <summary>
    /// Layout invalidates the host's measure when a child's desired size changes while the host
    /// is not measuring, which is how a node re-measured on its own (after an edit) shows up.
    /// </summary>
    protected override void OnMeasureInvalidated()
    {
        base.OnMeasureInvalidated();
        if (SuppressMeasureInvalidation)
            return;
        // New line heights move the positions of every later line, which only the view can
        // recompute.
        var view = TemplatedParent as Layoutable ?? this.FindAncestorOfType<TextViewBase>();
        view?.InvalidateMeasure();
    }
}
