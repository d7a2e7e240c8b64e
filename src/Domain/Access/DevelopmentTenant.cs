/*
 * Finds, reads and checks a local development tenant descriptor written as dotenv-style lines.
 * Locate picks the file from an environment variable or by searching upward from the executable's
 * directory. Load reads that file, hands its lines to Parse, and then attaches a certificate path
 * when one exists on disk. Parse turns the lines into a record only when every required key is
 * valid and both addresses are loopback. A missing or invalid descriptor gives null, never a
 * default tenant.
 */
using System.IO;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>
///  A local development tenant descriptor, read from a dotenv file. Loaded
///  only when present and parseable: an absent descriptor means the Cell has no local
///  target, it never means a baked-in answer.
/// </summary>
public sealed record DevelopmentTenant(
    Guid TenantId,
    string TenantKey,
    string DisplayName,
    string LegalName,
    string DefaultSubject,
    Uri Issuer,
    Uri Cell,
    string? CaFile,
    string Source,
    string? Phone = null,
    string? OtpDirectory = null) : ITenantConnection
{
    /// <summary>The variable that overrides the discovered descriptor path.</summary>
    public const string FileVariable = "DALVODOR_DEV_TENANT_ENV";

    /// <summary>The variable that overrides the discovered local certificate path.</summary>
    public const string CaVariable = "DALVODOR_DEV_CA_FILE";

    /// <summary>LOCAL-ONLY: relative to a directory found by walking up from the executable.</summary>
    private const string RelativePath = ".local/host/dev-tenant.env";
    private const string RelativeCaPath = ".local/host/https/localhost.pem";

    /// <summary>
    /// An explicit override takes priority over discovery, and the search stops at the first
    /// directory that holds the relative descriptor path.
    /// </summary>
    public static DevelopmentTenant? Locate()
    {
        string? overridePath = Environment.GetEnvironmentVariable(FileVariable);
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            // An override that names a missing file returns null at once, without falling back to
            // the upward search.
            return File.Exists(overridePath) ? Load(overridePath) : null;
        }

        // Otherwise: LOCAL-ONLY discovery by walking up from the executable's directory.
        DirectoryInfo? directory = new(AppContext.BaseDirectory);
        // Checks at most ten directories, the base directory and up to nine ancestors, and stops
        // early at the filesystem root, where Parent is null.
        for (int depth = 0; directory is not null && depth < 10; directory = directory.Parent, depth++)
        {
            string candidate = Path.Combine(directory.FullName, RelativePath);
            if (File.Exists(candidate))
            {
                return Load(candidate);
            }
        }

        return null;
    }

    /// <summary>
    /// Throws on a blank path, and File.ReadAllLines throws if the file cannot be read; a file that
    /// fails Parse gives null. The path as given becomes the record's Source.
    /// </summary>
    public static DevelopmentTenant? Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        DevelopmentTenant? tenant = Parse(File.ReadAllLines(path), path);
        if (tenant is null)
        {
            return null;
        }

        string? caPath = Environment.GetEnvironmentVariable(CaVariable);
        if (string.IsNullOrWhiteSpace(caPath))
        {
            // A sensible fixture layout (host/... beside host/https/localhost.pem) — LOCAL-ONLY.
            string? descriptorDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
            // Climbs two levels above the descriptor's directory, so R/.local/host/dev-tenant.env
            // gives R, and the certificate is looked for at R/.local/host/https/localhost.pem.
            string? root = descriptorDirectory is null ? null : Path.GetDirectoryName(Path.GetDirectoryName(descriptorDirectory));
            caPath = root is null ? null : Path.Combine(root, RelativeCaPath);
        }

        // CaFile is set only if the chosen file exists, so even an explicit CA variable that names
        // a missing file leaves it null.
        return tenant with
        {
            CaFile = caPath is not null && File.Exists(caPath) ? caPath : null
        };
    }

    public static DevelopmentTenant? Parse(IEnumerable<string> lines, string source)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        // dotenv-style: later keys win, matching outer quotes are stripped, no $-expansion.
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        foreach (string line in lines)
        {
            // Blank lines and lines whose first non-space character is # are comments and are
            // skipped.
            string trimmed = line.TrimEnd('\r').Trim();
            if (trimmed.Length == 0 || trimmed[0] == '#')
            {
                continue;
            }

            int separator = trimmed.IndexOf('=', StringComparison.Ordinal);
            // Skips lines with no '=' and lines whose key would be empty, such as "=x".
            if (separator <= 0)
            {
                continue;
            }

            string key = trimmed[..separator].Trim(), value = trimmed[(separator + 1)..].Trim();
            // Strips only a matching pair of quotes: "abc" becomes abc, but 'abc" is kept as
            // written, and a lone " stays unchanged.
            if (value.Length >= 2 && value[0] is '\'' or '"' && value[^1] == value[0])
            {
                value = value[1..^1];
            }

            values[key] = value;
        }

        // The tenant id must be a non-empty hyphenated Guid (format D), the key and subject must
        // be non-blank, and the issuer and Cell must be absolute URIs; any failure gives null.
        if (!values.TryGetValue("DALVODOR_DEV_TENANT_ID", out string? tenantIdText) ||
            !Guid.TryParseExact(tenantIdText, "D", out Guid tenantId) || tenantId == Guid.Empty ||
            !values.TryGetValue("DALVODOR_DEV_TENANT_KEY", out string? tenantKey) ||
            string.IsNullOrWhiteSpace(tenantKey) ||
            !values.TryGetValue("DALVODOR_DEV_SUBJECT", out string? subject) ||
            string.IsNullOrWhiteSpace(subject) ||
            !values.TryGetValue("DALVODOR_DEV_TENANT_ISSUER", out string? issuerText) ||
            !Uri.TryCreate(issuerText, UriKind.Absolute, out Uri? issuer) ||
            !values.TryGetValue("DALVODOR_DEV_CELL_URL", out string? cellText) ||
            !Uri.TryCreate(cellText, UriKind.Absolute, out Uri? cell))
        {
            return null;
        }

        // LOCAL-ONLY: a non-loopback issuer or Cell is refused outright.
        if (!issuer.IsLoopback || !cell.IsLoopback)
        {
            return null;
        }

        // If the display and legal name keys are absent they default to the tenant key, though a
        // key set to an empty value stays empty. A blank phone or OTP directory becomes null, and
        // CaFile is left for Load to fill.
        return new DevelopmentTenant(
            tenantId,
            tenantKey,
            values.GetValueOrDefault("DALVODOR_DEV_TENANT_DISPLAY_NAME", tenantKey),
            values.GetValueOrDefault("DALVODOR_DEV_TENANT_LEGAL_NAME", tenantKey),
            subject,
            issuer,
            cell,
            null,
            source,
            values.TryGetValue("DALVODOR_DEV_PHONE", out string? phone) &&
                !string.IsNullOrWhiteSpace(phone)
                    ? phone
                    : null,
            values.TryGetValue("DALVODOR_DEV_OTP_DIRECTORY", out string? otpDirectory) &&
                !string.IsNullOrWhiteSpace(otpDirectory)
                    ? otpDirectory
                    : null);
    }
}
