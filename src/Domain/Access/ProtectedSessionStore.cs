using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>
/// The session store the program uses: one file per issuer or scope in the current user's local
/// profile, encrypted for that user with Windows data protection. A file that cannot be read or
/// decrypted counts as no stored session. The lease is an exclusively opened lock file, so it
/// holds across processes too.
/// </summary>
public sealed class ProtectedSessionStore(string folder) : ISessionStore
{
    private static readonly TimeSpan LeaseRetry = TimeSpan.FromMilliseconds(100);

    public static ProtectedSessionStore ForCurrentUser() =>
        new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalvodor", "ClientGate", "sessions"));

    public StoredSession? Load(Uri issuer) => Read(FileFor(issuer.AbsoluteUri));

    public StoredSession? Load(SessionScope scope) => Read(FileFor(Key(scope)));

    public void Save(Uri issuer, StoredSession session) => Write(FileFor(issuer.AbsoluteUri), session);

    public void Save(SessionScope scope, StoredSession session) => Write(FileFor(Key(scope)), session);

    public void Clear(Uri issuer) => Delete(FileFor(issuer.AbsoluteUri));

    public void Clear(SessionScope scope) => Delete(FileFor(Key(scope)));

    public async Task<IDisposable> LockAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);
        while (true)
        {
            try
            {
                return new FileStream(Path.Combine(folder, "session.lock"), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException)
            {
                // Another holder has the lease.
                await Task.Delay(LeaseRetry, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static string Key(SessionScope scope) =>
        $"{scope.Issuer.AbsoluteUri}|{scope.ClientId}|{scope.TenantId:D}";

    private string FileFor(string key) =>
        Path.Combine(folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".session");

    // File.Delete throws for a folder that was never made, which means nothing was stored.
    private static void Delete(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    private static StoredSession? Read(string path)
    {
        try
        {
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredSession>(clear);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    private void Write(string path, StoredSession session)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(path, ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(session), null, DataProtectionScope.CurrentUser));
    }
}
