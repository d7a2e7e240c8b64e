/*
 * Names the tenant roles, permissions and feature flags by their fixed machine strings, and holds
 * a static catalogue of which permissions each role grants. TenantRolePermissions.All is the
 * single source for what a role contains. Of filters that list for one role, and RolesHeld walks
 * TenantRoles.All through Of to find the roles whose whole grant a given permission set already
 * covers, then keeps only the broadest of them. Every permission constant appears in exactly one
 * of TenantPermissions.Enforced or Proposed, and the catalogue grants none of the Proposed ones.
 * All members are static and read-only, so no state carries over between calls.
 */
using System.Linq;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>The tenant roles, with one role's plain-language name or
/// <see langword="null"/>.</summary>
public static class TenantRoles
{
    /// <summary>
    /// Only tenant-admin has a plain name here. Every other string, whether a role constant or not,
    /// gives null, so callers must supply their own text for the rest.
    /// </summary>
    public static string? PlainName(string role) => role switch
    {
        "tenant-admin" => "Company administrator",
        _ => null,
    };

    /// <summary>
    /// The catalogue grants this role only tenant.context.read. Any set carrying that permission
    /// makes this role held, until RolesHeld finds a broader held role that covers it.
    /// </summary>
    public const string TenantMember = "tenant-member";

    public const string LedgerPoster = "ledger-poster";

    public const string LedgerApprover = "ledger-approver";

    public const string FinanceClose = "finance-close";

    public const string MastersEditor = "masters-editor";

    public const string StoresOperator = "stores-operator";

    public const string StoresSupervisor = "stores-supervisor";

    public const string PurchaseOfficer = "purchase-officer";

    public const string SalesOfficer = "sales-officer";

    public const string BomEditor = "bom-editor";

    public const string BomApprover = "bom-approver";

    /// <summary>
    /// The catalogue grants this role every name in TenantPermissions.Enforced, all 22 of them. So
    /// whenever it is held, RolesHeld drops every other held role, and no other role can ever cover
    /// it.
    /// </summary>
    public const string TenantAdmin = "tenant-admin";

    /// <summary>
    /// The list is in alphabetical order of machine name, not declaration order. RolesHeld walks
    /// this list, so a role left out of it can never be reported as held.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        BomApprover,
        BomEditor,
        FinanceClose,
        LedgerApprover,
        LedgerPoster,
        MastersEditor,
        PurchaseOfficer,
        SalesOfficer,
        StoresOperator,
        StoresSupervisor,
        TenantAdmin,
        TenantMember
    ];
}

public static class TenantPermissions
{
    public const string ContextRead = "tenant.context.read";

    public const string InventoryRead = "inventory.read";

    public const string MastersRead = "masters.read";

    public const string PurchaseRead = "purchase.read";

    public const string SalesRead = "sales.read";

    public const string LedgerRead = "ledger.read";

    public const string BomRead = "manufacturing.bom.read";

    public const string FilesRead = "files.read";

    public const string FilesWrite = "files.write";

    public const string LedgerPost = "ledger.post";

    public const string LedgerApprove = "ledger.approve";

    public const string LedgerPeriodClose = "ledger.period.close";

    public const string LedgerMastersWrite = "ledger.masters.write";

    public const string LedgerSettle = "ledger.settle";

    public const string MastersWrite = "masters.write";

    public const string InventoryWrite = "inventory.write";

    public const string InventoryAdjust = "inventory.adjust";

    public const string PurchaseWrite = "purchase.write";

    public const string SalesWrite = "sales.write";

    public const string BomWrite = "manufacturing.bom.write";

    public const string BomApprove = "manufacturing.bom.approve";

    /// <summary>
    /// This is the only permission with a plain name, and in the catalogue only tenant-admin is
    /// granted it.
    /// </summary>
    public const string PeopleManage = "tenant.people.manage";

    /// <summary>
    /// This and the two names below are the Proposed ones. No role in the catalogue grants any of
    /// them, so their presence in a set never changes what RolesHeld returns.
    /// </summary>
    public const string ProductionRead = "production.read";

    public const string ProductionWrite = "production.write";

    public const string FilesDownload = "files.download";

    /// <summary>Display name, or <see langword="null"/> for a key that has none.</summary>
    public static string? PlainName(string permission) => permission switch
    {
        PeopleManage => "Manage people and roles",
        _ => null,
    };

