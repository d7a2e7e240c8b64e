/*
 * Checks how TenantContext and PlatformTenantContext read the cell's context JSON. Member and
 * Platform build the two JSON shapes from fixed templates. The tests change only the actor
 * subject, the permissions or the tenant id, so each refusal traces to that one field. A parsed
 * member context is then joined with a ProductionTenant to make the principal.
 */
using Dalvodor.Windows.ClientGate.Domain.Access;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Domain.Access;

/// <summary>The contexts the cell answers for a member and for a platform administrator.</summary>
public sealed class TenantContextTests
{
    private static readonly Guid Tenant = Guid.Parse("6f1d2c3b-4a59-4e68-9d7c-0b1a2c3d4e5f");
    /// <summary>
    /// A 64-character hex string, the length of a SHA-256 digest in hex, used as the hashed part of
    /// each actor subject.
    /// </summary>
    private static readonly string Hex = new('a', 64);

    private static string Member(string subject, string permissions = "\"inventory.read\"") => $$"""
        {"directoryEpoch":3,"tenantId":"{{Tenant:D}}","tenantKey":"prinovio","placementEpoch":2,
         "cellId":"cell-1","databaseName":"tenant_prinovio","actorSubject":"{{subject}}",
         "membershipRevision":7,"roles":["stores-operator"],"permissions":[{{permissions}}],
         "enabledFlags":["files.storage"]}
        """;

    private static string Platform(Guid tenant) => $$"""
        {"directoryEpoch":3,"tenantId":"{{tenant:D}}","tenantKey":"prinovio","placementEpoch":2,
         "cellId":"cell-1","databaseName":"tenant_prinovio","actorSubject":"workforce:oidc-sha256:{{Hex}}",
         "role":"super-admin","membershipRevision":null,"permissions":["tenant.context.read"],
         "accessKind":"platform-super-admin","accessId":"0d8a3c1e-2b4f-4a6d-8e9f-1a2b3c4d5e6f"}
        """;

    [Fact]
    public void AMemberContextBecomesThePrincipalTheWindowShows()
    {
        var context = TenantContext.Parse(Member("tenant:oidc-sha256:" + Hex));
        var tenant = new ProductionTenant(Tenant, "prinovio", "Prinovio", "Prinovio Energy Pvt Ltd",
            new Uri("https://id.test/"), new Uri("https://cell.test/"), "operations", "settings");

        var principal = context!.ToPrincipal(tenant, "account …aaaaaaaa", "pwd,otp");

        Assert.Equal(Tenant, context.TenantId);
        Assert.True(principal.Can("inventory.read"));
        Assert.True(principal.Is("stores-operator"));
        Assert.True(principal.Has("files.storage"));
        // The legal entity comes from the ProductionTenant, because the context JSON carries no
        // legal name.
        Assert.Equal("Prinovio Energy Pvt Ltd", principal.LegalEntity);
    }

    /// <summary>
    /// The first case puts a workforce subject into a member context, and the second leaves the
    /// permissions array empty. Both must parse to null, as must a JSON array given where an object
    /// belongs.
    /// </summary>
    [Theory]
    [InlineData("workforce:oidc-sha256:", "\"inventory.read\"")]
    [InlineData("tenant:oidc-sha256:", "")]
    public void AMemberContextWithoutItsEvidenceIsRefused(string prefix, string permissions)
    {
        Assert.Null(TenantContext.Parse(Member(prefix + Hex, permissions)));
        Assert.Null(TenantContext.Parse("[]"));
    }

    [Fact]
    public void APlatformGrantIsReadOnlyForTheTenantAskedFor()
    {
        Assert.NotNull(PlatformTenantContext.Parse(Platform(Tenant), Tenant));
        // A grant naming a freshly generated tenant id must not parse when a different tenant was
        // asked for.
        Assert.Null(PlatformTenantContext.Parse(Platform(Guid.NewGuid()), Tenant));
    }
}
