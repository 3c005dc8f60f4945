namespace MaintenanceWorker.Models;

/// <summary>
/// Inverzni par akcije — ono čime se "odradi" svaka destruktivna akcija.
/// </summary>
public static class Inverz
{
    /// <summary>
    /// Maps each action type to the action that undoes it. "mail" and "izvrsi-plan" map to
    /// themselves, and an unknown type gives null, so Derive skips it.
    /// </summary>
    public static string? Par(string tip) => tip switch
    {
        "zaustavi-sync" => "vrati-sync",
        "blokiraj-sync" => "odblokiraj-sync",
        "odmontiraj" => "montiraj",
        "izoliraj" => "odizoliraj",
        "blokiraj-share" => "odblokiraj-share",
        "onemoguci-autostart" => "omoguci-autostart",
        "mail" => "mail",
        "izvrsi-plan" => "izvrsi-plan",
        _ => null
    };

    /// <summary>Plan koji poništava zadani plan panike. null = nema para.</summary>
    public static string? PairPlan(string ime)
    {
        // A recovery plan gets no pair, so no recovery of a recovery is ever derived. Example:
        // "PANIKA:X" gives "OPORAVAK:X", and "X" also gives "OPORAVAK:X".
        if (string.IsNullOrEmpty(ime) || ime.StartsWith("OPORAVAK:")) return null;
        return ime.StartsWith("PANIKA:")
            ? "OPORAVAK:" + ime["PANIKA:".Length..]
            : "OPORAVAK:" + ime;
    }

    /// <summary>
    /// Oporavak u obrnutom redoslijedu. Mail se NE izvrće: on treba ostati na kraju,
    /// nakon svih popravaka, kao potvrda da je oporavak dovršen.
    /// </summary>
    public static List<ActionSpec> Derive(IReadOnlyList<ActionSpec> akcije)
    {
        var rez = new List<ActionSpec>();
        var mailovi = new List<ActionSpec>();

        // Walks backwards so the last action taken is the first one undone.
        for (int i = akcije.Count - 1; i >= 0; i--)
        {
            var a = akcije[i];
            string? p = Par(a.Type);
            if (p is null) continue;

            if (p == "izvrsi-plan")
            {
                // A null or empty target gives no plan, so the step is dropped rather than added
                // without a target.
                string? plan = PairPlan(a.Target!);
                if (plan is not null) rez.Add(new() { Type = p, Target = plan });
            }
            else if (p == "mail")
            {
                // No $ here, so "{name}" stays as literal text in the subject.
                mailovi.Add(new() { Type = "mail", To = a.To, Subject = "Oporavak — {name}" });
            }
            else
            {
                // Only inverses listed in TargetNosi keep the original target. Example:
                // "odmontiraj X" becomes "montiraj X", but "izoliraj X" becomes "odizoliraj" with
                // no target.
                rez.Add(new() { Type = p, Target = TargetNosi.Contains(p) ? a.Target : null });
            }
        }

        // Mails go after every repair step, and among themselves they keep the reversed order.
        rez.AddRange(mailovi);
        return rez;
    }

    private static readonly HashSet<string> TargetNosi = new() { "vrati-sync", "montiraj", "omoguci-autostart", "izvrsi-plan" };

    /// <summary>
    /// The comparison depends on order: the same steps in another order count as different.
    /// </summary>
    public static bool SameList(IReadOnlyList<ActionSpec> a, IReadOnlyList<ActionSpec> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (!Same(a[i], b[i])) return false;
        return true;
    }

    private static bool Same(ActionSpec x, ActionSpec y) =>
        N(x.Type) == N(y.Type) && N(x.Target) == N(y.Target) && N(x.To) == N(y.To) &&
        N(x.Subject) == N(y.Subject) && N(x.Body) == N(y.Body) && x.TailLines == y.TailLines;

    /// <summary>
    /// A missing field and an empty string compare as equal.
    /// </summary>
    private static string N(string? s) => s ?? "";
}
