using Dalvodor.Windows.ClientGate.Domain.Access;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.People;

/// <summary>Which roles a set of permissions amounts to, once roles inside others are folded away.</summary>
public sealed class TenantRolesHeldTests
{
    [Theory]
    [InlineData("inventory.adjust inventory.read inventory.write masters.read", "stores-supervisor")]
    [InlineData("inventory.read inventory.write masters.read masters.write sales.read sales.write", "masters-editor sales-officer")]
    [InlineData("ledger.read tenant.context.read", "tenant-member")]
    [InlineData("inventory.read", "")]
    public void RolesInsideAnotherHeldRoleFoldAway(string permissions, string roles)
    {
        // The results come from a set, so they are sorted before they are compared.
        var held = TenantRolePermissions.RolesHeld(permissions.Split(' ').ToHashSet(StringComparer.Ordinal));

        // A single read permission amounts to no role at all. Two roles where neither contains the
        // other are both kept.
        Assert.Equal(roles.Split(' ', StringSplitOptions.RemoveEmptyEntries), held.Order(StringComparer.Ordinal));
    }

    [Fact]
    public void EveryEnforcedPermissionFoldsIntoTheCompanyAdministrator() =>
        Assert.Equal([TenantRoles.TenantAdmin], TenantRolePermissions.RolesHeld(TenantPermissions.Enforced.ToHashSet()));
}
