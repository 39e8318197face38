namespace LanmeRia.Core;

using System.Globalization;
using System.Text;
using System.Threading;
using LanmeRia.Wire;

/// <summary>
/// Keeps the pairing code on screen while any of its askers wants it, and
/// hides it once none does.
/// </summary>
public sealed class PairingCodeOwner
{
	/// <summary>
	/// The desk is shared by every asker; the owner only decides when it shows or hides the code.
	/// </summary>
	public PairingCodeOwner(PairingDesk desk)
	{
		this.desk = desk;
		gate = new Lock();
		// One slot per CodeAsker value, indexed by its integer value; an asker outside that range
		// throws.
		wanted = new bool[2];
	}

	private PairingDesk desk;

	private readonly Lock gate;

	private readonly bool[] wanted;

	/// <summary>
	/// Records whether <paramref name="asker"/> wants the code. While any
	/// asker wants it the code is shown (and returned to an asker that
	/// wants it); once none does it is hidden and null is returned.
	/// </summary>
	public string Ask(CodeAsker asker, bool wants)
	{
		using var held = gate.EnterScope();
		wanted[(int)asker] = wants;
		// Hiding only once every slot is false lets one asker leave without pulling the code from
		// another still showing it.
		if (!wanted.Contains(true))
		{
			desk.HideCode();
			return null;
		}

		// ShowCode is called even for an asker that stops wanting the code, so its shownAt stays
		// fresh while another asker keeps it up.
		string code = desk.ShowCode();
		// Null here can also mean a lockout, since ShowCode returns null while locked.
		return wants ? code : null;
	}
}

public sealed class PairingDesk
{
	/// <summary>
	/// How many wrong codes a shown code survives; the last one locks
	/// pairing out for <see cref="Lockout"/>.
	/// </summary>
	public const int TriesPerCode = 5;

	/// <summary>
	/// The longest phone name the host keeps, in text elements.
	/// </summary>
	public const int LongestPhoneName = UsbHello.MostTextElements;

	/// <summary>
	/// How long a shown code stays valid after it was last shown.
	/// </summary>
	public static readonly TimeSpan ShowWindow = TimeSpan.FromSeconds(120);

	/// <summary>
	/// How long pairing stays locked once a code's tries are spent.
	/// </summary>
	public static readonly TimeSpan Lockout = TimeSpan.FromSeconds(30);

	/// <summary>
	/// How long a phone counts as talking after it was last heard.
	/// </summary>
	public static readonly TimeSpan TalkingWindow = TimeSpan.FromSeconds(6);

	private readonly IHostIdentity identity;

	private readonly IPairingStore store;

	private readonly Func<DateTimeOffset> clock;

	private readonly Lock gate = new();

	private List<PairedPhone> phones;

	// The code on screen (null when none), and when it was last shown.
	private string code;
	/// <summary>
	/// MinValue means never shown, so the first ShowCode always draws a code.
	/// </summary>
	private DateTimeOffset shownAt = DateTimeOffset.MinValue;
	private int failures;
	/// <summary>
	/// MinValue leaves pairing unlocked until a lockout is set.
	/// </summary>
	private DateTimeOffset lockedUntil = DateTimeOffset.MinValue;

	// The phone most recently heard by token, and the one most recently
	// heard on the cable.
	private (string PhoneId, DateTimeOffset When)? lastHeard;

	private (string PhoneId, DateTimeOffset When)? lastHeardOnCable;

	/// <summary>
	/// Set and cleared only by the cable session calls; TalkingPhoneIds lists it without consulting
	/// heardAt.
	/// </summary>
	private string cableSessionPhoneId;

	// When each paired phone was last heard by token.
	private readonly Dictionary<string, DateTimeOffset> heardAt = new();

	public PairingDesk(IHostIdentity identity, IPairingStore store, Func<DateTimeOffset> clock)
	{
		this.identity = identity;
		this.store = store;
		this.clock = clock;
		// Copied so the desk's list is not the store's own array; later saves replace this list
		// rather than change it.
		phones = [.. store.Load()];
	}

	/// <summary>
	/// Raised after every successful pairing, once the new list is saved.
	/// A handler's exception is logged, never passed on.
	/// </summary>
	public event Action<PairedPhone> Paired;

	/// <summary>
	/// Whether a connection from a loopback address is admitted without a
	/// token.
	/// </summary>
	public bool AdmitLoopback
	{
		get; init;
	}

	/// <summary>
	/// Receives host-side pairing notes: handler faults, forgotten and
	/// unpaired phones. Optional.
	/// </summary>
	public Action<string> Log
	{
		get; init;
	}

	public IReadOnlyList<PairedPhone> Phones
	{
		get
		{
			using var held = gate.EnterScope();
			return [.. phones];
		}
	}

