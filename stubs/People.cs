// Stand-in for the cell's people and roles: the company's members (starting with the signed-in
// administrator), their roles, the built-in role catalogue the program knows, custom roles, and
// administrator changes, which wait for a second person to confirm them.
namespace Stubs;

public sealed class Person
{
    public string Subject { get; init; } = "";
    public string? DisplayName { get; init; }
    public string? PhoneE164 { get; init; }
    public bool IsMember { get; set; } = true;
    public List<string> Roles { get; set; } = [];
    public string? AddedBy { get; init; }
    public DateTimeOffset? AddedAt { get; init; } = Cell.Now;
    public string? LastEventKind { get; set; } = "added";
    public DateTimeOffset? LastEventAt { get; set; } = Cell.Now;
    public Request? PendingRequest { get; set; }
}

public sealed record Request(Guid RequestId, string Action, string ProposedBy, DateTimeOffset ExpiresAt);

public sealed class Role
{
    public string Key { get; init; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsBuiltIn { get; init; }
    public bool IsAssignable { get; init; } = true;
    public bool IsActive { get; set; } = true;
    public long Revision { get; set; } = 1;
    public List<string> Permissions { get; set; } = [];
}

public static class People
{
    const string Admin = "tenant-admin";
    static readonly List<Person> Members = [];
    static readonly List<Role> Roles = new (string Key, string Permissions)[]
    {
        ("bom-approver", "manufacturing.bom.approve manufacturing.bom.read masters.read"),
        ("bom-editor", "manufacturing.bom.read manufacturing.bom.write masters.read"),
        ("finance-close", "ledger.masters.write ledger.period.close ledger.read masters.read"),
        ("ledger-approver", "ledger.approve ledger.read masters.read"),
        ("ledger-poster", "ledger.post ledger.read ledger.settle masters.read"),
        ("masters-editor", "masters.read masters.write"),
        ("purchase-officer", "inventory.read inventory.write masters.read purchase.read purchase.write"),
        ("sales-officer", "inventory.read inventory.write masters.read sales.read sales.write"),
        ("stores-operator", "inventory.read inventory.write masters.read"),
        ("stores-supervisor", "inventory.adjust inventory.read inventory.write masters.read"),
        (Admin, string.Join(' ', Context.AdminPermissions)),
        ("tenant-member", "tenant.context.read"),
    }.Select(role => new Role
    {
        Key = role.Key, Name = Words(role.Key), IsBuiltIn = true, IsAssignable = role.Key is not (Admin or "tenant-member"),
        Permissions = [.. role.Permissions.Split(' ')],
    }).ToList();

    static string Words(string key) => char.ToUpperInvariant(key[0]) + key[1..].Replace('-', ' ').Replace('.', ' ');
    static bool Assignable(string permission) => !permission.StartsWith("tenant.", StringComparison.Ordinal);
    static Person? Member(string personId) => Members.FirstOrDefault(person => person.Subject.EndsWith(":" + personId, StringComparison.Ordinal));
    static object Changed(Person person, Guid? requestId = null) => new { person.Subject, replay = false, requestId };

    public static string NameOf(string subject) => Members.FirstOrDefault(person => person.Subject == subject)?.DisplayName ?? subject;

    static string? Phone(string text)
    {
        var digits = new string(text.Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 10 ? "+91" + digits : digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal) ? "+" + digits : null;
    }

    static List<string> Assigned(List<string>? roles)
    {
        Cell.Check((roles ??= []).All(role => Roles.Any(known => known.Key == role && known.IsAssignable && known.IsActive)), "people_roles_invalid");
        return roles;
    }

