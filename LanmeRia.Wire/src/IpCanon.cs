/*
 * Reduces IPv4 and IPv6 address text to one written form. Canonical drops any scope suffix and
 * tries dotted IPv4 before IPv6. Each parser fills a byte array. IPv6 bytes that are ten zeros
 * followed by ff ff are written as IPv4, and any other IPv6 bytes go through FormatV6 as
 * compressed lowercase hex. IsLoopback only compares text and parses nothing.
 */
using System.Globalization;
using System.Text;

namespace LanmeRia.Wire;

/// <summary>
/// One way an IP address is written here, used wherever boundaries handle client addresses.
///
/// This collapses every written form of an address to one, so two spellings of the same
/// address compare equal.
/// </summary>
public static class IpCanon
{
    /// <summary>
    /// The canonical written form of an IP address — a scope id is not part of an address's
    /// identity and is dropped here, and an IPv4-mapped IPv6 address is written as IPv4. Null
    /// when the text is not an IP address.
    /// </summary>
    public static string? Canonical(string host)
    {
        // Everything from the first '%' on is cut, so "fe80::1%eth0" gives "fe80::1". A text that
        // is only a scope leaves an empty address, which both parsers refuse.
        var percent = host.IndexOf('%', StringComparison.Ordinal);
        var address = percent < 0 ? host : host[..percent];
        // Dotted IPv4 is written again from its four bytes, so "010.0.0.1" becomes "10.0.0.1".
        return ParseV4(address, out var v4)
            ? FormatV4(v4)
            : !ParseV6(address, out var bytes)
                ? null
                : bytes.AsSpan(0, 10).IndexOfAnyExcept((byte)0) < 0 && bytes[10] == 0xff && bytes[11] == 0xff
                    ? FormatV4(bytes.AsSpan(12))
                    : FormatV6(bytes);
    }

    /// <summary>True when the address is a loopback one.</summary>
    public static bool IsLoopback(string ip)
    {
        var percent = ip.IndexOf('%', StringComparison.Ordinal);
        var address = percent < 0 ? ip : ip[..percent];
        if (address.StartsWith("::ffff:", StringComparison.OrdinalIgnoreCase))
        {
            address = address["::ffff:".Length..];
        }

        return address == "127.0.0.1" || address == "::1";
    }

    /// <summary>
    /// Needs exactly four decimal groups of at most 255 each. Leading zeros stay decimal, and an
    /// empty group, a fifth group or a trailing dot fails. Taking a span lets ParseV6 pass in the
    /// tail of its own text.
    /// </summary>
    static bool ParseV4(ReadOnlySpan<char> text, out byte[] bytes)
    {
        bytes = new byte[4];
        var groups = 0;
        var digits = false;
        var value = 0;
        foreach (var c in text)
        {
            if (c is >= '0' and <= '9')
            {
                value = value * 10 + (c - '0');
                // The check runs after every digit, so "256" fails at its last digit and a long
                // run of digits cannot overflow value.
                if (value > 0xff)
                {
                    return false;
                }

                if (!digits)
                {
                    if (++groups > 4)
                    {
                        return false;
                    }

                    digits = true;
                }

                bytes[groups - 1] = (byte)value;
            }
            else if (c == '.' && digits)
            {
                if (groups == 4)
                {
                    return false;
                }

                digits = false;
                value = 0;
            }
            else
            {
                return false;
            }
        }

        return groups == 4;
    }

