using System.IO;
using System.Text.Json;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>
/// The production binding the program is installed for: the tenant, its names, the identity
/// service that signs people in, the cell that serves it and the access mode ("setup" while the
/// company is being set up, "operations" once its modules are released). The same binding signs
/// in either as staff or, on the administrator path, as a platform super-admin.
/// </summary>
public sealed record ProductionTenant(
    Guid TenantId,
    string TenantKey,
    string DisplayName,
    string LegalName,
    Uri Issuer,
    Uri Cell,
    string AccessMode,
    string Source,
    bool IsPlatformSuperAdmin = false) : ITenantConnection
{
    /// <summary>
    /// Throws unless every field is present, the access mode is known and both addresses are
    /// absolute https addresses, since the bearer and the refresh token travel to them.
    /// </summary>
    public void Validate()
    {
        if (TenantId == Guid.Empty)
            throw new ArgumentException("The production binding names no tenant.");
        if (string.IsNullOrWhiteSpace(TenantKey) || string.IsNullOrWhiteSpace(DisplayName) || string.IsNullOrWhiteSpace(LegalName))
            throw new ArgumentException("The production binding lacks the tenant's key or names.");
        if (AccessMode is not ("setup" or "operations"))
            throw new ArgumentException($"The access mode \"{AccessMode}\" is neither setup nor operations.");
        foreach (var (name, address) in new[] { ("issuer", Issuer), ("cell", Cell) })
        {
            if (address is null || !address.IsAbsoluteUri || address.Scheme != Uri.UriSchemeHttps)
                throw new ArgumentException($"The production {name} must be an absolute https address.");
        }
    }

    /// <summary>
    /// Reads the binding from the program's settings file (JSON: tenantId, tenantKey, displayName,
    /// legalName, issuer, cell, accessMode) and validates it. Throws when the file cannot be read,
    /// a field is missing or the binding is not valid.
    /// </summary>
    public static ProductionTenant Read(string path)
    {
        var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), CellClient.Json)
            ?? throw new InvalidDataException($"{path} holds no settings.");
        var tenant = new ProductionTenant(
            settings.TenantId ?? throw Missing(nameof(Settings.TenantId)),
            settings.TenantKey ?? throw Missing(nameof(Settings.TenantKey)),
            settings.DisplayName ?? throw Missing(nameof(Settings.DisplayName)),
            settings.LegalName ?? throw Missing(nameof(Settings.LegalName)),
            Address(settings.Issuer ?? throw Missing(nameof(Settings.Issuer))),
            Address(settings.Cell ?? throw Missing(nameof(Settings.Cell))),
            settings.AccessMode ?? throw Missing(nameof(Settings.AccessMode)),
            path);
        tenant.Validate();
        return tenant;

        InvalidDataException Missing(string field) => new($"{path} names no {char.ToLowerInvariant(field[0])}{field[1..]}.");
        static Uri Address(string text) => new(text, UriKind.RelativeOrAbsolute);
    }

    private sealed record Settings(Guid? TenantId, string? TenantKey, string? DisplayName, string? LegalName,
        string? Issuer, string? Cell, string? AccessMode);

    public ProductionTenant AsAdministrator() => this with { IsPlatformSuperAdmin = true };

    public ProductionTenant AsStaff() => this with { IsPlatformSuperAdmin = false };
}
