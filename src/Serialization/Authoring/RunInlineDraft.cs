using Avalonia.Controls.Documents.TextModel;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Authoring;

/// <summary>
/// A draft of a <see cref="RichRun"/>: a piece of text.
/// </summary>
[PublicAPI]
public class RunInlineDraft : InlineDraft
{
    /// <summary>
    /// Initializes a new instance of <see cref="RunInlineDraft"/>.
    /// </summary>
    /// <param name="text">The text of the run; <see langword="null"/> is taken as empty.</param>
    public RunInlineDraft(string text) : base(TextDocumentNodeKind.Run)
    {
        // The builder measures the run by this text, so a null would fail there instead of
        // giving an empty run.
        Text = text ?? string.Empty;
    }

    /// <summary>
    /// Gets the text of the run.
    /// </summary>
    public string Text { get; }
}
