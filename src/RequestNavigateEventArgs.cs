using System;
using Avalonia.Interactivity;

namespace Avalonia.Controls.Documents;

/// <summary>
/// Arguments of the navigation a pressed <see cref="RichHyperlink"/> asks for.
/// </summary>
public class RequestNavigateEventArgs : RoutedEventArgs
{
    /// <summary>
    /// Initializes a new instance for <paramref name="uri"/>, routed as <see cref="RichHyperlink.RequestNavigateEvent"/>.
    /// </summary>
    public RequestNavigateEventArgs(Uri uri) : base(RichHyperlink.RequestNavigateEvent)
    {
        Uri = uri;
    }

    /// <summary>
    /// Gets the target of the navigation.
    /// </summary>
    public Uri Uri { get; }
}
