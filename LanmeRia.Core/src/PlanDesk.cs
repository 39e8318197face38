namespace LanmeRia.Core;

using System.Globalization;
using System.Text.Json;
using LanmeRia.Wire;

/// <summary>
/// Where a paired phone posts its signed plan answer, and the query
/// parameter helper the plan endpoints share.
/// </summary>
public sealed class PlanDesk(PlanChecker checker, Action<string, VerifiedPlan, string> setPlan, Func<DateTimeOffset> clock, Action<string> log)
{
	/// <summary>
	/// Check the phone's signed plan answer, hand the verdict (and the
	/// answer, when it passed) to the host, and return the JSON reply. The
	/// check allows <see cref="GuestPass.RenewalSlack"/> of lateness.
	/// </summary>
	public string Post(string phoneId, string jws)
	{
		// The trimmed form is both checked and stored, so whitespace around the answer does not
		// fail it.
		string answer = jws.Trim();
		// Checking against a time moved back by the slack accepts an answer that expired within
		// RenewalSlack.
		VerifiedPlan verified = checker.Verify(answer, clock() - GuestPass.RenewalSlack);
		// The host is told on failure too, with a null answer, so a rejected plan replaces an
		// earlier one.
		setPlan(phoneId, verified, verified is null ? null : answer);
		if (verified is null)
		{
			// An empty post still fails but is not logged.
			if (jws.Length > 0)
			{
				log?.Invoke($"plan from {phoneId} did not pass the check");
			}

			return "{\"ok\":false}";
		}

		log?.Invoke(string.Create(CultureInfo.InvariantCulture,
			$"plan from {phoneId}: {verified.ProductId}, {verified.Devices} devices until "
			+ $"{verified.Expires.UtcDateTime:yyyy-MM-dd'T'HH:mm:ss'Z'}"));
		return string.Create(CultureInfo.InvariantCulture, $"{{\"ok\":true,\"devices\":{verified.Devices}}}");
	}

	/// <summary>
	/// One parameter out of a path's query string, percent escapes
	/// resolved here. Null when the name is absent.
	/// </summary>
	public static string QueryValue(string name, string path)
	{
		int questionMark = path.IndexOf('?', StringComparison.Ordinal);
		if (questionMark < 0)
		{
			return null;
		}

		// Empty pieces such as "a=1&&b=2" are skipped; the first match by exact name wins.
		foreach (string pair in path[(questionMark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
		{
			int equals = pair.IndexOf('=', StringComparison.Ordinal);
			// A bare name without "=" is treated as absent.
			if (equals < 0 || pair[..equals] != name)
			{
				continue;
			}

			// A value whose escapes do not decode is returned as sent.
			string value = pair[(equals + 1)..];
			return PairingDesk.PercentDecoded(value) ?? value;
		}

		return null;
	}
}