    /// <summary>
    /// This is a linear, case-sensitive scan of Enforced. A Proposed name, an unknown string or a
    /// name that differs only in case all return false.
    /// </summary>
    public static bool IsEnforcedServerSide(string permission)
        => Enforced.Contains(permission, StringComparer.Ordinal);

    /// <summary>The permissions the backend enforces today.</summary>
    public static IReadOnlyList<string> Enforced { get; } =
    [
        FilesRead,
        FilesWrite,
        InventoryAdjust,
        InventoryRead,
        InventoryWrite,
        LedgerApprove,
        LedgerMastersWrite,
        LedgerPeriodClose,
        LedgerPost,
        LedgerRead,
        LedgerSettle,
        BomApprove,
        BomRead,
        BomWrite,
        MastersRead,
        MastersWrite,
        PurchaseRead,
        PurchaseWrite,
        SalesRead,
        SalesWrite,
        ContextRead,
        PeopleManage
    ];

    /// <summary>Reserved machine names with the backend work pending: nothing
    /// enforces them yet, and a grant for one would not change the result.</summary>
    public static IReadOnlyList<string> Proposed { get; } =
    [
        ProductionRead,
        ProductionWrite,
        FilesDownload
    ];
}

/// <summary>The static catalogue of which permissions each tenant role grants,
/// so the screen can present a role's permissions before they are attached to anyone.</summary>
public static class TenantRolePermissions
{
    /// <summary>Every (role, permission) pair in the catalogue sorted by role
    /// then permission. The machine names are invariant; display names belong to the UI.</summary>
    public static IReadOnlyList<(string Role, string Permission)> All { get; } =
    [
        (TenantRoles.BomApprover, TenantPermissions.BomApprove), (TenantRoles.BomApprover, TenantPermissions.BomRead), (TenantRoles.BomApprover, TenantPermissions.MastersRead),
        (TenantRoles.BomEditor, TenantPermissions.BomRead), (TenantRoles.BomEditor, TenantPermissions.BomWrite), (TenantRoles.BomEditor, TenantPermissions.MastersRead),
        (TenantRoles.FinanceClose, TenantPermissions.LedgerMastersWrite), (TenantRoles.FinanceClose, TenantPermissions.LedgerPeriodClose), (TenantRoles.FinanceClose, TenantPermissions.LedgerRead), (TenantRoles.FinanceClose, TenantPermissions.MastersRead),
        (TenantRoles.LedgerApprover, TenantPermissions.LedgerApprove), (TenantRoles.LedgerApprover, TenantPermissions.LedgerRead), (TenantRoles.LedgerApprover, TenantPermissions.MastersRead),
        (TenantRoles.LedgerPoster, TenantPermissions.LedgerPost), (TenantRoles.LedgerPoster, TenantPermissions.LedgerRead), (TenantRoles.LedgerPoster, TenantPermissions.LedgerSettle), (TenantRoles.LedgerPoster, TenantPermissions.MastersRead),
        (TenantRoles.MastersEditor, TenantPermissions.MastersRead), (TenantRoles.MastersEditor, TenantPermissions.MastersWrite),
        (TenantRoles.PurchaseOfficer, TenantPermissions.InventoryRead), (TenantRoles.PurchaseOfficer, TenantPermissions.InventoryWrite), (TenantRoles.PurchaseOfficer, TenantPermissions.MastersRead), (TenantRoles.PurchaseOfficer, TenantPermissions.PurchaseRead), (TenantRoles.PurchaseOfficer, TenantPermissions.PurchaseWrite),
        (TenantRoles.SalesOfficer, TenantPermissions.InventoryRead), (TenantRoles.SalesOfficer, TenantPermissions.InventoryWrite), (TenantRoles.SalesOfficer, TenantPermissions.MastersRead), (TenantRoles.SalesOfficer, TenantPermissions.SalesRead), (TenantRoles.SalesOfficer, TenantPermissions.SalesWrite),
        (TenantRoles.StoresOperator, TenantPermissions.InventoryRead), (TenantRoles.StoresOperator, TenantPermissions.InventoryWrite), (TenantRoles.StoresOperator, TenantPermissions.MastersRead),
        (TenantRoles.StoresSupervisor, TenantPermissions.InventoryAdjust), (TenantRoles.StoresSupervisor, TenantPermissions.InventoryRead), (TenantRoles.StoresSupervisor, TenantPermissions.InventoryWrite), (TenantRoles.StoresSupervisor, TenantPermissions.MastersRead),
        (TenantRoles.TenantAdmin, TenantPermissions.FilesRead), (TenantRoles.TenantAdmin, TenantPermissions.FilesWrite), (TenantRoles.TenantAdmin, TenantPermissions.InventoryAdjust), (TenantRoles.TenantAdmin, TenantPermissions.InventoryRead), (TenantRoles.TenantAdmin, TenantPermissions.InventoryWrite), (TenantRoles.TenantAdmin, TenantPermissions.LedgerApprove), (TenantRoles.TenantAdmin, TenantPermissions.LedgerMastersWrite), (TenantRoles.TenantAdmin, TenantPermissions.LedgerPeriodClose), (TenantRoles.TenantAdmin, TenantPermissions.LedgerPost), (TenantRoles.TenantAdmin, TenantPermissions.LedgerRead), (TenantRoles.TenantAdmin, TenantPermissions.LedgerSettle), (TenantRoles.TenantAdmin, TenantPermissions.BomApprove), (TenantRoles.TenantAdmin, TenantPermissions.BomRead), (TenantRoles.TenantAdmin, TenantPermissions.BomWrite), (TenantRoles.TenantAdmin, TenantPermissions.MastersRead), (TenantRoles.TenantAdmin, TenantPermissions.MastersWrite), (TenantRoles.TenantAdmin, TenantPermissions.PurchaseRead), (TenantRoles.TenantAdmin, TenantPermissions.PurchaseWrite), (TenantRoles.TenantAdmin, TenantPermissions.SalesRead), (TenantRoles.TenantAdmin, TenantPermissions.SalesWrite), (TenantRoles.TenantAdmin, TenantPermissions.ContextRead), (TenantRoles.TenantAdmin, TenantPermissions.PeopleManage),
        (TenantRoles.TenantMember, TenantPermissions.ContextRead)
    ];