	/// <summary>
	/// The six-digit code to show on screen, or null while the code is
	/// locked out. A code that has been showing for under <see cref="ShowWindow"/>
	/// is returned again, so the screen and the endpoint always agree.
	/// </summary>
	public string ShowCode()
	{
		// Read before taking the lock, so a slow wait for the lock can only make the time look
		// earlier, never later.
		DateTimeOffset now = clock();
		using var held = gate.EnterScope();
		if (now < lockedUntil)
		{
			return null;
		}

		if (code is null || now - shownAt >= ShowWindow)
		{
			code = PairingCode.Random();
			// A fresh code starts with all its tries; a code shown again keeps what it has spent.
			failures = 0;
		}

		// Every showing pushes the expiry back, so a code kept on screen never lapses.
		shownAt = now;
		return code;
	}

	/// <summary>
	/// Takes the code off screen; the next <see cref="ShowCode"/> draws a
	/// new one. A lockout already running still stands.
	/// </summary>
	public void HideCode()
	{
		using var held = gate.EnterScope();
		code = null;
		// The lockout time is left alone, so hiding cannot be used to clear it.
		failures = 0;
	}

	/// <summary>
	/// Redeem a typed code. A correct one, while the code is showing, pairs
	/// the phone with a fresh token and hands out the host's identity. A
	/// wrong one costs a try, and the last try locks pairing out.
	/// <paramref name="typedCode"/> may be null, which counts as wrong.
	/// </summary>
	public PairReply TryPair(string typedCode, string phoneId, string phoneName)
	{
		string normalized = typedCode is null ? null : PairingCode.Normalize(typedCode);

		// The name arrives percent-encoded; one that does not decode is kept
		// as sent.
		string name = Cut(PercentDecoded(phoneName) ?? phoneName, LongestPhoneName);
		DateTimeOffset now = clock();

		PairedPhone paired;
		PairingToken token;
		using (var held = gate.EnterScope())
		{
			if (now < lockedUntil)
			{
				// Rounded up so a client is never told zero; 0.2 s left reports 1, and Max covers
				// the exact boundary.
				int remaining = (int)Math.Ceiling((lockedUntil - now).TotalSeconds);
				return new PairReply.TooManyTries(Math.Max(1, remaining));
			}

			if (code is null || now - shownAt >= ShowWindow)
			{
				return new PairReply.NotShowing();
			}

			// A null typed code never equals a non-null code, so it costs a try like any wrong
			// one.
			if (normalized != code)
			{
				failures++;
				if (failures < TriesPerCode)
				{
					// With 5 tries, the first miss reports 4 left and the fifth locks out.
					return new PairReply.WrongCode(TriesPerCode - failures);
				}

				// The spent code is dropped so that after the lockout a new one is drawn.
				code = null;
				failures = 0;
				lockedUntil = now + Lockout;
				return new PairReply.TooManyTries((int)Lockout.TotalSeconds);
			}

			token = PairingToken.Random();
			paired = new PairedPhone(phoneId, name, token.Fingerprint);

			// A phone that pairs again replaces its old row.
			List<PairedPhone> merged = [];
			merged.AddRange(phones.Where(phone => phone.PhoneId != phoneId));
			merged.Add(paired);
			// Saved before the list is swapped, so a Save that throws leaves memory and the code
			// as they were.
			store.Save(merged);
			phones = merged;

			// A code is good for one pairing.
			code = null;
			failures = 0;
		}

		try
		{
			// Raised outside the lock so a handler may call back into the desk without
			// deadlocking.
			Paired?.Invoke(paired);
		}
		catch (Exception fault)
		{
			// The pairing is already saved; a handler's fault must not fail it.
			Log?.Invoke($"pairing: a Paired handler threw: {fault}");
		}

		return new PairReply.Paired(token, identity.Id, identity.Name,
			identity.Signer.PublicKeyHex, identity.Kind);
	}

	/// <summary>
	/// Whether the host answers this talker: see <see cref="Identify"/>.
	/// </summary>
	public bool Admits(string remoteIp, string tokenHex) =>
		Identify(remoteIp, tokenHex, null) is not null;

	internal bool AdmitsToken(string remoteIp, PairingToken token) =>
		IdentifyToken(remoteIp, token, null) is not null;

	/// <summary>
	/// What the host knows this talker to be, or null for a stranger to
	/// refuse: an admitted loopback talker (its device header, or
	/// "loopback"), or the paired phone whose token it presents.
	/// </summary>
	public string Identify(string remoteIp, string tokenHex, string deviceHeader) =>
		IdentifyToken(
			remoteIp,
			tokenHex is null ? null : PairingToken.FromHex(tokenHex),
			deviceHeader);

