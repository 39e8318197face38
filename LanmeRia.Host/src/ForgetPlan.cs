using LanmeRia.Core;

namespace LanmeRia.Host;

/// <summary>
/// Forgetting a paired phone from the settings: which phone, how the row and its button read,
/// the question asked before, and the forgetting itself.
/// </summary>
public sealed record ForgetPlan(IReadOnlyList<PairedPhone> Phones)
{
    /// <summary>The phone's name as the row shows it.</summary>
    public string Shown => string.Join(", ", Phones.Select(phone => phone.PhoneName));

    /// <summary>The button's label, and the confirmation's title.</summary>
    public string Action => $"Forget {Shown}";

    /// <summary>The confirmation's text.</summary>
    public string Question =>
        $"Forget {Shown}? It will need the pairing code again to connect to this PC.";

    /// <summary>The plan to forget the one phone: the current one, else the only one paired;
    /// null when there is none.</summary>
    public static ForgetPlan? For(PairedPhone? current, IReadOnlyList<PairedPhone> phones) =>
        (current ?? (phones.Count == 1 ? phones[0] : null)) is { } phone ? new([phone]) : null;

    /// <summary>The plan to forget the paired phone with this id; null when none has it.</summary>
    public static ForgetPlan? ForDevice(string id, IReadOnlyList<PairedPhone> phones) =>
        phones.FirstOrDefault(phone => phone.PhoneId == id) is { } phone ? new([phone]) : null;

    /// <summary>Forgets the phones; the error's text when the list could not be saved, else null.</summary>
    public string? Apply(PairingDesk desk)
    {
        try
        {
            foreach (var phone in Phones) desk.Forget(phone.PhoneId);
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return $"could not forget {Shown}: {error.Message}";
        }
    }
}
