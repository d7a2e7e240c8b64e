namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>
/// Where a platform administrator's session is filed: its own issuer, client and tenant, apart
/// from the staff session filed under the issuer alone.
/// </summary>
public sealed record SessionScope(Uri Issuer, string ClientId, Guid TenantId);

/// <summary>The one thing kept between runs: a refresh token and the subject it belongs to.</summary>
public sealed record StoredSession(string RefreshToken, string Subject);

/// <summary>
/// Keeps the stored session of each issuer or scope. <see cref="LockAsync"/> leases the store so
/// that two holders never spend the same rotating refresh token at once.
/// </summary>
public interface ISessionStore
{
    StoredSession? Load(Uri issuer);

    StoredSession? Load(SessionScope scope);

    void Save(Uri issuer, StoredSession session);

    void Save(SessionScope scope, StoredSession session);

    void Clear(Uri issuer);

    void Clear(SessionScope scope);

    /// <summary>Waits for the lease; disposing the result releases it.</summary>
    Task<IDisposable> LockAsync(CancellationToken cancellationToken);
}