	/// <summary>
	/// The decoded-token core of <see cref="Identify"/>.
	/// </summary>
	internal string IdentifyToken(string remoteIp, PairingToken token, string device)
	{
		// Loopback is tried before the token, so an admitted local talker is never checked against
		// the pairing list.
		if (AdmitLoopback && IpCanon.IsLoopback(remoteIp))
		{
			return string.IsNullOrEmpty(device) ? DeviceIdentity.Loopback : device;
		}

		return token is null ? null : PhoneIdFor(token);
	}

	/// <summary>
	/// The phone id whose paired token matches, or null when no row does.
	/// </summary>
	public string PhoneIdFor(PairingToken token)
	{
		string wanted = token.Fingerprint;
		using var held = gate.EnterScope();
		return phones.Find(phone => phone.TokenFingerprint == wanted)?.PhoneId;
	}

	/// <summary>
	/// Record that a paired phone just reached the host. A token that does
	/// not decode, or that no paired row holds, changes nothing.
	/// </summary>
	public void Heard(string tokenHex)
	{
		// Unlike Identify, a null tokenHex goes straight to FromHex here.
		PairingToken token = PairingToken.FromHex(tokenHex);
		if (token is null)
		{
			return;
		}

		string wanted = token.Fingerprint;
		DateTimeOffset now = clock();
		using var held = gate.EnterScope();
		PairedPhone heard = phones.Find(phone => phone.TokenFingerprint == wanted);
		if (heard is null)
		{
			return;
		}

		// Only tokens matched to a paired row are stamped, so heardAt never holds a stranger.
		lastHeard = (heard.PhoneId, now);
		heardAt[heard.PhoneId] = now;
	}

	/// <summary>
	/// Record that a phone's cable link carries a request. The cable is
	/// point-to-point, so no token decode stands in front of this one.
	/// </summary>
	public void HeardOnCable(string phoneId)
	{
		DateTimeOffset now = clock();
		using var held = gate.EnterScope();
		// Not checked against the paired list here; PhoneOnCable only returns an id that is still
		// paired.
		lastHeardOnCable = (phoneId, now);
	}

	/// <summary>
	/// The wired phone's session became live. Its phone counts as talking
	/// until <see cref="CableSessionEnded"/>, even while the cable is quiet.
	/// </summary>
	public void CableSessionStarted(string phoneId)
	{
		using var held = gate.EnterScope();
		cableSessionPhoneId = phoneId;
	}

	public void CableSessionEnded()
	{
		using var held = gate.EnterScope();
		cableSessionPhoneId = null;
	}

	/// <summary>
	/// The paired phone most recently heard on the cable inside
	/// <see cref="TalkingWindow"/>, or null when none was.
	/// </summary>
	public PairedPhone PhoneOnCable()
	{
		DateTimeOffset now = clock();
		using var held = gate.EnterScope();
		return Heard(lastHeardOnCable, now);
	}

	/// <summary>
	/// The paired phone most recently heard by token inside
	/// <see cref="TalkingWindow"/>, or null when none was.
	/// </summary>
	public PairedPhone TalkingPhone() => TalkingPhone(clock());

	/// <summary>
	/// <see cref="TalkingPhone()"/> against a caller-supplied now.
	/// </summary>
	public PairedPhone TalkingPhone(DateTimeOffset now)
	{
		using var held = gate.EnterScope();
		return Heard(lastHeard, now);
	}

	/// <summary>
	/// Every paired phone heard inside <see cref="TalkingWindow"/>, newest
	/// first, plus the cable session's phone.
	/// </summary>
	public IReadOnlyList<string> TalkingPhoneIds() => TalkingPhoneIds(clock());

	/// <summary>
	/// <see cref="TalkingPhoneIds()"/> against a caller-supplied now.
	/// </summary>
	public IReadOnlyList<string> TalkingPhoneIds(DateTimeOffset now)
	{
		using var held = gate.EnterScope();
		// Walks the paired list, so a phone forgotten or unpaired drops out even if its time
		// lingers.
		List<string> heard = [.. phones
			.Where(phone => heardAt.TryGetValue(phone.PhoneId, out DateTimeOffset when)
				&& now - when < TalkingWindow)
			.OrderByDescending(phone => heardAt[phone.PhoneId])
			.Select(phone => phone.PhoneId)];

		// A cable session counts as talking for as long as it lasts, even
		// across quiet seconds.
		if (cableSessionPhoneId is { } session && !heard.Contains(session))
		{
			heard.Add(session);
		}

		return heard;
	}

	/// <summary>
	/// A window boundary counts as silent: exactly TalkingWindow after the last hearing gives null.
	/// </summary>
	private PairedPhone Heard((string PhoneId, DateTimeOffset When)? heard, DateTimeOffset now) =>
		heard is not (string id, DateTimeOffset when) || now - when >= TalkingWindow
			? null
			: phones.Find(phone => phone.PhoneId == id);

