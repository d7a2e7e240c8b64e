using System.Collections.Generic;
using System.Linq;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>The authenticated identity as the product gateway reports it.</summary>
/// <remarks>
/// <para>
/// This is the session, not the user record. It carries the roles, permissions and enabled flags
/// already resolved and the tenant and legal entity already forced - by the gateway. Nothing the
/// client holds can widen what these sets contain, so nothing here is a security control: it is a
/// convenience for the interface to decide what to show. The server is the control.
/// </para>
/// <para>
/// It is a record so that two reads of the same session compare equal.
/// </para>
/// </remarks>
/// <param name="SubjectId">The external subject identifier from the verified token.</param>
/// <param name="DisplayName">The name shown for the signed-in user.</param>
/// <param name="TenantName">The tenant this process is bound to.</param>
/// <param name="LegalEntity">The legal entity this process is bound to.</param>
/// <param name="Roles">The roles resolved for this user.</param>
/// <param name="Permissions">The permissions resolved for this user. The client only reads them.</param>
/// <param name="EnabledFlags">Feature switches resolved on for this user.</param>
/// <param name="AuthenticationMethods">The methods used at sign-in.</param>
public sealed record Principal(
    string SubjectId,
    string DisplayName,
    string TenantName,
    string LegalEntity,
    IReadOnlySet<string> Roles,
    IReadOnlySet<string> Permissions,
    IReadOnlySet<string> EnabledFlags,
    string AuthenticationMethods)
{
    /// <summary>True when the gateway resolved this permission.</summary>
    public bool Can(string permission) => Permissions.Contains(permission);

    /// <summary>True when this feature flag resolved on.</summary>
    public bool Has(string flag) => EnabledFlags.Contains(flag);

    /// <summary>True for a named role.</summary>
    public bool Is(string role) => Roles.Contains(role);

    /// <summary>The state before anyone has signed in. Not a valid session - a sentinel so the chrome has something to render while the login view is up.</summary>
    public static Principal SignedOut(string tenantName, string legalEntity) =>
        new("—", "Not signed in", tenantName, legalEntity,
            System.Array.Empty<string>().ToHashSet(StringComparer.Ordinal),
            System.Array.Empty<string>().ToHashSet(StringComparer.Ordinal),
            System.Array.Empty<string>().ToHashSet(StringComparer.Ordinal),
            "—");
}
