using Dalvodor.Windows.ClientGate.Domain.People;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.People;

/// <summary>Which permissions a custom role may hold, what they pull in, and which roles a person is offered.</summary>
public sealed class RoleCatalogRulesTests
{
    /// <summary>
    /// The group is the part of the key before the first dot. Every permission made here is
    /// assignable.
    /// </summary>
    private static PermissionDefinition Permission(string key, params string[] requires) =>
        new(key, key, key.Split('.')[0], "", true, requires);

    private static RoleDefinition Role(string key, bool builtIn = false, bool active = true, bool assignable = true) =>
        new(key, key, "Does " + key, builtIn, assignable, active, 1, ["sales.read"]);

    /// <summary>
    /// Permissions named later require earlier ones, and some chains run two deep: sales.write
    /// needs sales.read, which needs masters.read.
    /// </summary>
    private static RoleCatalog Catalog(params PermissionDefinition[] extra) => new(
        [Role("tenant-admin", builtIn: true), Role("tenant-member", builtIn: true), Role("sales-officer", builtIn: true),
         Role("custom-old", active: false), Role("custom-hidden", assignable: false)],
        [Permission("masters.read"), Permission("sales.read", "masters.read"), Permission("sales.write", "sales.read"),
         Permission("inventory.read", "masters.read"), Permission("inventory.write", "inventory.read"),
         Permission("tenant.people.manage"), Permission("tenant.context.read"), Permission("production.read"),
         new("ledger.post", "Post", "ledger", "", false, []), .. extra]);

    [Theory]
    [InlineData("sales.write", true)]
    [InlineData("ledger.post", false)]           // the server does not offer it to custom roles
    [InlineData("production.read", false)]       // proposed, not yet enforced
    [InlineData("tenant.people.manage", false)]  // protected
    [InlineData("tenant.context.read", false)]   // protected
    public void ACustomRoleMayHoldOnlyAssignableEnforcedUnprotectedPermissions(string key, bool choosable) =>
        Assert.Equal(choosable, RoleCatalogRules.CanChoose(Catalog().Permissions.Single(permission => permission.Key == key)));

    [Fact]
    public void RequiredViewingFollowsChainsAndNamesWhatRequiresIt()
    {
        // The effective set is sorted by key. It holds each choice plus everything that choice
        // requires, step by step.
        var preview = RoleCatalogRules.PreviewDependencies(Catalog(), ["sales.write", "inventory.write"])!;

        Assert.Equal(["inventory.read", "inventory.write", "masters.read", "sales.read", "sales.write"], preview.EffectivePermissions);
        // masters.read is reached from both choices through their read permissions, so both are
        // named.
        Assert.Equal(["inventory.write", "sales.write"], preview.RequiredBy["masters.read"]);
        Assert.Equal(["sales.write"], preview.RequiredBy["sales.read"]);
        // A permission that was chosen but that nothing requires has no entry.
        Assert.False(preview.RequiredBy.ContainsKey("sales.write"));
    }

    [Theory]
    [InlineData("sales.write sales.write", false)]   // asked twice
    [InlineData("tenant.people.manage", false)]      // protected
    [InlineData("sales.write", true)]                // a catalogue whose chain leads back to its start
    public void APreviewThatCannotBeVerifiedIsNull(string requested, bool cycle)
    {
        // sales.read and sales.write require each other, so the chain never ends and the preview
        // returns null.
        var catalog = cycle
            ? Catalog() with { Permissions = [Permission("sales.read", "sales.write"), Permission("sales.write", "sales.read")] }
            : Catalog();

        Assert.Null(RoleCatalogRules.PreviewDependencies(catalog, requested.Split(' ')));
    }

    [Fact]
    public void AChoosablePermissionWithoutItsRequiredListLeavesTheCatalogueUnverified() =>
        Assert.False(RoleCatalogRules.CanPreviewDependencies(Catalog(new PermissionDefinition("purchase.read", "Read", "purchase", "", true))));

    [Theory]
    [InlineData("Dispatch", "", "sales.write", null)]
    [InlineData("Dispatch", "Line one\r\nLine two", "sales.write", null)]
    [InlineData("  ", "", "sales.write", "Enter a role name")]
    [InlineData("Dis\npatch", "", "sales.write", "Enter a role name")]
    [InlineData("Dispatch", "Tab\there", "sales.write", "Keep the description")]
    [InlineData("Dispatch", "", "", "Choose at least one permission")]
    [InlineData("Dispatch", "", "sales.write tenant.people.manage", "This selection includes")]
    public void ADraftRoleIsCheckedBeforeItIsSent(string name, string description, string permissions, string? problem)
    {
        var result = RoleCatalogRules.ValidateDraft(Catalog(), name, description,
            permissions.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // Only the start of the problem is checked. Line breaks are allowed in a description but
        // not in a name, and a tab is refused.
        if (problem is null) Assert.Null(result);
        else Assert.StartsWith(problem, result);
    }

    [Fact]
    public void ACatalogueWithARepeatedRoleKeyIsNotUsed() =>
        Assert.False(RoleCatalogRules.IsUsable(Catalog() with { Roles = [Role("custom-a"), Role("custom-a")] }));

    [Fact]
    public void APersonIsOfferedActiveRolesAndKeepsEveryRoleTheyHold()
    {
        // tenant-admin, tenant-member and the non-assignable custom-hidden are not offered. Roles
        // the person holds stay selected even when archived or unknown.
        var choices = RoleCatalogRules.AssignmentChoices(Catalog(), ["tenant-admin", "custom-old", "ghost-role"]);

        Assert.Equal(["sales-officer", "custom-old", "ghost-role"], choices.Select(choice => choice.Key));
        // The title comes from the plain words for a built-in role ("Sells"), not from the
        // catalogue's name for it.
        Assert.Equal(new RoleAssignmentChoice("sales-officer", "Sells", "Does sales-officer", false, false, true), choices[0]);
        Assert.True(choices[1] is { Selected: true, IsArchived: true, IsKnown: true });
        Assert.True(choices[2] is { Title: "ghost-role (unavailable)", Selected: true, IsKnown: false });
    }

    [Fact]
    public void WithoutACatalogueTheBuiltInJobRolesAreOffered()
    {
        // With no catalogue, the built-in list is offered, and a held role from that list stays
        // selected.
        var choices = RoleCatalogRules.AssignmentChoices(null, ["ledger-poster"]);

        Assert.Equal(PeopleWords.AssignableRoles.Select(role => role.Key), choices.Select(choice => choice.Key));
        Assert.Equal(["ledger-poster"], choices.Where(choice => choice.Selected).Select(choice => choice.Key));
    }

    [Theory]
    [InlineData("tenant-admin", "Company administrator")]
    [InlineData("finance-close", "Closes the books")]
    [InlineData("custom-dispatch", "custom-dispatch")]
    public void ARoleIsShownByItsPlainTitle(string key, string title) => Assert.Equal(title, PeopleWords.RoleTitle(key));

    [Theory]
    [InlineData("people_last_administrator", "The company must keep at least one administrator.")]
    [InlineData("unreachable", "Dalvodor could not confirm the change.")]
    [InlineData("People_Last_Administrator", "The change was not made.")]
    public void AFailureCodeBecomesItsSentence(string code, string start) => Assert.StartsWith(start, PeopleWords.Describe(code));
}
