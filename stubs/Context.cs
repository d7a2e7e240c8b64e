// Stand-in for the cell's tenant routes: the signed-in person's context (a company administrator
// of the configured tenant, or on the administrator sign-in a platform super-admin grant for it),
// the released modules and the company's legal entities.
namespace Stubs;

public static class Context
{
    /// <summary>The permissions the tenant-admin role holds in the program's catalogue.</summary>
    public static readonly string[] AdminPermissions =
    [
        "files.read", "files.write", "inventory.adjust", "inventory.read", "inventory.write", "ledger.approve",
        "ledger.masters.write", "ledger.period.close", "ledger.post", "ledger.read", "ledger.settle",
        "manufacturing.bom.approve", "manufacturing.bom.read", "manufacturing.bom.write", "masters.read",
        "masters.write", "purchase.read", "purchase.write", "sales.read", "sales.write", "tenant.context.read",
        "tenant.people.manage",
    ];

    static readonly Guid AccessId = Guid.NewGuid();

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/context", () => new
        {
            directoryEpoch = 1, tenantId = Cell.TenantId, tenantKey = Cell.TenantKey, placementEpoch = 1,
            cellId = "stand-in", databaseName = "in-memory", actorSubject = Cell.Actor,
            membershipRevision = 1, roles = new[] { "tenant-admin" }, permissions = AdminPermissions,
            enabledFlags = Array.Empty<string>(),
        });
        app.MapGet("/api/v1/platform-context", () =>
        {
            Cell.Check(Cell.Actor.StartsWith("workforce:", StringComparison.Ordinal), "tenant_access_denied", 403);
            return new
            {
                directoryEpoch = 1, tenantId = Cell.TenantId, tenantKey = Cell.TenantKey, placementEpoch = 1, cellId = "stand-in",
                databaseName = "in-memory", actorSubject = Cell.Actor, role = "super-admin", membershipRevision = (long?)null,
                permissions = AdminPermissions, accessKind = "platform-super-admin", accessId = AccessId,
            };
        });
        app.MapGet("/api/v1/capabilities", () => new
        {
            tenantId = Cell.TenantId, modules = new[] { "inventory", "purchasing", "sales", "files" },
        });
        app.MapGet("/api/v1/context/legal-entities", () => Ledger.Entities);
    }
}
