using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>
/// A platform super-admin grant for one tenant, resolved by the Identity Service load path:
/// this document carries the tenant's placement authority together with the
/// super-admin grant of the presented identity. The platform-wide directory is never
/// materialised in the client. A super-admin grant has no MembershipRevision: a platform
/// grant is no organisation relationship. No token is ever serialised.
/// </summary>
public sealed record PlatformTenantContext(
    long DirectoryEpoch,
    Guid TenantId,
    string TenantKey,
    long PlacementEpoch,
    string CellId,
    string DatabaseName,
    string ActorSubject,
    string Role,
    long? MembershipRevision,
    IReadOnlyList<string> Permissions,
    string AccessKind,
    Guid AccessId)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Parse the Identity Service response. Null unless the document is a platform
    /// super-admin grant without duplicate fields and with a null membership revision, is
    /// well formed, resolved to the tenant that was asked for (the service must not fall back
    /// to another tenant), names the presented identity exactly in its signed
    /// workforce format (<c>workforce:oidc-sha256:</c> plus 64 lowercase hex characters —
    /// any other binding loses the actor when the tenant's memberships are rebound),
    /// and carries its evidence: a non-empty permission set and the tenant's reference data
    /// (key, cell, database, placement epoch and directory epoch). Every defect makes the
    /// gate refuse the tenant.
    /// </summary>
    public static PlatformTenantContext? Parse(string json, Guid expectedTenantId)
    {
        ArgumentNullException.ThrowIfNull(json);

        try
        {
            using var document = JsonDocument.Parse(json);
            var contract = document.RootElement;
            // Names are compared ignoring case because the Web options bind properties
            // case-insensitively. "tenantId" and "TenantId" would both feed one property while the
            // raw checks below read only one of them. The revision must be present and explicitly
            // null; an absent one is refused too.
            if (contract.ValueKind != JsonValueKind.Object
                || contract.EnumerateObject().Select(property => property.Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count()
                    != contract.EnumerateObject().Count()
                || !contract.TryGetProperty("membershipRevision", out var membershipRevision)
                || membershipRevision.ValueKind != JsonValueKind.Null)
            {
                return null;
            }

            // Missing properties deserialise to null, zero or Guid.Empty, which the checks below
            // refuse.
            var context = JsonSerializer.Deserialize<PlatformTenantContext>(contract, Options);
            const string WorkforcePrefix = "workforce:oidc-sha256:";
            // The empty-Guid tests run before GetProperty, so a missing tenantId or accessId is
            // refused before the lookup. The raw strings must equal the lowercase hyphenated "D"
            // form, which refuses other spellings of the same Guid. The actor is 22 prefix
            // characters plus 64 lowercase hex, 86 in all.
            if (context is null
                || context.AccessKind != "platform-super-admin"
                || context.Role != "super-admin"
                || context.Permissions is null
                || context.ActorSubject is null
                || context.TenantId == Guid.Empty
                || context.TenantId != expectedTenantId
                || context.AccessId == Guid.Empty
                || contract.GetProperty("tenantId").GetString() != context.TenantId.ToString("D")
                || contract.GetProperty("accessId").GetString() != context.AccessId.ToString("D")
                || !TenantContext.IsHashedSubject(context.ActorSubject, WorkforcePrefix)
                || context.Permissions.Count == 0
                || !context.Permissions.All(permission => !string.IsNullOrWhiteSpace(permission))
                || string.IsNullOrWhiteSpace(context.TenantKey)
                || string.IsNullOrWhiteSpace(context.CellId)
                || string.IsNullOrWhiteSpace(context.DatabaseName)
                || context.DirectoryEpoch <= 0
                || context.PlacementEpoch <= 0)
            {
                return null;
            }

            return context;
        }
        catch (Exception exception)
            when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Show the actor this tenant's memberships are bound to, next to who is signed in, for
    /// a minimal two-tenant look-around. The role is always super-admin and the Access
    /// Service audits the super-admin grant itself. Display only, never an
    /// authorisation input — the cells decide.
    /// </summary>
    public Principal ToPrincipal(
        ITenantConnection tenant, string signedInAs, string authenticationMethods)
    {
        ArgumentNullException.ThrowIfNull(tenant);
        ArgumentException.ThrowIfNullOrWhiteSpace(signedInAs);
        ArgumentNullException.ThrowIfNull(authenticationMethods);
        // The role set is fixed instead of taken from Role, which Parse only lets through as
        // super-admin. Duplicate permissions collapse in the ordinal set.
        return new Principal(
            ActorSubject,
            signedInAs,
            tenant.DisplayName,
            tenant.LegalName,
            new HashSet<string>(["super-admin"], StringComparer.Ordinal),
            Permissions.ToHashSet(StringComparer.Ordinal),
            new HashSet<string>(StringComparer.Ordinal),
            authenticationMethods);
    }
}
