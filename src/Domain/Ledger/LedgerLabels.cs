namespace Dalvodor.Windows.ClientGate.Domain.Ledger;

/// <summary>The plain words the ledger screens show for the cell's wire tokens.</summary>
public static class LedgerLabels
{
    /// <summary>"salary" gives "Salary", "credit_note" "Credit note", "pl" "P&amp;L".</summary>
    public static string VoucherType(string voucherType) => voucherType == "pl" ? "P&L" : Sentence(voucherType);

    /// <summary>A period's state: "soft_closed" gives "Soft closed"; no state reads "Not set".</summary>
    public static string PeriodState(string? periodState) => periodState is null ? "Not set" : Sentence(periodState);

    /// <summary>A draft's lifecycle state: "approval_expired" gives "Approval expired".</summary>
    public static string DraftState(string lifecycleState) => Sentence(lifecycleState);

    /// <summary>
    /// Who signed: the given name of a mail-style subject ("eng.meera@demo.example" gives
    /// "Meera"), else the tail of an opaque subject.
    /// </summary>
    public static string Subject(string subject)
    {
        var at = subject.IndexOf('@');
        if (at > 0) return Sentence(subject[..at].Split('.')[^1]);
        return subject.Length <= 8 ? subject : "account …" + subject[^8..];
    }

    private static string Sentence(string token) =>
        token.Length == 0 ? token : char.ToUpperInvariant(token[0]) + token[1..].Replace('_', ' ');
}
