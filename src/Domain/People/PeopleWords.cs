/*
 * Holds the permission and role records plus static rules that decide whether a fetched role
 * catalogue can be relied on. Later checks call IsUsable first, so they can dereference the
 * catalogue with the null-forgiving operator. PreviewDependencies expands a requested permission
 * set through RequiredPermissions. AssignmentChoices turns a catalogue and a person's held role
 * keys into selectable rows. ValidateDraft runs its checks in a fixed order and returns the first
 * failure message, or null when the draft passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Dalvodor.Windows.ClientGate.Domain.Access;

namespace Dalvodor.Windows.ClientGate.Domain.People;

public sealed record PermissionDefinition(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("feature")] string Feature,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("assignableToCustomRole")] bool AssignableToCustomRole,
    [property: JsonPropertyName("requiredPermissions")] IReadOnlyList<string>? RequiredPermissions = null);

public sealed record PermissionDependencyPreview(
    IReadOnlyList<string> EffectivePermissions,
    IReadOnlyDictionary<string, IReadOnlyList<string>> RequiredBy);

public sealed record RoleAssignmentChoice(
    string Key,
    string Title,
    string Detail,
    bool Selected,
    bool IsArchived,
    bool IsKnown);

public static class RoleCatalogRules
{
    /// <summary>
    /// False for a null catalogue, a null entry, an empty key or name, a null role permission list,
    /// or two roles or two permissions sharing a key under ordinal comparison.
    /// </summary>
    public static bool IsUsable(RoleCatalog? catalog) => catalog is not null
        && catalog.Roles is not null
        && catalog.Permissions is not null
        && catalog.Roles.All(role => role is not null && role.Key is { Length: > 0 } && role.Name is { Length: > 0 } && role.Permissions is not null)
        && catalog.Permissions.All(permission => permission is not null && permission.Key is { Length: > 0 } && permission.Name is { Length: > 0 })
        && catalog.Roles.Select(role => role.Key).Distinct(StringComparer.Ordinal).Count() == catalog.Roles.Count
        && catalog.Permissions.Select(permission => permission.Key).Distinct(StringComparer.Ordinal).Count() == catalog.Permissions.Count;

    /// <summary>
    /// A permission is choosable only if it is assignable, appears in TenantPermissions.Enforced by
    /// exact ordinal match, and is neither of the two excluded keys.
    /// </summary>
    public static bool CanChoose(PermissionDefinition permission) => permission.AssignableToCustomRole
        && TenantPermissions.Enforced.Contains(permission.Key, StringComparer.Ordinal)
        && permission.Key is not "tenant.people.manage" and not "tenant.context.read";

    public static bool CanPreviewDependencies(RoleCatalog? catalog)
    {
        if (!IsUsable(catalog)) return false;
        var choices = catalog!.Permissions.Where(CanChoose).ToDictionary(p => p.Key, StringComparer.Ordinal);
        // Every choosable permission needs a non-null RequiredPermissions list, which may be
        // empty, with no duplicates and no self-reference, naming only choosable keys. This lets
        // PreviewDependencies index choices and use the null-forgiving operator without failing.
        return choices.Values.All(permission => permission.RequiredPermissions is { } required
            && required.Distinct(StringComparer.Ordinal).Count() == required.Count
            && required.All(key => key != permission.Key && choices.ContainsKey(key)));
    }
    public static PermissionDependencyPreview? PreviewDependencies(RoleCatalog? catalog, IReadOnlyList<string> requested)
    {
        if (!CanPreviewDependencies(catalog)) return null;
        var choices = catalog!.Permissions.Where(CanChoose).ToDictionary(p => p.Key, StringComparer.Ordinal);
        // Duplicate or unchoosable requested keys return null instead of a partial preview. An
        // empty request yields empty lists.
        if (requested.Distinct(StringComparer.Ordinal).Count() != requested.Count || requested.Any(key => !choices.ContainsKey(key))) return null;
        var effective = new HashSet<string>(requested, StringComparer.Ordinal);
        var required = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Each requested key starts its own depth-first walk, and seen stops revisits within that
        // walk. If a walk returns to its start it is a cycle, and there is no preview. For
        // example, with A requiring B and B requiring A, the walk from A pushes B, then finds A as
        // B's dependency and returns null.
        foreach (var start in requested)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var pending = new Stack<string>([start]);
            while (pending.TryPop(out var current)) if (seen.Add(current))
                foreach (var dependency in choices[current].RequiredPermissions!)
                {
                    if (dependency == start) return null;
                    effective.Add(dependency);
                    // Each dependency is credited to the requested key whose walk reached it, not
                    // to its direct parent. For example, with requested [A], A requiring B and B
                    // requiring C, effective is {A,B,C} and RequiredBy is B:[A], C:[A].
                    if (!required.TryGetValue(dependency, out var callers)) required.Add(dependency, callers = new HashSet<string>(StringComparer.Ordinal));
                    callers.Add(start);
                    pending.Push(dependency);
                }
        }
        var orderedPermissions = new List<string>();
        // Ordinal sorting makes the output independent of hash-set order.
        orderedPermissions.AddRange(effective.Order(StringComparer.Ordinal));
        return new(orderedPermissions.AsReadOnly(), required.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<string>)pair.Value.Order(StringComparer.Ordinal).ToList().AsReadOnly(),
            StringComparer.Ordinal));
    }

    /// <summary>
    /// Built-in roles take a fixed title, and custom roles show their stored Name.
    /// </summary>
    public static string Title(RoleDefinition role) => role.IsBuiltIn
        ? role.Key switch { "tenant-member" => "Company member", _ => PeopleWords.RoleTitle(role.Key) }
        : role.Name;

    public static IReadOnlyList<RoleAssignmentChoice> AssignmentChoices(
        RoleCatalog? catalog, IReadOnlyList<string> held)
    {
        // Without a catalogue, rows come from the fixed PeopleWords.AssignableRoles list. With
        // one, the two tenant roles are dropped. A role appears if it is active and assignable, or
        // if it is held, so that an archived assignment can still be unchecked.
        var choices = catalog is null
            ? PeopleWords.AssignableRoles.Select(choice => new RoleAssignmentChoice(
                choice.Key, choice.Title, choice.Detail,
                held.Contains(choice.Key, StringComparer.Ordinal), false, true)).ToList()
            : catalog.Roles.Where(role => role.Key is not "tenant-admin" and not "tenant-member"
                    && ((role.IsActive && role.IsAssignable)
                    || held.Contains(role.Key, StringComparer.Ordinal))).Select(role => new RoleAssignmentChoice(
                role.Key, Title(role), role.IsActive ? role.Description
                    : "Archived — grants no permissions. Uncheck only if you want to remove this assignment.",
                held.Contains(role.Key, StringComparer.Ordinal), !role.IsActive, true)).ToList();
        // Held keys that match no row get a checked row with IsKnown false, so an existing
        // assignment is never silently hidden.
        foreach (var key in held.Where(key => key is not "tenant-admin" and not "tenant-member"
                && !choices.Any(choice => choice.Key == key)))
            choices.Add(new RoleAssignmentChoice(key, key + " (unavailable)",
                "This assigned role is missing from the catalogue. Refresh before changing this person's roles.",
                true, false, false));
        return choices;
    }

    public static string? ValidateDraft(RoleCatalog? catalog, string name,
        string description, IReadOnlyList<string> permissions)
    {
        if (!IsUsable(catalog)) return "The role catalogue could not be verified. Close this window and refresh People.";
        // The 80-character limit applies to the trimmed name, but control characters, including
        // line breaks, are rejected anywhere in the raw name.
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 80 || name.Any(char.IsControl)) return "Enter a role name of up to 80 characters, without line breaks or control characters.";
        // The description is not trimmed. Tabs count as control characters and are rejected.
        if (description.Length > 500 || description.Any(value => char.IsControl(value) && value is not '\n' and not '\r')) return "Keep the description within 500 characters, without control characters other than line breaks.";
        if (permissions.Count == 0) return "Choose at least one permission for this role.";
        if (permissions.Count > 20) return "A custom role can contain up to 20 business permissions. Refresh the catalogue before saving.";
        var allowed = catalog!.Permissions.Where(CanChoose).Select(permission => permission.Key).ToHashSet(StringComparer.Ordinal);
        if (permissions.Distinct(StringComparer.Ordinal).Count() != permissions.Count || permissions.Any(key => !allowed.Contains(key))) return "This selection includes an unavailable or protected permission. Refresh the catalogue before saving.";
        // By this point the catalogue and keys are valid, so null here means the dependency data
        // fails the checks or forms a cycle.
        return PreviewDependencies(catalog, permissions) is null
            ? "The server's required viewing permissions could not be verified. Refresh or update the server before saving this role."
            : null;
    }
}
