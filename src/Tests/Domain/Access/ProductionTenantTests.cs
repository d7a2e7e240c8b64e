/*
 * Checks that ProductionTenant.Read builds the signed-in binding from a JSON settings file and
 * throws on a broken one. Each case writes its JSON to a temporary file, reads it, and deletes the
 * file in a finally block, so a read that throws leaves no file behind. The refusal cases each
 * take the good JSON and change it with one text replacement.
 */
using System.IO;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Domain.Access;

/// <summary>The program's settings file read into the production binding it signs in with.</summary>
public sealed class ProductionTenantTests
{
    private const string Good = """
        {"tenantId":"6f1d2c3b-4a59-4e68-9d7c-0b1a2c3d4e5f","tenantKey":"prinovio","displayName":"Prinovio",
         "legalName":"Prinovio Energy Pvt Ltd","issuer":"https://id.test/realms/prinovio/","cell":"https://cell.test/",
         "accessMode":"operations"}
        """;

    private static ProductionTenant Read(string json)
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, json);
            return ProductionTenant.Read(path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void TheSettingsFileIsTheBindingAndEitherPortalKeepsIt()
    {
        var tenant = Read(Good);

        Assert.Equal(Guid.Parse("6f1d2c3b-4a59-4e68-9d7c-0b1a2c3d4e5f"), tenant.TenantId);
        Assert.Equal(new Uri("https://cell.test/"), tenant.Cell);
        Assert.Equal("operations", tenant.AccessMode);
        Assert.False(tenant.IsPlatformSuperAdmin);
        var administrator = tenant.AsAdministrator();
        Assert.True(administrator.IsPlatformSuperAdmin);
        // Switching to administrator and back to staff must give a value equal to the one read, so
        // the round trip leaves the binding as it was.
        Assert.Equal(tenant, administrator.AsStaff());
    }

    /// <summary>
    /// The four cases drop tenantKey, make the cell address relative, make it plain http, and use
    /// an access mode other than operations.
    /// </summary>
    [Theory]
    [InlineData("\"tenantKey\":\"prinovio\",", "")]
    [InlineData("https://cell.test/", "/cell")]
    [InlineData("https://cell.test/", "http://cell.test/")]
    [InlineData("\"operations\"", "\"everything\"")]
    public void ABindingWithAFieldMissingOrAnAddressNotAbsoluteHttpsIsRefused(string part, string replacement)
    {
        Assert.ThrowsAny<Exception>(() => Read(Good.Replace(part, replacement)));
    }
}
