using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dalvodor.Windows.ClientGate.Domain.Cache;

/// <summary>
/// The reference cache the program uses: one file per key in a folder of the tenant's own under
/// the current user's local profile, encrypted for that user with Windows data protection. An
/// entry that cannot be read counts as not held.
/// </summary>
public sealed class ProtectedReferenceCache(string folder) : IReferenceCache
{
    public static ProtectedReferenceCache ForCurrentUser(Guid tenantId) =>
        new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalvodor", "ClientGate", "cache", tenantId.ToString("D")));

    public CachedList<T> Read<T>(string key)
    {
        try
        {
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(FileFor(key)), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<CachedList<T>>(clear, CellClient.Json)!;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null!;
        }
    }

    public void Write<T>(string key, IReadOnlyList<T> items, DateTimeOffset readAt)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(FileFor(key), ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(new CachedList<T>(items, readAt), CellClient.Json),
            null, DataProtectionScope.CurrentUser));
    }

    public void Forget(string prefix)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.GetFiles(folder, Uri.EscapeDataString(prefix) + "*"))
            File.Delete(file);
    }

    public void Clear()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    // The escaped key is the file name, so a prefix of the key is a prefix of the name.
    private string FileFor(string key) => Path.Combine(folder, Uri.EscapeDataString(key));
}
