/*
 * Checks that DevelopmentTenant.Parse turns dotenv lines into a tenant descriptor only when the
 * cell address is on this machine. Both tests use the same lines and change only the cell URL, so
 * the refusal can only come from that address.
 */
using Dalvodor.Windows.ClientGate.Domain.Access;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Domain.Access;

/// <summary>The development tenant descriptor, read from its dotenv lines.</summary>
public sealed class DevelopmentTenantTests
{
    private static string[] Lines(string cell) =>
    [
        "# local stack",
        "DALVODOR_DEV_TENANT_ID=6f1d2c3b-4a59-4e68-9d7c-0b1a2c3d4e5f",
        "DALVODOR_DEV_TENANT_KEY='prinovio'",
        "DALVODOR_DEV_SUBJECT=tenant:dev",
        "DALVODOR_DEV_TENANT_ISSUER=https://localhost:8443/realms/dev",
        $"DALVODOR_DEV_CELL_URL={cell}",
        "DALVODOR_DEV_PHONE= ",
    ];

    [Fact]
    public void ALoopbackDescriptorIsRead()
    {
        var tenant = DevelopmentTenant.Parse(Lines("https://localhost:7443/"), "dev-tenant.env");

        Assert.NotNull(tenant);
        // The single quotes around the key are expected to be stripped. With no display-name line,
        // the key also serves as the display name, and the phone set to a lone space reads as
        // null.
        Assert.Equal("prinovio", tenant.TenantKey);
        Assert.Equal("prinovio", tenant.DisplayName);
        Assert.Null(tenant.Phone);
    }

    [Fact]
    public void ACellOffThisMachineIsRefused() =>
        Assert.Null(DevelopmentTenant.Parse(Lines("https://cell.example.com/"), "dev-tenant.env"));
}
