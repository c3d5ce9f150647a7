namespace Avalonia.Controls.Documents
{
    /// <summary>
    /// Establishes a superscript range for the content it contains.
    /// Adjusts text-style.
    /// </summary>
    public sealed class RichSuperscript : RichSpan
	{
        /// <summary>
        /// Default and constructor value both make the content rise above the baseline;
        /// BaselineAlignment inherits, so nested inlines follow unless they set their own.
        /// </summary>
        static RichSuperscript()
        {
            BaselineAlignmentProperty.OverrideDefaultValue<RichSuperscript>(global::Avalonia.Media.BaselineAlignment.Superscript);
        }
        
        /// <summary>
        /// SetCurrentValue lets a style or local value later override superscript.
        /// </summary>
        public RichSuperscript()
        {
            SetCurrentValue(BaselineAlignmentProperty, global::Avalonia.Media.BaselineAlignment.Superscript);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RichSuperscript"/>
        /// </summary>
        /// <param name="childInline"><see cref="RichInline"/> to be child inline of this <see cref="RichSuperscript"/></param>
        public RichSuperscript(RichInline childInline) : base(childInline)
        {
            SetCurrentValue(BaselineAlignmentProperty, global::Avalonia.Media.BaselineAlignment.Superscript);
        }
    }
}