	/// <summary>
	/// The phone asked the host to drop its pairing: the row holding this
	/// token is removed. A token that does not decode or that no row holds
	/// changes nothing.
	/// </summary>
	public void Unpair(string tokenHex)
	{
		PairingToken token = PairingToken.FromHex(tokenHex);
		if (token is null)
		{
			return;
		}

		string wanted = token.Fingerprint;
		PairedPhone removed;
		using (var held = gate.EnterScope())
		{
			removed = phones.Find(row => row.TokenFingerprint == wanted);
			if (removed is null)
			{
				return;
			}

			List<PairedPhone> kept = [.. phones.Where(row => row.TokenFingerprint != wanted)];
			store.Save(kept);
			phones = kept;
			// lastHeard is left as is; Heard still returns null for it because the row is gone.
			heardAt.Remove(removed.PhoneId);
		}

		Log?.Invoke($"pairing: {removed.PhoneName} ({removed.PhoneId}) unpaired by the phone");
	}

	/// <summary>
	/// The host's own removal of a paired phone by id, along with every
	/// mark of it having been heard.
	/// <br/>
	/// False for an id the list does not have.
	/// </summary>
	public bool Forget(string phoneId)
	{
		PairedPhone phone;
		using (var held = gate.EnterScope())
		{
			phone = phones.Find(row => row.PhoneId == phoneId);
			if (phone is null)
			{
				return false;
			}

			List<PairedPhone> kept = [.. phones.Where(row => row.PhoneId != phoneId)];
			store.Save(kept);
			phones = kept;
			if (lastHeard is (string heardId, _) && heardId == phoneId)
			{
				lastHeard = null;
			}

			if (lastHeardOnCable is (string cableId, _) && cableId == phoneId)
			{
				lastHeardOnCable = null;
			}

			heardAt.Remove(phoneId);
		}

		Log?.Invoke($"pairing: {phone.PhoneName} ({phone.PhoneId}) forgotten in the window");
		return true;
	}

	/// <summary>
	/// Answer a paired phone's address proof request, signed with its token
	/// fingerprint. Null when the phone id or nonce is missing, or the phone
	/// is not paired.
	/// </summary>
	public ProofReply Prove(string phoneId, string nonce, string localIp, string hostName)
	{
		if (phoneId is null || nonce is null)
		{
			return null;
		}

		string fingerprint;
		using (var held = gate.EnterScope())
		{
			// The lookup runs under the lock, but the signing runs outside it.
			fingerprint = phones.Find(phone => phone.PhoneId == phoneId)?.TokenFingerprint;
		}

		return fingerprint is null ? null : AddressProof.Reply(fingerprint, nonce, localIp, hostName);
	}

	/// <summary>
	/// Resolves percent escapes to UTF-8 text. Text without escapes is
	/// returned unchanged; null when an escape is truncated or not two hex
	/// digits, or when the decoded bytes are not UTF-8.
	/// </summary>
	internal static string PercentDecoded(string text)
	{
		if (!text.Contains('%', StringComparison.Ordinal))
		{
			return text;
		}

		List<byte> raw = new(text.Length);
		Span<byte> sequence = stackalloc byte[4];
		for (int index = 0; index < text.Length; index++)
		{
			if (text[index] != '%')
			{
				// Non-escape text is re-encoded to UTF-8 so it can sit beside escaped bytes; a
				// surrogate pair is consumed as one rune.
				Rune.DecodeFromUtf16(text.AsSpan(index), out Rune rune, out int consumed);
				int written = rune.EncodeToUtf8(sequence);
				for (int i = 0; i < written; i++)
				{
					raw.Add(sequence[i]);
				}

				index += consumed - 1;
				continue;
			}

			// Needs two characters after the percent sign: "%4" or a trailing "%" fail. "%41"
			// decodes to byte 0x41.
			if (index + 2 >= text.Length || !byte.TryParse(
				text.AsSpan(index + 1, 2),
				NumberStyles.AllowHexSpecifier,
				CultureInfo.InvariantCulture,
				out byte escaped))
			{
				return null;
			}

			raw.Add(escaped);
			index += 2;
		}

		try
		{
			// Throwing on bad bytes lets a half-escaped multibyte character return null rather
			// than become a replacement character.
			return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
				.GetString([.. raw]);
		}
		catch (DecoderFallbackException)
		{
			return null;
		}
	}

	/// <summary>
	/// At <paramref name="characters"/> text elements or fewer the text is
	/// returned untouched; only longer names are cut, by text element.
	/// </summary>
	private static string Cut(string text, int characters)
	{
		// Counting text elements keeps an emoji or a letter with its accent whole when the name is
		// cut.
		StringInfo info = new(text);
		return info.LengthInTextElements > characters
			? info.SubstringByTextElements(0, characters)
			: text;
	}
}
