namespace LanmeRia.Wire;

using System.Collections.Frozen;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The six-digit code of the first pairing.
///
/// The laptop shows it and the phone's keyboard receives it, but a touch
/// keyboard that is asked for numbers all too often hands back digits from
/// another script instead: fullwidth digits, Arabic-Indic digits, or Chinese
/// and Japanese numerals such as 一 二 三. A code that does not match does not
/// pair, which from the user's side looks like a broken camera, so the digits
/// are folded back to ASCII before the wire ever sees them.
/// </summary>
public static class PairingCode
{
    /// <summary>How many digits a code has.</summary>
    public const int Digits = 6;

    // Characters whose digit value Swift knows but .NET's numeric tables do not:
    // CJK numerals and their variants, and a few digits those tables lack.
    private static readonly FrozenDictionary<int, int>
        SwiftOnlyDigits = new Dictionary<int, int>
        {
            [0x3405] = 5, [0x3483] = 2, [0x382a] = 5, [0x3b4d] = 7, [0x4e00] = 1, [0x4e03] = 7,
            [0x4e09] = 3, [0x4e24] = 2, [0x4e5d] = 9, [0x4e8c] = 2, [0x4e94] = 5, [0x4e96] = 4,
            [0x4ee8] = 3, [0x4f0d] = 5, [0x4fe9] = 2, [0x5006] = 2, [0x5169] = 2, [0x516b] = 8,
            [0x516d] = 6, [0x53c1] = 3, [0x53c2] = 3, [0x53c3] = 3, [0x53c4] = 3, [0x56db] = 4,
            [0x58f1] = 1, [0x58f9] = 1, [0x5e7a] = 1, [0x5efe] = 9, [0x5f0c] = 1, [0x5f0d] = 2,
            [0x5f0e] = 3, [0x5f10] = 2, [0x62d0] = 7, [0x634c] = 8, [0x67d2] = 7, [0x6d1e] = 0,
            [0x6f06] = 7, [0x7396] = 9, [0x8086] = 4, [0x8cae] = 2, [0x8cb3] = 2, [0x8d30] = 2,
            [0x920e] = 9, [0x94a9] = 9, [0x9646] = 6, [0x9678] = 6, [0x96f6] = 0, [0x11de0] = 0,
            [0x11de1] = 1, [0x11de2] = 2, [0x11de3] = 3, [0x11de4] = 4, [0x11de5] = 5, [0x11de6] = 6,
            [0x11de7] = 7, [0x11de8] = 8, [0x11de9] = 9, [0x12038] = 1, [0x12039] = 1, [0x12079] = 1,
            [0x1222b] = 2, [0x1230b] = 1, [0x1230d] = 3, [0x12399] = 2, [0x16ff4] = 1, [0x16ff6] = 2,
            [0x20001] = 7, [0x20064] = 4, [0x200e2] = 4, [0x20121] = 5, [0x2092a] = 1, [0x20aea] = 6,
            [0x20afd] = 3, [0x20b19] = 3, [0x22390] = 2, [0x22998] = 3, [0x23b1b] = 3, [0x2626d] = 4,
        }.ToFrozenDictionary();

    /// <summary>The code typed elsewhere, folded to its six ASCII digits, or <c>null</c> for one that is not one.</summary>
    public static string? Normalize(string typed)
    {
        var digits = new StringBuilder(Digits);
        var elements = StringInfo.GetTextElementEnumerator(typed);
        while (elements.MoveNext())
        {
            var element = elements.GetTextElement();
            Rune.DecodeFromUtf16(element, out var scalar, out var consumed);
            // The whitespace and hyphen check comes before the length check, so a space is skipped
            // even when it is a multi-unit element.
            if (Rune.IsWhiteSpace(scalar) || element == "-")
            {
                continue; // a hyphen or space the user inserted is not part of the code.
            }
            // A text element longer than its first scalar carries combining marks, so one such
            // element fails the whole code rather than dropping the mark.
            if (consumed != element.Length)
            {
                return null; // decomposed or combining forms do not pair by folding.
            }
            // The table is checked first, so its values win over whatever GetNumericValue returns
            // for the same scalar; characters with no numeric value give -1 and are rejected
            // below.
            double value = SwiftOnlyDigits.TryGetValue(scalar.Value, out var swiftValue)
                ? swiftValue
                : Rune.GetNumericValue(scalar);
            // This test also rejects values such as one half or ten; only whole values 0 through 9
            // pass.
            if (value is < 0 or > 9 || value != Math.Floor(value))
            {
                return null; // a fraction or a number above nine is not a digit.
            }
            // Example: "１２３ ４５６" folds to "123456"; seven digits or five give null at the end.
            digits.Append((char)('0' + (int)value));
        }
        return digits.Length == Digits ? digits.ToString() : null;
    }

    /// <summary>The code in the groups the user reads it back in, or unchanged if it is not one.</summary>
    public static string Display(string code)
    {
        var info = new StringInfo(code);
        // Counting text elements rather than chars leaves a string with surrogate pairs unsplit.
        if (info.LengthInTextElements != Digits)
        {
            return code;
        }
        // "123456" reads back as "123 456".
        return info.SubstringByTextElements(0, 3) + " " + info.SubstringByTextElements(3);
    }

    /// <summary>A fresh code, six digits with leading zeros.</summary>
    public static string Random() =>
        RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
}
