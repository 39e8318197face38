using System.Security.Cryptography;
using System.Text.Json;

namespace LanmeRia.Wire;

/// <summary>A pairing token: 32 random bytes.</summary>
public sealed class PairingToken : IEquatable<PairingToken>
{
    public const int ByteCount = 32;
    private readonly byte[] bytes;

    /// <summary>
    /// The array is held as given, so every factory passes one that no caller keeps: a fresh copy,
    /// a parse buffer or new random bytes.
    /// </summary>
    private PairingToken(byte[] bytes) => this.bytes = bytes;

    /// <summary>Wraps raw bytes. Null unless there are exactly <see cref="ByteCount"/> of them.</summary>
    public static PairingToken? FromBytes(ReadOnlySpan<byte> bytes) =>
        bytes.Length == ByteCount ? new PairingToken(bytes.ToArray()) : null;

    /// <summary>
    /// Parses the 64-char lowercase-or-uppercase hex form that fills the pairing URL's
    /// <c>token=</c> slot. Null for anything that isn't exactly 32 bytes of hex — a
    /// malformed link is a pairing error, not a crash and not a 32-byte-looking string.
    /// </summary>
    public static PairingToken? FromHex(string hex)
    {
        // Checking the length first means every index read in the loop below stays in range.
        if (hex.Length != ByteCount * 2)
            return null;
        var bytes = new byte[ByteCount];
        for (var i = 0; i < ByteCount; i++)
        {
            var hi = Nibble(hex[2 * i]);
            var lo = Nibble(hex[2 * i + 1]);
            // Any non-hex char in either position rejects the whole string, so a half-valid link
            // never yields a token.
            if (hi < 0 || lo < 0)
                return null;
            bytes[i] = (byte)((hi << 4) | lo);
        }
        return new PairingToken(bytes);
    }

    /// <summary>Fresh random token.</summary>
    public static PairingToken Random() => new(RandomNumberGenerator.GetBytes(ByteCount));

    /// <summary>A copy of the 32 bytes.</summary>
    public byte[] Bytes => (byte[])bytes.Clone();

    /// <summary>The 32 bytes as a span, without the copy a caller that only reads them doesn't need.</summary>
    internal ReadOnlySpan<byte> Span => bytes;

    /// <summary>The form that goes in the pairing URL's <c>token=</c> slot.</summary>
    public string Hex => Convert.ToHexStringLower(bytes);

    /// <summary>The SHA-256 of the token, as lowercase hex.</summary>
    public string Fingerprint => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>Value equality: two tokens are the same pairing credential exactly when these are equal.</summary>
    public bool Equals(PairingToken? other) => other is not null && bytes.AsSpan().SequenceEqual(other.bytes);

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is PairingToken other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // The hash covers all 32 bytes, matching Equals, which compares contents rather than array
        // references.
        var hash = new HashCode();
        hash.AddBytes(bytes);
        return hash.ToHashCode();
    }

    /// <summary>A hex digit's value, or -1 for anything that isn't one — which is what makes
    /// a malformed token a parse failure rather than a number that happens to fit.</summary>
    private static int Nibble(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => -1,
    };
}

/// <summary>
/// The four outcomes of one pairing attempt, each knowing its own HTTP status and its own
/// body bytes — the endpoint stays a pipe.
/// </summary>
public abstract record PairReply
{
    /// <summary>
    /// The private constructor limits PairReply to the four nested records, so anything that
    /// switches on a reply only has these cases to cover.
    /// </summary>
    private PairReply()
    {
    }

    public sealed record Paired(PairingToken Token, string Id, string Name, string? Key, string? Kind) : PairReply
    {
        public override int Status => 200;

        /// <summary>
        /// Fields are written in alphabetical order, and key and kind are left out entirely when
        /// null rather than written as JSON null.
        /// </summary>
        public override byte[] Body() => WireJson.Write(w =>
        {
            w.WriteString("id", Id);
            if (Key != null)
                w.WriteString("key", Key);
            if (Kind != null)
                w.WriteString("kind", Kind);
            w.WriteString("name", Name);
            w.WriteBoolean("ok", true);
            // The token goes out in the same lowercase hex form the pairing URL uses.
            w.WriteString("token", Token.Hex);
        });
    }

    public sealed record WrongCode(int TriesLeft) : PairReply
    {
        public override int Status => 403;

        public override byte[] Body() => WireJson.Write(w =>
        {
            w.WriteString("error", "wrong code");
            w.WriteBoolean("ok", false);
            // The count of tries remaining lets the phone show it before a 429 takes over.
            w.WriteNumber("triesLeft", TriesLeft);
        });
    }

    public sealed record TooManyTries(int RetryAfter) : PairReply
    {
        public override int Status => 429;

        public override byte[] Body() => WireJson.Write(w =>
        {
            w.WriteString("error", "too many tries");
            w.WriteBoolean("ok", false);
            // The wait before another attempt is accepted, as the number the sender passed in.
            w.WriteNumber("retryAfter", RetryAfter);
        });
    }

    public sealed record NotShowing : PairReply
    {
        public override int Status => 409;

        public override byte[] Body() => WireJson.Write(w =>
        {
            w.WriteString("error", "no code showing");
            w.WriteBoolean("ok", false);
        });
    }

    public abstract int Status { get; }

    public abstract byte[] Body();
}
