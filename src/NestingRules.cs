using System;
using Avalonia.LogicalTree;

namespace Avalonia.Controls.Documents;

/// <summary>
/// The rules a child must meet before a document element takes it.
/// </summary>
internal static class NestingRules
{
    /// <summary>
    /// Throws when <paramref name="child"/> may not be added under <paramref name="parent"/>.
    /// </summary>
    /// <param name="parent">The element the child is added to.</param>
    /// <param name="child">The element being added.</param>
    /// <param name="requireNoParent">Refuse a child that already belongs to another element.</param>
    /// <param name="checkAncestors">Refuse cycles and a hyperlink inside a hyperlink.</param>
    public static void ValidateChild(RichTextElement parent, RichTextElement child, bool requireNoParent, bool checkAncestors)
    {
        if (requireNoParent && (child.Parent != null || child.IsAttachedToDocument))
            throw new InvalidOperationException(
                $"The {child.GetType().Name} already has a parent; remove it from there first.");

        if (!checkAncestors)
            return;

        var insideHyperlink = false;
        for (ILogical? ancestor = parent; ancestor != null; ancestor = ancestor.LogicalParent)
        {
            if (ReferenceEquals(ancestor, child))
                throw new InvalidOperationException($"A {child.GetType().Name} cannot contain itself.");
            insideHyperlink |= ancestor is RichHyperlink;
        }

        if (insideHyperlink && ContainsHyperlink(child))
            throw new InvalidOperationException("A hyperlink cannot be nested inside another hyperlink.");
    }

    private static bool ContainsHyperlink(RichTextElement element)
    {
        if (element is RichHyperlink)
            return true;

        if (element is RichSpan span)
        {
            foreach (var inline in span.Inlines)
            {
                if (ContainsHyperlink(inline))
                    return true;
            }
        }

        return false;
    }
}
