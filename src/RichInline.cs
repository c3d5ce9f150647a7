/*
 * Defines the base for inline content that has two inheritable text properties: text decorations
 * and baseline alignment. Each is registered with inheritance in Avalonia and again in
 * PropertyOptionsRegistry. CopyInheritedPropertiesTo copies them onto another inline after the
 * base class has copied its own properties.
 */
using Avalonia.Media;

namespace Avalonia.Controls.Documents
{
    /// <summary>
    /// Abstract class that represents a non-breaking chunk of formatted text.
    /// </summary>
    public abstract class RichInline : RichTextElement
    {
        /// <summary>
        /// It is registered as attached with RichInline as both owner and host, so only RichInline
        /// elements can carry it.
        /// </summary>
        public static readonly AttachedProperty<TextDecorationCollection?> TextDecorationsProperty =
            AvaloniaProperty.RegisterAttached<RichInline, RichInline, TextDecorationCollection?>(nameof(TextDecorations),
                inherits: true);

        public static readonly StyledProperty<BaselineAlignment> BaselineAlignmentProperty =
            AvaloniaProperty.Register<RichInline, BaselineAlignment>(nameof(BaselineAlignment),
                defaultValue: BaselineAlignment.Baseline, inherits: true);

        static RichInline()
        {
            PropertyOptionsRegistry.Register(TextDecorationsProperty, DefaultMetadata.Inherits);
            PropertyOptionsRegistry.Register(BaselineAlignmentProperty, DefaultMetadata.Inherits);
        }

        public TextDecorationCollection? TextDecorations
        {
            get => GetValue(TextDecorationsProperty);
            set => SetValue(TextDecorationsProperty, value);
        }

        public BaselineAlignment BaselineAlignment
        {
            get => GetValue(BaselineAlignmentProperty);
            set => SetValue(BaselineAlignmentProperty, value);
        }

        internal override void CopyInheritedPropertiesTo(RichTextElement target)
        {
            base.CopyInheritedPropertiesTo(target);

            if (target is RichInline inline)
            {
                // Only values set on this element are copied. An unset source leaves the target's
                // value alone, so a target such as an underline span keeps its overridden default.
                if (IsSet(TextDecorationsProperty))
                    inline.SetValue(TextDecorationsProperty, TextDecorations);

                if (IsSet(BaselineAlignmentProperty))
                    inline.SetValue(BaselineAlignmentProperty, BaselineAlignment);
            }
        }
    }
}
