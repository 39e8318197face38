namespace LanmeRia.Core;

using System.IO;
using System.Text.Json;

/// <summary>
/// Pairing in memory: tests, and hosts that have nowhere to write.
/// </summary>
public sealed class MemoryPairingStore : IPairingStore
{
	private readonly Lock gate = new();
	private PairedPhone[] phones = [];

	public IReadOnlyList<PairedPhone> Load()
	{
		using var held = gate.EnterScope();
		// The array handed out is never changed afterwards, since Save replaces it with a copy.
		return phones;
	}

	public void Save(IReadOnlyList<PairedPhone> phones)
	{
		using var held = gate.EnterScope();
		this.phones = [.. phones];
	}
}

/// <summary>
/// Pairing kept in a JSON file, written to a staged copy first and then
/// moved over the old file.
/// </summary>
public sealed class JsonFilePairingStore(string path, Action<string> log = null) : IPairingStore
{
	public IReadOnlyList<PairedPhone> Load()
	{
		PairedPhone[] stored;
		try
		{
			if (!File.Exists(path))
			{
				return [];
			}

			// A file holding the JSON literal null gives null here, handled below.
			stored = JsonSerializer.Deserialize<PairedPhone[]>(File.ReadAllBytes(path));
		}
		catch (JsonException)
		{
			// A corrupt pairing file must not stop the host. Starting with
			// no paired phones drops the existing pairings, and each is
			// re-made by the phone's normal pairing exchange.
			return [];
		}
		catch (Exception fault) when (fault is IOException or UnauthorizedAccessException)
		{
			// The same degraded start as a corrupt file, but logged, so the
			// operator sees the file refusing the host.
			log?.Invoke($"pairing: cannot read {path}, starting with no paired phones: {fault.Message}");
			return [];
		}

		// Only whole rows are kept: System.Text.Json can leave a missing
		// field null, and a fingerprint that is not 64 lowercase hex
		// characters can never match a token.
		return [.. (stored ?? []).OfType<PairedPhone>().Where(IsWhole)];
	}

	public void Save(IReadOnlyList<PairedPhone> phones)
	{
		string folder = Path.GetDirectoryName(Path.GetFullPath(path));
		if (folder is not null)
		{
			Directory.CreateDirectory(folder);
		}

		// Writing beside the target and then moving means a crash mid-write leaves the old file
		// whole; a stale ".new" is overwritten next time.
		string staged = path + ".new";
		File.WriteAllBytes(staged, JsonSerializer.SerializeToUtf8Bytes(phones));
		File.Move(staged, path, overwrite: true);
	}

	private static bool IsWhole(PairedPhone phone) =>
		!string.IsNullOrEmpty(phone.PhoneId)
			&& phone.PhoneName is not null
			&& phone.TokenFingerprint is { Length: 64 } fingerprint
			&& fingerprint.All(char.IsAsciiHexDigitLower);
}
