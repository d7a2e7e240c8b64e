using System.Net.Http;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

public sealed partial class HttpAccessSource
{
    /// <summary>
    /// Renews the session with the refresh token, trying again after each of
    /// <see cref="RenewalRetryDelays"/> while the identity service cannot be reached. Null when
    /// the token is no longer accepted; the last transport failure is thrown once the retries are
    /// spent. A locked session is never retried.
    /// </summary>
    private async Task<TokenSet?> RenewWithRetriesAsync(string refreshToken, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await oidc.RefreshAsync(refreshToken, cancellationToken);
            }
            catch (HttpRequestException e) when (e is not SessionLockedException && attempt < RenewalRetryDelays.Count)
            {
                await Task.Delay(RenewalRetryDelays[attempt], cancellationToken);
            }
        }
    }
}
