/*
 * Represents a line break as Environment.NewLine text, inserted at its node on attach and counted
 * by that length while detached.
 */
using System;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.Metadata;

namespace Avalonia.Controls.Documents
{
    [TrimSurroundingWhitespace]
    public class RichLineBreak : RichInline
    {
        public RichLineBreak()
        {
        }

        /// <summary>
        /// This is two characters on Windows and one elsewhere, so offsets differ by platform.
        /// </summary>
        internal override int GetDetachedLength() => Environment.NewLine.Length;

        internal override void OnAttached(TextDocument document)
        {
            base.OnAttached(document);

            if (AttachedNode is { } node)
            {
                document.InsertText(node, Environment.NewLine.AsMemory());
            }
        }
    }
}
