using System.Text.Json;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>
/// A member's context for one tenant, as the cell's <c>api/v1/context</c> resolves it from the
/// tenant's own database: the placement (cell, database, epochs), the membership revision the
/// roles were read at, and the roles, permissions and feature flags the subject holds there. No
/// token is ever serialised.
/// </summary>
public sealed record TenantContext(
    long DirectoryEpoch,
    Guid TenantId,
    string TenantKey,
    long PlacementEpoch,
    string CellId,
    string DatabaseName,
    string ActorSubject,
    long MembershipRevision,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<string>? EnabledFlags)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Parse the cell's response. Null unless the document is one object without duplicate fields,
    /// names a tenant and the subject in the tenant format (<c>tenant:oidc-sha256:</c> plus 64
    /// lowercase hex characters), and carries its evidence: the roles and a non-empty permission
    /// set, the membership revision and the tenant's reference data. Whether it is the tenant that
    /// was asked for is the caller's check.
    /// </summary>
    public static TenantContext? Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);

        try
        {
            using var document = JsonDocument.Parse(json);
            var contract = document.RootElement;
            if (contract.ValueKind != JsonValueKind.Object
                || contract.EnumerateObject().Select(property => property.Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count()
                    != contract.EnumerateObject().Count())
            {
                return null;
            }

            var context = JsonSerializer.Deserialize<TenantContext>(contract, Options);
            const string TenantPrefix = "tenant:oidc-sha256:";
            if (context is null
                || context.TenantId == Guid.Empty
                || context.Roles is null
                || context.Permissions is null
                || !IsHashedSubject(context.ActorSubject, TenantPrefix)
                || context.Permissions.Count == 0
                || !context.Permissions.All(permission => !string.IsNullOrWhiteSpace(permission))
                || string.IsNullOrWhiteSpace(context.TenantKey)
                || string.IsNullOrWhiteSpace(context.CellId)
                || string.IsNullOrWhiteSpace(context.DatabaseName)
                || context.MembershipRevision <= 0
                || context.DirectoryEpoch <= 0
                || context.PlacementEpoch <= 0)
            {
                return null;
            }

            return context;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a subject is the prefix followed by 64 lowercase hex characters, the signed
    /// form both the tenant and the workforce subjects take.
    /// </summary>
    internal static bool IsHashedSubject(string? subject, string prefix) =>
        subject is not null
        && subject.StartsWith(prefix, StringComparison.Ordinal)
        && subject.Length == prefix.Length + 64
        && subject[prefix.Length..].All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The principal the window shows: the roles, permissions and flags the cell read for this
    /// subject. Display only; the cells decide.
    /// </summary>
    public Principal ToPrincipal(ITenantConnection tenant, string signedInAs, string authenticationMethods)
    {
        ArgumentNullException.ThrowIfNull(tenant);
        ArgumentException.ThrowIfNullOrWhiteSpace(signedInAs);
        ArgumentNullException.ThrowIfNull(authenticationMethods);
        return new Principal(
            ActorSubject,
            signedInAs,
            tenant.DisplayName,
            tenant.LegalName,
            Roles.ToHashSet(StringComparer.Ordinal),
            Permissions.ToHashSet(StringComparer.Ordinal),
            (EnabledFlags ?? []).ToHashSet(StringComparer.Ordinal),
            authenticationMethods);
    }
}
