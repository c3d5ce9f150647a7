/*
 * Embeds a Control in inline text. In the document it takes up one placeholder string, which is
 * inserted at its node on attach and reported as its length while detached. Changes to Child are
 * mirrored into LogicalChildren so the hosted control joins the logical tree.
 */
using System;
using Avalonia.Controls.Documents.TextModel;
using Avalonia.Metadata;

namespace Avalonia.Controls.Documents
{
    public class RichInlineUIContainer : RichInline
    {
        private const string ObjectReplacementCharacter = "￼";

        public static readonly StyledProperty<Control?> ChildProperty =
            AvaloniaProperty.Register<RichInlineUIContainer, Control?>(nameof(Child));

        static RichInlineUIContainer()
        {
            PropertyOptionsRegistry.Register(ChildProperty, DefaultMetadata.Inherits);
        }

        public RichInlineUIContainer()
        {
        }

        public RichInlineUIContainer(Control child)
        {
            Child = child;
        }

        [Content] public Control? Child
        {
            get => GetValue(ChildProperty);
            set => SetValue(ChildProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == ChildProperty)
            {
                // The old control is removed before the new one is added, so only the current
                // Child stays in LogicalChildren. A null old or new value skips its step.
                if (change.OldValue is Control oldChild)
                {
                    LogicalChildren.Remove(oldChild);
                }

                if (change.NewValue is Control newChild)
                {
                    LogicalChildren.Add(newChild);
                }
            }
        }

        /// <summary>
        /// This must match the text inserted in OnAttached so that the detached and attached
        /// lengths agree.
        /// </summary>
        internal override int GetDetachedLength() => ObjectReplacementCharacter.Length;

        internal override void OnAttached(TextDocument document)
        {
            base.OnAttached(document);

            if (AttachedNode is { } node)
            {
                document.InsertText(node, ObjectReplacementCharacter.AsMemory());
            }
        }
    }
}