    public static void Map(WebApplication app)
    {
        var config = app.Configuration;
        Members.Add(new Person
        {
            Subject = Cell.ActorOf(config["Identity:Subject"]!), DisplayName = config["Identity:Name"], PhoneE164 = config["Identity:Phone"], Roles = [Admin],
        });
        var people = app.MapGroup("/api/v1/people");
        people.MapGet("/roles", () => new
        {
            roles = Roles,
            permissions = Context.AdminPermissions.Select(key => new
            {
                key, name = Words(key), feature = key.Split('.')[0], description = Words(key), assignableToCustomRole = Assignable(key),
                requiredPermissions = Array.Empty<string>(),
            }),
        });
        people.MapPost("/roles", (RoleBody body) =>
        {
            Cell.Check(!string.IsNullOrWhiteSpace(body.Key) && !string.IsNullOrWhiteSpace(body.Name) && body.Permissions is { Count: > 0 }
                && body.Permissions.All(permission => Context.AdminPermissions.Contains(permission) && Assignable(permission)), "roles_argument_invalid");
            Cell.Check(!Roles.Any(role => role.Key == body.Key || role.Name.Equals(body.Name!.Trim(), StringComparison.OrdinalIgnoreCase)), "roles_name_taken", 409);
            var created = new Role { Key = body.Key!, Name = body.Name!.Trim(), Description = body.Description ?? "", Permissions = body.Permissions! };
            Roles.Add(created);
            return created;
        });
        people.MapPut("/roles/{key}", (string key, RoleBody body) => Revise(key, body.ExpectedRevision, role =>
        {
            Cell.Check(!string.IsNullOrWhiteSpace(body.Name) && body.Permissions is { Count: > 0 } && body.Permissions.All(Assignable), "roles_argument_invalid");
            (role.Name, role.Description, role.Permissions) = (body.Name!.Trim(), body.Description ?? "", body.Permissions!);
        }));
        people.MapPost("/roles/{key}/archive", (string key, RoleBody body) => Revise(key, body.ExpectedRevision, role =>
        {
            Cell.Check(!Members.Any(person => person.IsMember && person.Roles.Contains(key)), "roles_in_use", 409);
            role.IsActive = false;
        }));

        people.MapGet("", () => Members);
        people.MapPost("", (PersonBody body) =>
        {
            Cell.Check(!string.IsNullOrWhiteSpace(body.Name), "people_name_invalid");
            var phone = Cell.Need(Phone(body.Phone ?? ""), "people_phone_invalid", 422);
            var subject = Cell.ActorOf("phone:" + phone);
            Cell.Check(Members.FirstOrDefault(person => person.Subject == subject) is not { IsMember: true }, "people_already_member", 409);
            Members.RemoveAll(person => person.Subject == subject);
            var added = new Person { Subject = subject, DisplayName = body.Name!.Trim(), PhoneE164 = phone, Roles = Assigned(body.Roles), AddedBy = Cell.Actor };
            Members.Add(added);
            return Changed(added);
        });
        people.MapPut("/{personId}/roles", (string personId, PersonBody body) => Change(personId, person =>
            (person.Roles, person.LastEventKind) = ([.. person.Roles.Where(role => role == Admin), .. Assigned(body.Roles)], "roles_changed")));
        people.MapPost("/{personId}/remove", (string personId, PersonBody body) => Change(personId, person =>
        {
            Cell.Check(!string.IsNullOrWhiteSpace(body.Reason), "people_reason_required");
            Cell.Check(!person.Roles.Contains(Admin), "people_administrator_needs_second_person", 409);
            (person.IsMember, person.Roles, person.LastEventKind) = (false, [], "removed");
        }));
        people.MapPost("/first-administrator", () => Cell.Check(false, "people_administrator_exists", 409));
        people.MapPost("/{personId}/administrator-requests", (HttpRequest request, string personId, PersonBody body) => Change(personId, person =>
        {
            Cell.Check(!string.IsNullOrWhiteSpace(body.Reason), "people_reason_required");
            Cell.Check(person.PendingRequest is null, "people_administrator_change_pending", 409);
            Cell.Check(body.Action == "appoint" != person.Roles.Contains(Admin), "people_administrator_change_moot", 409);
            Cell.Check(body.Action == "appoint" || Members.Count(member => member.IsMember && member.Roles.Contains(Admin)) > 1, "people_last_administrator", 409);
            person.PendingRequest = new Request(Purchases.Key(request), body.Action ?? "appoint", Cell.Actor, Cell.Now.AddDays(7));
        }, Purchases.Key(request)));
        people.MapPost("/administrator-requests/{id:guid}/confirm", (Guid id) =>
        {
            // A second person must confirm; the one signed-in person proposed every request, so none is confirmed here.
            Cell.Check(Members.Any(person => person.PendingRequest?.RequestId == id), "people_administrator_request_unknown", 404);
            Cell.Check(false, "people_second_person_required", 409);
        });
        people.MapPost("/administrator-requests/{id:guid}/withdraw", (Guid id) =>
        {
            var person = Cell.Need(Members.FirstOrDefault(person => person.PendingRequest?.RequestId == id), "people_administrator_request_unknown");
            person.PendingRequest = null;
            return Changed(person, id);
        });
    }

    static object Change(string personId, Action<Person> change, Guid? requestId = null)
    {
        var person = Cell.Need(Member(personId), "people_not_member");
        Cell.Check(person.IsMember, "people_not_member", 404);
        Cell.Check(person.Subject != Cell.Actor, "people_self_change", 409);
        change(person);
        person.LastEventAt = Cell.Now;
        return Changed(person, requestId);
    }

    static Role Revise(string key, long expected, Action<Role> change)
    {
        var role = Cell.Need(Roles.FirstOrDefault(role => role.Key == key), "roles_missing");
        Cell.Check(!role.IsBuiltIn, "roles_fixed", 409);
        Cell.Check(role.IsActive, "roles_archived", 409);
        Cell.Check(role.Revision == expected, "roles_revision_conflict", 409);
        change(role);
        role.Revision++;
        return role;
    }

    sealed record RoleBody(string? Key, string? Name, string? Description, List<string>? Permissions, long ExpectedRevision);
    sealed record PersonBody(string? Name, string? Phone, List<string>? Roles, string? Reason, string? Action);
}
