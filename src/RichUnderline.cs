using Avalonia.Media;

namespace Avalonia.Controls.Documents
{
    /// <summary>
    /// Inline text span that contains textual content with a visual decoration (Underline) applied. 
    /// </summary>
    public sealed class RichUnderline : RichSpan
    {
        /// <summary>
        /// TextDecorations inherits, so the underline reaches every run inside this span unless a
        /// child sets its own decorations.
        /// </summary>
        static RichUnderline()
        {
            TextDecorationsProperty.OverrideDefaultValue<RichUnderline>(global::Avalonia.Media.TextDecorations.Underline);
        }
    
        /// <summary>
        /// SetCurrentValue leaves styles or local values free to change or remove the underline.
        /// </summary>
        public RichUnderline()
        {
            SetCurrentValue(TextDecorationsProperty, global::Avalonia.Media.TextDecorations.Underline);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RichUnderline"/>
        /// </summary>
        /// <param name="childInline"><see cref="RichInline"/> to be child inline of this <see cref="RichUnderline"/></param>
        public RichUnderline(RichInline childInline) : base(childInline)
        {
            SetCurrentValue(TextDecorationsProperty, global::Avalonia.Media.TextDecorations.Underline);
        }
    }
}
