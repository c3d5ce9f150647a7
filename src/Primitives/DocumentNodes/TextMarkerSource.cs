using System.Linq;
using System.Text;
using Avalonia.Controls.Documents.Primitives.DocumentNodes;
using Avalonia.Media.TextFormatting;

namespace Avalonia.Controls.Documents.Primitives.DocumentNodes;

/// <summary>
/// Pairs a marker's text source with the indent reserved for it. Indent returns the width given at
/// construction.
/// </summary>
internal class MarkerLayoutInfo
{
    private readonly double _width;
    private readonly ITextSource _textSource;

    public MarkerLayoutInfo(TextMarkerStyle type, double width, int ordinal, int nestingDepth, TextParagraphProperties paragraphProperties)
    {
        _width = width;
        _textSource = new MarkerTextSource(paragraphProperties, type, ordinal, nestingDepth);
    }

    public double Indent => _width;

    public ITextSource TextSource => _textSource;
}

internal partial class MarkerTextSource : ITextSource
{
    private const char DotChar = '.';
    private const string DecDigits = "0123456789";
    private const string LatinLower = "abcdefghijklmnopqrstuvwxyz";
    private const string LatinUpper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// There is one row per case, lower then upper. Each string holds the one, five and ten symbols
    /// of a decimal place, highest place first.
    /// </summary>
    private static readonly string[][] s_romanDigits =
    {
        ["m\u20dd", "cdm", "xlc", "ivx"],
        ["M\u20dd", "CDM", "XLC", "IVX"]
    };

    private char[] _text;
    private TextRunProperties _properties;
    private readonly TextParagraphProperties _paragraphProperties;
    
    internal MarkerTextSource(TextParagraphProperties paragraphProperties, TextMarkerStyle markerStyle, int idxValue, int nestingDepth)
    {
        _paragraphProperties = paragraphProperties;
        
        var markerProperties = _paragraphProperties.DefaultTextRunProperties;
        string? numberedMarkerString = null;
        
        if (IsBulletStyle(markerStyle))
        {
            // Bullet text depends only on the style and nesting depth, and the ordinal is ignored.
            numberedMarkerString = BulletMarker.GetDefaultUnorderedMarkerText(markerStyle, nestingDepth);
            _properties = markerProperties;
        }
        else if (IsNumberedStyle(markerStyle))
        {
            _properties = markerProperties;
            
            switch (markerStyle)
            {
                case TextMarkerStyle.Decimal:
                    _text = ToLatin(idxValue, false, DecDigits);
                    break;
                case TextMarkerStyle.LowerLatin:
                    _text = ToLatin(idxValue, true, LatinLower);
                    break;
                case TextMarkerStyle.UpperLatin:
                    _text = ToLatin(idxValue, true, LatinUpper);
                    break;
                case TextMarkerStyle.LowerRoman:
                    numberedMarkerString = ToRoman(idxValue, false);
                    break;
                case TextMarkerStyle.UpperRoman:
                    numberedMarkerString = ToRoman(idxValue, true);
                    break;
            }
        }

        if (numberedMarkerString != null)
        {
            _text = numberedMarkerString.ToCharArray();
        }
    }

    public TextRun? GetTextRun(int index)
    {
        // Past the marker text the paragraph ends. Any index inside it returns the whole marker as
        // one run.
        if (index >= _text.Length)
        {
            return new TextEndOfParagraph(1);
        }

        return new TextCharacters(_text, _properties);
    }

    /// <summary>
    /// Turns an ordinal into digits followed by a dot. Lettered styles count without a zero, so 1
    /// is "a.", 26 is "z." and 27 is "aa.". Decimal maps 0 to "0.". A negative value after the
    /// shift indexes outside digits, so lettered styles need at least 1 and decimal at least 0.
    /// </summary>
    private static char[] ToLatin(int value, bool convertToCharByOne, string digits)
    {
        if (convertToCharByOne)
        {
            value--;
        }


        char[]? otherDigits;
        var len = digits.Length;
        if (value < len)
        {
            otherDigits = new[]
            {
                digits[value],
                DotChar
            };
        }
        else
        {
            var incrementBy = convertToCharByOne ? 1 : 0;
            var index = 1;
            long cmpLen = len;
            long value2 = len;
            // Finds the digit count. For letters each extra place adds len^k more values, so one
            // letter covers 26 and two cover 26 + 676 = 702.
            while (value >= cmpLen)
            {
                value2 *= len;
                cmpLen = value2 + cmpLen*incrementBy;
                index++;
            }

            otherDigits = new char[index+1];
            otherDigits[index] = DotChar;
            for (var i = index-1; i >= 0; i--)
            {
                otherDigits[i] = digits[value % len];
                // Subtracting incrementBy keeps each letter place one-based. Example: 27 becomes
                // 26 after the shift, 26 % 26 gives "a", then 26 / 26 - 1 = 0 gives "a", so the
                // result is "aa.".
                value = value/len - incrementBy;
            }
        }

        return otherDigits;
    }

    /// <summary>
    /// Writes one decimal place from its one, five and ten symbols. With "xlc", 4 gives "xl", 9
    /// gives "xc" and 7 gives "lxx".
    /// </summary>
    private static void AppendRomanNumberChars(StringBuilder sb, int num, string digits)
    {
        // A zero place, or any value outside 1..9, writes nothing.
        if (num < 1 || num > 9)
        {
            return;
        }

        //4 and 9 have 2 chars when going left to right
        if (num == 4 || num == 9)
        {
            sb.Append(digits[0]);
        }
            
        //9 only has 2 characters (num - 10)
        if (num == 9)
        {
            sb.Append(digits[2]);
            return;
        }

        //5,6,7,8 all have at least 5
        if (num >= 4)
        {
            sb.Append(digits[1]);
        }
            
        //and they get additional chars depending on their value
        //1,2,3 specified above, 6, 7, and 8 here
        var num2 = num % 5;
        while (num2 > 0 && num2 < 4)
        {
            sb.Append(digits[0]);
            num2--;
        }
    }
    
    internal static bool IsBulletStyle(TextMarkerStyle markerStyle) =>
        markerStyle == TextMarkerStyle.Disc ||
        markerStyle == TextMarkerStyle.Circle ||
        markerStyle == TextMarkerStyle.Square ||
        markerStyle == TextMarkerStyle.Box;

    internal static bool IsNumberedStyle(TextMarkerStyle markerStyle) =>
        markerStyle == TextMarkerStyle.Decimal ||
        markerStyle == TextMarkerStyle.LowerLatin ||
        markerStyle == TextMarkerStyle.UpperLatin ||
        markerStyle == TextMarkerStyle.LowerRoman ||
        markerStyle == TextMarkerStyle.UpperRoman;
}