    /// <summary>The permissions the catalogue grants a role.</summary>
    public static IReadOnlyList<string> Of(string role)
        => All.Where(pair => pair.Role == role).Select(pair => pair.Permission).ToList();

    /// <summary>Roles whose every permission the shown set already carries:
    /// their checkboxes would announce nothing the person cannot do.</summary>
    public static HashSet<string> RolesHeld(IReadOnlySet<string> permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        // The comparer is Ordinal, so held role names compare case-sensitively, like the constants
        // they come from.
        var held = new HashSet<string>(StringComparer.Ordinal);
        foreach (var role in TenantRoles.All)
        {
            // Each call rescans the whole catalogue. An unknown role would get an empty list, but
            // only TenantRoles.All entries are asked for here, and each of them has at least one
            // pair.
            var own = Of(role);
            // Membership uses the passed set's own comparer, not Ordinal, so a set with a
            // case-insensitive comparer also matches names in other cases. Because every role has
            // at least one permission, an empty set holds no role.
            if (own.All(permissions.Contains))
                held.Add(role);
        }

        // Drop a role whose permissions another held role already includes.
        foreach (var role in held.ToList())
        {
            // The loop above walks a ToList snapshot, because removing items from a HashSet while
            // enumerating it would throw.
            var own = Of(role);
            // The check reads held live, so a role already dropped no longer counts as a superset.
            // Of two held roles with identical grants, the one met first in the snapshot is
            // dropped and the other stays. Example: {inventory.read, inventory.write,
            // inventory.adjust, masters.read} first holds stores-operator and stores-supervisor.
            // All three of stores-operator's permissions lie within stores-supervisor's, so only
            // stores-supervisor is returned.
            if (held.Any(other => other != role
                    && own.All(permission => Of(other).Contains(permission, StringComparer.Ordinal))))
                held.Remove(role);
        }

        // The result can hold several roles when none of them covers the others. For example, a
        // set carrying the permissions of both ledger-poster and bom-editor returns both roles.
        return held;
    }
}

/// <summary>Tenant feature flags the client may branch on. The machine names
/// are stable; what each turns on is a product decision to surface next to the
/// checkbox, not a behaviour the client invents.</summary>
public static class FeatureFlags
{
    public const string EInvoicing = "sales.e-invoicing";

    public const string Production = "production.work-orders";

    public const string FileStorage = "files.storage";

    public const string CellTraceability = "manufacturing.cell-traceability";

    public const string DevicePrinting = "devices.printing";

    /// <summary>
    /// This list keeps declaration order, unlike the alphabetical TenantRoles.All.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        EInvoicing,
        Production,
        FileStorage,
        CellTraceability,
        DevicePrinting
    ];
}
