/*
 * Gives the number of terminal cells a code point takes: 0 for marks and format characters, 2 for
 * the listed wide ranges and emoji, and 1 otherwise.
 */
using System.Globalization;

namespace PoshTerm.Terminal;

public static class CharWidth
{
    /// <summary>
    /// VtParser.Print appends a width-0 result to the previous cell and lets a width-2 result
    /// occupy two columns.
    /// </summary>
    public static int Of(int cp)
    {
        // Every code point below U+0300 takes one cell without a category lookup.
        if (cp < 0x0300) return 1;             // hot path: latin/symbols
        var cat = CharUnicodeInfo.GetUnicodeCategory(cp);
        if (cat is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark or UnicodeCategory.Format)
            return cp == 0x00AD ? 1 : 0; // soft hyphen renders as 1
        if (cp is 0x200B or 0xFE0F or 0xFE0E) return 0; // length-0 (handled as zero-width)
        return IsWide(cp) ? 2 : 1;
    }

    /// <summary>
    /// Wide means ranges such as the CJK ideograph and Hangul syllable blocks, full-width forms and
    /// several emoji blocks, plus the single code points listed.
    /// </summary>
    private static bool IsWide(int c) =>
        (c >= 0x1100 && c <= 0x115F) || (c >= 0x2329 && c <= 0x232A) ||
        (c >= 0x2E80 && c <= 0x303E) || (c >= 0x3041 && c <= 0x33FF) ||
        (c >= 0x3400 && c <= 0x4DBF) || (c >= 0x4E00 && c <= 0x9FFF) ||
        (c >= 0xA000 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3) ||
        (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE6F) ||
        (c >= 0xFF00 && c <= 0xFF60) || (c >= 0xFFE0 && c <= 0xFFE6) ||
        (c >= 0x1F300 && c <= 0x1F64F) || (c >= 0x1F900 && c <= 0x1F9FF) ||
        (c >= 0x1F680 && c <= 0x1F6FF) || (c >= 0x20000 && c <= 0x3FFFD) ||
        (c >= 0x23E9 && c <= 0x23EC) || (c >= 0x2648 && c <= 0x2653) ||
        c is 0x231A or 0x231B or 0x23F0 or 0x23F3 or 0x25FD or 0x25FE or 0x2614 or 0x2615 or 0x267F or 0x2693
          or 0x26A1 or 0x26AA or 0x26AB or 0x26BD or 0x26BE or 0x26C4 or 0x26C5 or 0x26CE or 0x26D4 or 0x26EA
          or 0x26F2 or 0x26F3 or 0x26F5 or 0x26FA or 0x26FD or 0x2705 or 0x270A or 0x270B or 0x2728 or 0x274C
          or 0x274E or 0x2753 or 0x2754 or 0x2755 or 0x2757 or 0x2795 or 0x2796 or 0x2797 or 0x27B0 or 0x27BF
          or 0x2B1B or 0x2B1C or 0x2B50 or 0x2B55;
}
