using System.Collections.Generic;

namespace Avalonia.Controls.Documents;

/// <summary>
/// What a registered property changes in the view when its value does.
/// </summary>
internal enum DefaultMetadata
{
    /// <summary>Flows to the content; the view picks it up on the next layout.</summary>
    Inherits,
    /// <summary>Border line colours and styles.</summary>
    Border,
    /// <summary>The painted background.</summary>
    Background,
    /// <summary>Padding and border thickness: the space around the content.</summary>
    Spacing
}

/// <summary>
/// Tells for each document property how the view reacts to its changes.
/// </summary>
internal static class PropertyOptionsRegistry
{
    private static readonly Dictionary<AvaloniaProperty, DefaultMetadata> s_kinds = new();
    private static readonly object s_lock = new();

    /// <summary>
    /// Records the kind of <paramref name="property"/>; a property added to another owner is the same
    /// property, so a later registration replaces the earlier one.
    /// </summary>
    public static void Register(AvaloniaProperty property, DefaultMetadata kind)
    {
        lock (s_lock)
        {
            s_kinds[property] = kind;
        }
    }

    /// <summary>
    /// Tells whether <paramref name="property"/> was registered, and as which kind.
    /// </summary>
    public static bool IsRenderThemeProperty(AvaloniaProperty property, out DefaultMetadata kind)
    {
        lock (s_lock)
        {
            return s_kinds.TryGetValue(property, out kind);
        }
    }
}
