/*
 * Keeps a fixed in-memory list of five personas, each pairing a key and a note with a Principal
 * that carries its roles, scopes, feature flags and a sign-in method string, and tracks which one
 * is current. The constructor selects the first entry. Current and CurrentPersona read the shared
 * current field, and SignInAs is the only place that changes it. A switch happens only for a known
 * key that differs from the current persona, and only then are subscribers to Changed notified,
 * after the field is already updated.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>
/// Four named subjects on one tenant and one subject on a second tenant with a smaller plan,
/// each with the roles, scopes and feature flags it holds. Switching raises <see cref="Changed"/>.
/// </summary>
public sealed class LocalAccessSource : IAccessSource
{
    /// <summary>The scenarios to step through.</summary>
    public IReadOnlyList<Persona> Personas { get; } =
    [
        new Persona(
            "plant-manager",
            new Principal("sub-plant-manager", "J. Smith", "Riverbend Auto Parts Co.", "Example Holdings Co.",
                new HashSet<string>(StringComparer.Ordinal) { "tenant-member", "ledger-poster", "ledger-approver", "finance-close", "stores-operator", "stores-supervisor", "purchase-officer" },
                new HashSet<string>(StringComparer.Ordinal) { "tenant.context.read", "ledger.post", "ledger.approve", "ledger.period.close", "ledger.masters.write",
                 "ledger.settle", "inventory.write", "inventory.adjust", "purchase.write", "sales.write",
                 "production.read", "production.write", "files.read", "files.download" },
                AllFlags.ToHashSet(StringComparer.Ordinal), "pwd,otp"),
            "Holds every role. Sees every screen and every action."),

        new Persona(
            "store-keeper",
            new Principal("sub-store-keeper", "L. Brown", "Riverbend Auto Parts Co.", "Example Holdings Co.",
                new HashSet<string>(StringComparer.Ordinal) { "tenant-member", "stores-operator" },
                new HashSet<string>(StringComparer.Ordinal) { "tenant.context.read", "inventory.write", "production.read", "files.read" },
                AllFlags.ToHashSet(StringComparer.Ordinal), "pwd"),
            "Stock and the floor board, read-only on production. No sales, and cannot download a file."),

        new Persona(
            "accountant",
            new Principal("sub-accountant", "K. Jones", "Riverbend Auto Parts Co.", "Example Holdings Co.",
                new HashSet<string>(StringComparer.Ordinal) { "tenant-member", "ledger-poster" },
                new HashSet<string>(StringComparer.Ordinal) { "tenant.context.read", "ledger.post", "ledger.settle", "sales.write", "files.read", "files.download" },
                AllFlags.ToHashSet(StringComparer.Ordinal), "pwd,otp"),
            "Sales and receivables. Cannot approve a draft another subject submitted, and never sees the floor board."),

        new Persona(
            "auditor",
            new Principal("sub-auditor", "P. Green", "Riverbend Auto Parts Co.", "Example Holdings Co.",
                new HashSet<string>(StringComparer.Ordinal) { "tenant-member" },
                new HashSet<string>(StringComparer.Ordinal) { "tenant.context.read", "production.read", "files.read", "files.download" },
                AllFlags.ToHashSet(StringComparer.Ordinal), "pwd,otp"),
            "Reads everything, writes nothing. Every action button is gone rather than disabled-on-press."),

        new Persona(
            "basic-plan",
            new Principal("sub-basic-plan", "J. Smith", "Seaview Boatworks", "Seaview Boatworks Co.",
                new HashSet<string>(StringComparer.Ordinal) { "tenant-member", "ledger-poster", "stores-operator" },
                new HashSet<string>(StringComparer.Ordinal) { "tenant.context.read", "ledger.post", "inventory.write", "sales.write", "production.read", "files.read" },
                new HashSet<string>(StringComparer.Ordinal) { "devices.printing" }, "pwd"),
            "A different tenant on a smaller plan. Same person, but production, files, e-invoicing and cell traceability are switched off."),
    ];

    /// <summary>The persona currently signed in.</summary>
    private Persona current;

    /// <summary>
    /// Starts on the plant manager.
    /// </summary>
    public LocalAccessSource()
    {
        // The property initializer has already filled Personas before this body runs, so index 0
        // exists; it is the plant-manager entry, which holds every feature flag.
        this.current = this.Personas[0];
    }

    /// <inheritdoc />
    public event EventHandler Changed;

    /// <inheritdoc />
    public Principal Current
    {
        // Reads through the current persona, so the value follows whichever persona SignInAs last
        // selected.
        get { return this.current.Principal; }
    }

    /// <summary>Which persona this is, for the switcher to show.</summary>
    public Persona CurrentPersona
    {
        get { return this.current; }
    }

    /// <inheritdoc />
    public void SignInAs(string personaKey)
    {
        // A null key throws here instead of silently matching nothing in the search below.
        ArgumentNullException.ThrowIfNull(personaKey);

        // String equality is ordinal and case-sensitive, so "Auditor" finds nothing; if two
        // personas shared a key, the first in the list would win.
        Persona persona = this.Personas.FirstOrDefault(p => p.Key == personaKey);

        // An unknown key is ignored without an error, and selecting the persona that is already
        // current raises no event.
        if (persona is null || persona == this.current)
        {
            return;
        }

        this.current = persona;
        // Fires only after the field is assigned, so a handler that reads Current sees the new
        // principal; with no subscribers nothing happens.
        this.Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Although written below Personas, this field is static and so is initialized before any
    /// instance exists, which lets the persona list copy it into each principal's flag set.
    /// </summary>
    private static readonly IReadOnlySet<string> AllFlags =
        FeatureFlags.All.ToHashSet(StringComparer.Ordinal);
}