    /// <summary>
    /// Reads up to eight hex groups of at most four digits, one optional "::" and an optional
    /// dotted IPv4 tail. Here groups counts bytes written, not groups, and gap is the byte offset
    /// where "::" stood.
    /// </summary>
    static bool ParseV6(string text, out byte[] bytes)
    {
        bytes = new byte[16];
        var groups = 0;
        var gap = -1;
        var index = 0;
        // A leading colon must begin "::". Skipping it leaves the second colon to be read as an
        // empty group, which sets gap to 0.
        if (text.StartsWith(':'))
        {
            if (text.Length < 2 || text[1] != ':')
            {
                return false;
            }

            index = 1;
        }

        var start = index;
        var groupDigits = 0;
        var groupValue = 0;
        while (index < text.Length)
        {
            var c = text[index];
            var nibble = c is >= '0' and <= '9' ? c - '0'
                : c is >= 'a' and <= 'f' ? c - 'a' + 10
                : c is >= 'A' and <= 'F' ? c - 'A' + 10
                : -1;
            if (nibble >= 0)
            {
                groupValue = groupValue << 4 | nibble;
                if (++groupDigits > 4)
                {
                    return false;
                }
            }
            else if (c == ':')
            {
                start = index + 1;
                // A colon with no digits before it is the second half of "::", and a second such
                // place, as in "1::2::3" or ":::", fails.
                if (groupDigits == 0)
                {
                    if (gap >= 0)
                    {
                        return false;
                    }

                    gap = groups;
                }
                else
                {
                    // Refuses a single colon that ends the text, as in "1:", and a group past the
                    // eighth.
                    if (index + 1 == text.Length || groups + 2 > 16)
                    {
                        return false;
                    }

                    bytes[groups++] = (byte)(groupValue >> 8);
                    bytes[groups++] = (byte)groupValue;
                    groupDigits = 0;
                    groupValue = 0;
                }
            }
            else if (c == '.' && groups + 4 <= 16 && ParseV4(text.AsSpan()[start..], out var v4))
            {
                v4.CopyTo(bytes, groups);
                groups += 4;
                groupDigits = 0;
                break;
            }
            else
            {
                return false;
            }

            index++;
        }

        if (groupDigits > 0)
        {
            if (groups + 2 > 16)
            {
                return false;
            }

            bytes[groups++] = (byte)(groupValue >> 8);
            bytes[groups++] = (byte)groupValue;
        }

        if (gap >= 0)
        {
            // A "::" in text that already fills sixteen bytes stands for no group and is refused.
            if (groups == 16)
            {
                return false;
            }

            // Bytes after the gap move to the end, last first so none is overwritten before it is
            // copied, and their old places are zeroed. For "1::2", bytes 00 01 00 02 with gap 2
            // become 00 01, twelve zeros, 00 02.
            var moved = groups - gap;
            for (var i = 1; i <= moved; i++)
            {
                bytes[16 - i] = bytes[gap + moved - i];
                bytes[gap + moved - i] = 0;
            }

            groups = 16;
        }

        return groups == 16;
    }

    static string FormatV4(ReadOnlySpan<byte> bytes) =>
        string.Create(CultureInfo.InvariantCulture, $"{bytes[0]}.{bytes[1]}.{bytes[2]}.{bytes[3]}");

    static string FormatV6(byte[] bytes)
    {
        var groups = new int[8];
        for (var i = 0; i < 8; i++)
        {
            groups[i] = bytes[2 * i] << 8 | bytes[2 * i + 1];
        }

        var zeroStart = -1;
        var zeroLength = 0;
        var runStart = -1;
        var runLength = 0;
        // Running i up to 8 closes a run that reaches the last group. With equal runs the first
        // wins, so 1:0:0:2:0:0:3:4 becomes "1::2:0:0:3:4"; a lone zero group stays "0".
        for (var i = 0; i <= 8; i++)
        {
            if (i < 8 && groups[i] == 0)
            {
                if (runStart < 0)
                {
                    runStart = i;
                    runLength = 1;
                }
                else
                {
                    runLength++;
                }
            }
            else if (runStart >= 0)
            {
                if (zeroStart < 0 || runLength > zeroLength)
                {
                    zeroStart = runStart;
                    zeroLength = runLength;
                }

                runStart = -1;
            }
        }

        if (zeroLength < 2)
        {
            zeroStart = -1;
        }

        var text = new StringBuilder(39);
        for (var i = 0; i < 8; i++)
        {
            if (zeroStart >= 0 && i >= zeroStart && i < zeroStart + zeroLength)
            {
                // Only one colon is written where the run starts. The colon before the next group
                // completes "::", or, when the run reaches the end, the colon after the loop does;
                // so all zeros give "::".
                if (i == zeroStart)
                {
                    text.Append(':');
                }

                continue;
            }

            if (i != 0)
            {
                text.Append(':');
            }

            if (i == 6 && zeroStart == 0
                && (zeroLength == 6
                || (zeroLength == 5 && groups[5] == 0xffff)))
            {
                text.Append(FormatV4(bytes.AsSpan(12)));
                return text.ToString();
            }

            text.Append(groups[i].ToString("x", CultureInfo.InvariantCulture));
        }

        if (zeroStart >= 0 && zeroStart + zeroLength == 8)
        {
            text.Append(':');
        }

        return text.ToString();
    }
}
