namespace LanmeRia.Core;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using LanmeRia.Wire;

/// <summary>
/// Checks a signed App Store transaction (a compact JWS, ES256) against the one bundled trust
/// root: the header's <c>x5c</c> chain must build up to exactly that root, trusted alone and
/// never through the machine's store, and the leaf's key must verify the signature.
/// </summary>
public sealed class PlanChecker(byte[]? root)
{
	private readonly X509Certificate2? trusted = root is null ? null : X509CertificateLoader.LoadCertificate(root);

	/// <summary>
	/// How many devices a product pays for, in one place: a product whose id names Studio seats
	/// the most a desk takes, one that names Duo seats two; any other names no plan.
	/// </summary>
	public static int? DevicesFor(string productId) =>
		productId.Contains("studio", StringComparison.OrdinalIgnoreCase) ? StudioControl.MaxDevices
		: productId.Contains("duo", StringComparison.OrdinalIgnoreCase) ? 2
		: null;

	/// <summary>The plan the transaction carries, or null when it is refused.</summary>
	public VerifiedPlan? Verify(string jws, DateTimeOffset at)
	{
		if (trusted is null) return null;
		string[] parts = jws.Split('.');
		if (parts.Length != 3) return null;
		try
		{
			using JsonDocument header = JsonDocument.Parse(Base64Url(parts[0]));
			if (header.RootElement.GetProperty("alg").GetString() != "ES256") return null;
			X509Certificate2[] chain = [.. header.RootElement.GetProperty("x5c").EnumerateArray()
				.Select(entry => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(entry.GetString()!)))];
			if (chain.Length == 0 || !ReachesRoot(chain, at)) return null;

			using ECDsa? key = chain[0].GetECDsaPublicKey();
			if (key is null || !key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
				Base64Url(parts[2]), HashAlgorithmName.SHA256)) return null;

			using JsonDocument payload = JsonDocument.Parse(Base64Url(parts[1]));
			JsonElement fields = payload.RootElement;
			string product = fields.GetProperty("productId").GetString()!;
			DateTimeOffset expires = DateTimeOffset.FromUnixTimeMilliseconds(fields.GetProperty("expiresDate").GetInt64());
			if (expires <= at || DevicesFor(product) is not int devices) return null;
			return new VerifiedPlan(product, devices, expires, fields.GetProperty("originalTransactionId").GetString()!);
		}
		catch (Exception error) when (error is FormatException or JsonException or KeyNotFoundException
			or InvalidOperationException or CryptographicException or ArgumentException)
		{
			return null;
		}
	}

	private bool ReachesRoot(X509Certificate2[] certificates, DateTimeOffset at)
	{
		using X509Chain chain = new();
		chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
		chain.ChainPolicy.CustomTrustStore.Add(trusted!);
		chain.ChainPolicy.ExtraStore.AddRange(certificates[1..]);
		chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
		chain.ChainPolicy.VerificationTime = at.UtcDateTime;
		return chain.Build(certificates[0])
			&& chain.ChainElements[^1].Certificate.RawData.AsSpan().SequenceEqual(trusted!.RawData);
	}

	private static byte[] Base64Url(string text) =>
		Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/')
			.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
}
