using System.IO;

namespace Dalvodor.Windows.ClientGate.Domain.Ledger;

/// <summary>
/// Remembers, per tenant, the company this person last chose, in their own profile on this PC, so
/// the next sign-in opens on it without asking. A missing or unreadable file means no choice was
/// remembered; nothing here is authoritative.
/// </summary>
public static class LedgerPreferences
{
    public static Guid? PreferredEntity(Guid tenantId)
    {
        try
        {
            return Guid.TryParse(File.ReadAllText(PathFor(tenantId)), out var entity) ? entity : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void Remember(Guid tenantId, Guid legalEntityId)
    {
        try
        {
            var path = PathFor(tenantId);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, legalEntityId.ToString("D"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Losing this costs one more question at the next sign-in.
        }
    }

    private static string PathFor(Guid tenantId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dalvodor", "ClientGate", "companies", tenantId.ToString("D") + ".chosen");
}
