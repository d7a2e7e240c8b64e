/*
 * Keeps a fixed list of sign-in personas in memory and lets the app switch between them. The
 * constructor selects the first persona. SignInAs looks up a key and replaces the current persona
 * only when the match differs from it, then raises Changed so listeners can re-read Current or
 * CurrentPersona. Each persona pairs a key and a display summary with a Principal built from
 * ordinal role, scope and flag sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>
/// SignInAs matches Key with ordinal string equality, and Summary is text for the picker.
/// </summary>
public sealed record Persona(string Key, Principal Principal, string Summary);

/// <summary>
/// A role picker, because there is no backend to hand one out.
/// </summary>
public sealed class LocalAccessSource : IAccessSource
{
    /// <summary>
    /// Built once for the type from FeatureFlags.All. Each persona that uses it calls ToHashSet,
    /// which gives that persona its own set instead of sharing this one.
    /// </summary>
    private static readonly IReadOnlySet<string> AllFlags = FeatureFlags.All.ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The order matters because the constructor starts on index 0. Keys must be unique, since
    /// SignInAs takes the first match. The last entry belongs to another tenant and has only the
    /// "devices.printing" flag, not AllFlags.
    /// </summary>
    public IReadOnlyList<Persona> Personas { get; } =
    [
        new(
            "plant-manager",
            new Principal(
                "sub-plant-manager", "J. Rivers",
                "Redstone Axle Partners", "Dalvodor Energy Systems Private Limited",
                new HashSet<string>(StringComparer.Ordinal)
                {
                    "tenant-member",
                    "ledger-poster", "ledger-approver", "finance-close",
                    "stores-operator", "stores-supervisor", "purchase-officer"
                },
                new HashSet<string>(StringComparer.Ordinal)
                {
                    "tenant.context.read",
                    "inventory.read", "masters.read", "purchase.read",
                    "sales.read", "ledger.read", "manufacturing.bom.read",
                    "ledger.post", "ledger.approve", "ledger.period.close",
                    "ledger.masters.write", "ledger.settle",
                    "inventory.write", "inventory.adjust",
                    "purchase.write", "sales.write",
                    "production.read", "production.write",
                    "files.read", "files.download"
                },
                AllFlags.ToHashSet(StringComparer.Ordinal),
                "pwd,otp"),
            "Holds every role. Sees every screen and every action."),
        new(
            "store-keeper",
            new Principal(
                "sub-store-keeper", "T. Moss",
                "Redstone Axle Partners", "Dalvodor Energy Systems Private Limited",
                new HashSet<string>(StringComparer.Ordinal) { "tenant-member", "stores-operator" },
                new HashSet<string>(StringComparer.Ordinal)
                {
                    "tenant.context.read",
                    "inventory.read", "masters.read", "purchase.read",
                    "sales.read", "ledger.read", "manufacturing.bom.read",
                    "inventory.write",
                    "production.read",
                    "files.read"
                    // No files.download.
                },
                AllFlags.ToHashSet(StringComparer.Ordinal),
                "pwd"),
            "Stock and the floor board, read-only on production. No sales, and cannot download a file."),
        new(
            "accountant",
            new Principal(
                "sub-accountant", "L. Hale",
                "Redstone Axle Partners", "Dalvodor Energy Systems Private Limited",
                new HashSet<string>(StringComparer.Ordinal) { "tenant-member", "ledger-poster" },
                new HashSet<string>(StringComparer.Ordinal)
                {
                    "tenant.context.read",
                    "inventory.read", "masters.read", "purchase.read",
                    "sales.read", "ledger.read", "manufacturing.bom.read",
                    "ledger.post", "ledger.settle", "sales.write",
                    "files.read", "files.download"
                    // No production scope at all, not even production.read.
                },
                AllFlags.ToHashSet(StringComparer.Ordinal),
                "pwd,otp"),
            "Sales and receivables. Cannot approve a draft another subject submitted, and never sees the floor board."),
        new(
            "auditor",
            new Principal(
                "sub-auditor", "K. Stone",
                "Redstone Axle Partners", "Dalvodor Energy Systems Private Limited",
                new HashSet<string>(StringComparer.Ordinal) { "tenant-member" },
                new HashSet<string>(StringComparer.Ordinal)
                {
                    "tenant.context.read",
                    "inventory.read", "masters.read", "purchase.read",
                    "sales.read", "ledger.read", "manufacturing.bom.read",
                    "production.read",
                    "files.read", "files.download"
                },
                AllFlags.ToHashSet(StringComparer.Ordinal),
                "pwd,otp"),
            "Reads everything, writes nothing. Every action button is gone rather than disabled-on-press."),
        new(
            "basic-plan",
            new Principal(
                "sub-basic-plan", "J. Rivers",
                "Bayview Hull Fabricators", "Bayview Hull Fabricators Company",
                new HashSet<string>(StringComparer.Ordinal)
                {
                    "tenant-member", "ledger-poster", "stores-operator"
                },
                new HashSet<string>(StringComparer.Ordinal)
                {
                    "tenant.context.read",
                    "inventory.read", "masters.read", "purchase.read",
                    "sales.read", "ledger.read", "manufacturing.bom.read",
                    "ledger.post", "inventory.write", "sales.write",
                    "production.read", "files.read"
                },
                new HashSet<string>(StringComparer.Ordinal) { "devices.printing" },
                "pwd"),
            "A different tenant on a smaller plan. Same person, but production, files, " +
            "e-invoicing and cell traceability are switched off."),
    ];

    /// <summary>
    /// Set in the constructor and replaced only by SignInAs, so it is never null. It holds the
    /// whole persona so that Current and CurrentPersona always agree.
    /// </summary>
    private Persona current;

    public LocalAccessSource() => current = Personas[0];

    /// <summary>
    /// Raised synchronously inside SignInAs, and only when the persona actually changes.
    /// </summary>
    public event EventHandler? Changed;

    public Principal Current => current.Principal;

    /// <summary>The whole persona rather than <see cref="Current"/>, for the picker's summary.</summary>
    public Persona CurrentPersona => current;

    /// <summary>
    /// A null key throws ArgumentNullException. An unknown key, or the key of the persona already
    /// selected, returns silently and raises no event. For example, calling SignInAs("auditor")
    /// twice switches and notifies once, and the second call does nothing.
    /// </summary>
    public void SignInAs(string personaKey)
    {
        ArgumentNullException.ThrowIfNull(personaKey);
        Persona? next = Personas.FirstOrDefault(persona => persona.Key == personaKey);
        // Uses record equality on Persona, so selecting the active entry again does not trigger a
        // spurious Changed.
        if (next is null || next == current)
        {
            return;
        }

        current = next;
        // The field is assigned before the event fires, so handlers that read Current see the new
        // principal.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
