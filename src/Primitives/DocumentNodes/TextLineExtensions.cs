using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Placement of runs inside a laid-out line.
/// </summary>
internal static class TextLineExtensions
{
    /// <summary>
    /// How far a superscript's baseline rises, in ems of the (already reduced) script font.
    /// At the 2/3 script ratio this is a third of the surrounding text's em.
    /// </summary>
    private const double SuperscriptRise = 0.5;

    /// <summary>
    /// How far a subscript's baseline drops, in ems of the script font (a fifth of the
    /// surrounding em).
    /// </summary>
    private const double SubscriptDrop = 0.3;

    /// <summary>
    /// Gets the offset from the top of <paramref name="line"/> to the origin
    /// <paramref name="run"/> is drawn at, a run's baseline lying <see cref="DrawableTextRun.Baseline"/>
    /// below its origin. Baseline runs share the line's baseline; superscripts are raised and
    /// subscripts lowered from it; top, center and bottom alignments place the run's box in the
    /// line's height.
    /// </summary>
    public static double GetBaselineOffset(this TextLine line, DrawableTextRun run)
    {
        var onBaseline = line.Baseline - run.Baseline;
        var alignment = run.Properties?.BaselineAlignment ?? BaselineAlignment.Baseline;
        var emSize = run.Properties?.FontRenderingEmSize ?? 0;

        return alignment switch
        {
            BaselineAlignment.Superscript => onBaseline - emSize * SuperscriptRise,
            BaselineAlignment.Subscript => onBaseline + emSize * SubscriptDrop,
            BaselineAlignment.Top or BaselineAlignment.TextTop => 0,
            BaselineAlignment.Center => (line.Height - run.Size.Height) / 2,
            BaselineAlignment.Bottom or BaselineAlignment.TextBottom => line.Height - run.Size.Height,
            _ => onBaseline,
        };
    }
}
