using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

// Dalvodor's own OpenID Connect sign-in: authorization code with PKCE through the
// browser, the browser completing the password and the second-factor challenge
// itself. The client never sees the password and keeps nothing but the tokens.

/// <summary>One OpenID Connect sign-in, with Dalvodor's broker.</summary>
/// <remarks>
/// Two clients go through it, which is why the identifier and the tenant are parameters
/// rather than constants. The Windows client never names a tenant. The platform programs
/// client is pinned to the one fixed platform tenant and asks the identity service to
/// prove that tenant.
/// </remarks>
public sealed class OidcSignIn
{
    /// <summary>The Windows client's identifier in Dalvodor.Identity's realm.</summary>
    public const string WindowsClientId = "dalvodor-windows-client";

    /// <summary>The platform programs client's identifier in Dalvodor.Identity's platform tenant.</summary>
    public const string PlatformClientId = "dalvodor-platform-tenant-client";

    /// <summary>How long the operator has in the browser before the sign-in is abandoned.</summary>
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient issuer;
    private readonly string clientId;

    /// <summary>The tenant a pinned login is for, or none for the Windows client's any-tenant login.</summary>
    private readonly Guid? targetTenantId;
    private Endpoints? endpoints;

    /// <param name="issuer">The broker of the realm (or tenant) signed into; the back
    ///   of every path in the discovery document is checked against its authority.</param>
    /// <param name="clientId">The client signing in: <see cref="WindowsClientId"/> or
    ///   <see cref="PlatformClientId"/>.</param>
    /// <param name="targetTenantId">The tenant a pinned login is for, so the client says
    ///   which tenant proof it is asking for. None asks the Windows client's any-tenant
    ///   login, which the platform client must never use.</param>
    public OidcSignIn(HttpClient issuer, string clientId, Guid? targetTenantId = null)
    {
        ArgumentNullException.ThrowIfNull(issuer);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        // The platform client must name a tenant and every other client must name none. An empty
        // Guid is refused in either case, so a pinned login always carries a real tenant.
        if ((clientId == PlatformClientId) != targetTenantId.HasValue || targetTenantId == Guid.Empty)
            throw new ArgumentException(
                $"Only the platform tenant client requires a nonempty, fixed target tenant.",
                nameof(targetTenantId));

        this.issuer = issuer;
        this.clientId = clientId;
        this.targetTenantId = targetTenantId;
    }

    public static Task OpenSystemBrowser(Uri authorizationUrl, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorizationUrl);
        // Shell execution is what hands an https address to the default browser rather than trying
        // to run it as a program.
        ProcessStartInfo startInfo = new(authorizationUrl.AbsoluteUri) { UseShellExecute = true };
        using Process? process = Process.Start(startInfo);
        // The browser is launched without waiting for it, so the task has already completed.
        return Task.CompletedTask;
    }

    /// <summary>Runs one sign-in: the system browser opens, the operator signs in there,
    /// and the loopback callback comes back with an authorization code that is exchanged
    /// for tokens. One at a time; a sign-in not finished in time is cancelled.</summary>
    public Task<TokenSet?> SignInAsync(OpenBrowser openBrowser, CancellationToken cancellationToken) =>
        SignInAsync(openBrowser, acrValues: null, cancellationToken);

    /// <summary>Runs one sign-in at a step-up ACR: the sign-in re-verifies the password
    /// and the authenticator. The loopback and PKCE are the ordinary flow's; only the
    /// authorization request carries the step-up.</summary>
    public async Task<TokenSet?> SignInAsync(
        OpenBrowser openBrowser,
        string? acrValues,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(openBrowser);
        // Discovery comes first so that an untrusted or unreachable identity service fails before
        // any port is opened or any browser is launched.
        Endpoints endpoints = await DiscoverAsync(cancellationToken).ConfigureAwait(true);

        // Random bytes, base64url without padding (RFC 7636).
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The S256 challenge is the SHA-256 of the verifier's ASCII text, so the verifier sent at
        // the exchange must be this exact string. Thirty-two random bytes give a 43-character
        // verifier, inside RFC 7636's range of 43 to 128.
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The state trusted on return is this sign-in's and no other.
        string state = Base64Url(RandomNumberGenerator.GetBytes(16));
        // OpenID Connect's optional replay shield.
        string nonce = Base64Url(RandomNumberGenerator.GetBytes(16));

        // The loopback listener is ours alone and a new port each time (RFC 8252).
        using TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 let the operating system choose a free port, and the one it chose is read back
        // here.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The literal IPv4 address matches the IPv4 loopback the listener is bound to. The same
        // string must be sent again at the token exchange.
        string redirectUri = $"http://127.0.0.1:{port}/callback";

        UriBuilder authorization = new(endpoints.Authorization);
        List<string> parameters =
        [
            $"client_id={Uri.EscapeDataString(clientId)}",
            $"redirect_uri={Uri.EscapeDataString(redirectUri)}",
            "response_type=code",

            // The hosted login asks for the password and the code every time rather than
            // presuming the single sign-on session the browser already has.
            "prompt=login",
            $"scope={Uri.EscapeDataString("openid offline_access")}",
            $"code_challenge={challenge}",
            "code_challenge_method=S256",
            $"state={state}",
            $"nonce={nonce}",

            // The tenant a platform programs login means, and the only tenant it proves.
            targetTenantId is { } target ? $"dalvodor_tenant_id={target:D}" : string.Empty,
            acrValues is null ? string.Empty : $"acr_values={Uri.EscapeDataString(acrValues)}"
        ];
        // Optional parameters that were left out are empty strings, and dropping them avoids stray
        // '&' separators.
        authorization.Query = string.Join('&', parameters.Where(parameter => parameter.Length != 0));

        // The wait for the callback ends with the caller's cancellation or the timeout.
        using CancellationTokenSource waitForCallback =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // When this fires, only the accept is cancelled, and the sign-in then ends with that
        // cancellation.
        waitForCallback.CancelAfter(SignInTimeout);
        Task<string?> callback = AcceptCallbackAsync(listener, waitForCallback.Token);

        // The accept is already pending and the listener was started above, so a browser that
        // redirects at once still finds the port open. The browser is opened with the caller's
        // token only; the five-minute timeout bounds the wait for the callback, not the launch.
        await openBrowser(authorization.Uri, cancellationToken).ConfigureAwait(true);
        string? request = await callback.ConfigureAwait(true);
        Dictionary<string, string> query = ParseQuery(request);
        // State is checked before the error, so an error or code from a callback this sign-in did
        // not start is never acted on. A callback with no query, or no state in it, ends here as a
        // mismatch.
        if (!query.TryGetValue("state", out string? returnedState) ||
            !string.Equals(returnedState, state, StringComparison.Ordinal))
        {
            throw new OidcSignInException("state_mismatch", "The sign-in did not come back with the state it left with.");
        }
        if (query.TryGetValue("error", out string? error))
        {
            throw new OidcSignInException(error, query.GetValueOrDefault("error_description"));
        }
        if (!query.TryGetValue("code", out string? code) || code.Length == 0)
        {
            throw new OidcSignInException("no_code", "The sign-in came back without a code.");
        }

        // The exchange runs under the caller's token alone, so the callback timeout no longer
        // applies once a code has come back.
        TokenSet tokens = await ExchangeAsync(
            endpoints.Token,
            new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirectUri,
                ["client_id"] = clientId,
                ["code_verifier"] = verifier
            },
            cancellationToken).ConfigureAwait(true);
        // A null here means the token endpoint answered invalid_grant. For a code, that is a
        // failure and not an expired session.
        return tokens
            ?? throw new OidcSignInException("invalid_grant", "The code was not accepted.");
    }

    /// <summary>Exchanges a refresh token for a new pair; null when it is no longer valid.</summary>
    public async Task<TokenSet?> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);
        try
        {
            Endpoints endpoints = await DiscoverAsync(cancellationToken).ConfigureAwait(true);
            return await ExchangeAsync(
                endpoints.Token,
                new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = refreshToken,
                    ["client_id"] = clientId
                },
                cancellationToken).ConfigureAwait(true);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A timeout rather than the caller's cancellation is reported as a failed request.
            throw new HttpRequestException("The identity service did not answer in time.", exception);
        }
    }

    /// <summary>Lifts the lock a reverification puts on this session: the refresh token
    /// is presented again with the reverification action and, on the code step, the
    /// challenge and the code. A refused or pending step is reported as a
    /// <see cref="SessionLockedException"/>.</summary>
    public async Task<TokenSet?> ReverifyAsync(
        string refreshToken,
        string action,
        string? challengeId,
        string? code,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        Dictionary<string, string> form = new()
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = clientId,
            ["dalvodor_reverify"] = action
        };

        // Only the step the client is on: the code step names the challenge the broker's
        // first answer gave, together with the code.
        if (challengeId is not null)
            form["dalvodor_challenge_id"] = challengeId;
        if (code is not null)
            form["dalvodor_code"] = code;
        try
        {
            Endpoints endpoints = await DiscoverAsync(cancellationToken).ConfigureAwait(true);
            return await ExchangeAsync(endpoints.Token, form, cancellationToken).ConfigureAwait(true);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new HttpRequestException("The identity service did not answer in time.", exception);
        }
    }

    /// <summary>Tells the identity server the pair was thrown away.</summary>
    public async Task RevokeAsync(string refreshToken, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);
        Endpoints endpoints = await DiscoverAsync(cancellationToken).ConfigureAwait(true);
        // Without an advertised revocation endpoint, revocation does nothing and reports no error.
        if (endpoints.Revocation is null)
            return;

        using FormUrlEncodedContent content = new(new Dictionary<string, string>
        {
            ["token"] = refreshToken,
            ["token_type_hint"] = "refresh_token",
            ["client_id"] = clientId
        });
        using HttpResponseMessage response = await issuer.PostAsync(new Uri(endpoints.Revocation), content, cancellationToken)
            .ConfigureAwait(true);
        // Revocation of an unknown or spent token still answers success (RFC 7009), so
        // the answer is not inspected.
    }

    private async Task<Endpoints> DiscoverAsync(CancellationToken cancellationToken)
    {
        // The first successful discovery is kept for the life of this instance. A failed one
        // stores nothing and is tried again on the next call.
        if (endpoints is not null)
            return endpoints;

        string body = await issuer.GetStringAsync(
            new Uri(".well-known/openid-configuration", UriKind.Relative),
            cancellationToken).ConfigureAwait(true);
        using JsonDocument document = JsonDocument.Parse(body);
        JsonElement root = document.RootElement;
        // The relative discovery path resolves against this base address, and its authority and
        // path are the trust anchor for every endpoint.
        Uri expected = issuer.BaseAddress
            ?? throw new OidcSignInException("invalid_discovery", "No identity service is configured.");
        if (!root.TryGetProperty("issuer", out JsonElement advertised) ||
            advertised.ValueKind != JsonValueKind.String ||
            !string.Equals(advertised.GetString()?.TrimEnd('/'), expected.AbsoluteUri.TrimEnd('/'), StringComparison.Ordinal))
        {
            throw new OidcSignInException("invalid_discovery", "The identity service returned a different issuer.");
        }

        // Every endpoint is followed only on the trusted side of the connection: the
        // one the client was configured to call, and under its own path.
        Endpoints read = new(
            TrustedEndpoint(root, "authorization_endpoint", expected),
            TrustedEndpoint(root, "token_endpoint", expected),
            root.TryGetProperty("revocation_endpoint", out _)
                ? TrustedEndpoint(root, "revocation_endpoint", expected)
                : null);
        endpoints = read;
        return read;
    }

    private static string TrustedEndpoint(JsonElement document, string name, Uri expected)
    {
        if (!document.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind != JsonValueKind.String ||
            !Uri.TryCreate(value.GetString(), UriKind.Absolute, out Uri? endpoint) ||
            endpoint.Scheme != Uri.UriSchemeHttps ||
            endpoint.Authority != expected.Authority ||
            endpoint.UserInfo.Length != 0 ||
            endpoint.Query.Length != 0 ||
            endpoint.Fragment.Length != 0 ||
            !endpoint.AbsolutePath.StartsWith(expected.AbsolutePath.TrimEnd('/') + "/", StringComparison.Ordinal))
        {
            throw new OidcSignInException("invalid_discovery", "The identity service returned an untrusted endpoint.");
        }
        return endpoint.AbsoluteUri;
    }

    private async Task<TokenSet?> ExchangeAsync(
        string tokenEndpoint,
        Dictionary<string, string> form,
        CancellationToken cancellationToken)
    {
        using FormUrlEncodedContent content = new(form);
        using HttpResponseMessage response = await issuer.PostAsync(new Uri(tokenEndpoint), content, cancellationToken)
            .ConfigureAwait(true);
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(true);
        // A 400 is read before EnsureSuccessStatusCode, because its body says whether the grant is
        // spent, the session is locked, or something else went wrong.
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            TokenError refusal = TokenError.Read(body);
            // A spent or unknown grant is an answer, not a failure. Callers receive null and
            // decide what it means.
            if (refusal.Error == "invalid_grant")
            {
                return null;
            }
            // These three codes are the steps of reverification. The phone hint and challenge id
            // pass through so the next ReverifyAsync call can name the challenge.
            if (refusal.Error is "dalvodor_reverification_required" or "dalvodor_code_sent" or "dalvodor_code_rejected")
            {
                throw new SessionLockedException(
                    refusal.Error,
                    refusal.Description ?? "Confirm it is you to continue.",
                    refusal.PhoneHint,
                    refusal.ChallengeId);
            }
            // Nothing the operator did: the request was refused for a reason of the
            // service's, and what it said of itself is what they are shown.
            throw new HttpRequestException(
                refusal.Description ?? $"The identity service refused the request ({refusal.Error ?? "no error code"}).",
                inner: null,
                response.StatusCode);
        }
        response.EnsureSuccessStatusCode();
        TokenResponse payload;
        try
        {
            // JSON "null" deserializes to null and is reported as unusable, the same as a body
            // that cannot be parsed.
            payload = JsonSerializer.Deserialize<TokenResponse>(body, Json)
                ?? throw new OidcSignInException("invalid_response", "The token endpoint answered nothing usable.");
        }
        catch (JsonException)
        {
            throw new OidcSignInException("invalid_response", "The token endpoint answered something unreadable.");
        }
        if (string.IsNullOrEmpty(payload.AccessToken))
        {
            throw new OidcSignInException("invalid_response", "The token endpoint answered no access token.");
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        return new TokenSet(
            payload.AccessToken,
            payload.RefreshToken,
            now.AddSeconds(payload.ExpiresIn > 0 ? payload.ExpiresIn : 60),
            JwtPayload.Claim(payload.AccessToken, "sub") ?? "?",
            JwtPayload.Methods(payload.AccessToken));
    }

    /// <summary>Answers one loopback request with the small page the operator sees in
    /// their browser, and returns the query of the request's target.</summary>
    private static async Task<string> AcceptCallbackAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        using TcpClient client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
        using NetworkStream stream = client.GetStream();
        using StreamReader reader = new(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
        // A request line looks like "GET /callback?code=abc&state=xyz HTTP/1.1", so the second
        // space-separated part is the target.
        string requestLine = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) ?? string.Empty;
        // One request line, then the header block must be drained or the browser's
        // write blocks and the flush below never happens.
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)))
        { }

        string[] parts = requestLine.Split(' ');
        string target = parts.Length >= 2 ? parts[1] : string.Empty;
        int question = target.IndexOf('?', StringComparison.Ordinal);
        // A target without '?' gives an empty query, which the state check then refuses.
        string query = question >= 0 ? target[(question + 1)..] : string.Empty;

        byte[] page = Encoding.UTF8.GetBytes(
            "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>Dalvodor</title>\n" +
            "<style>body{font:16px system-ui;display:grid;place-items:center;min-height:100vh;margin:0;color:#1c2430;background:#f3f5f8}\n" +
            "main{background:#fff;padding:2rem;border-radius:12px;box-shadow:0 8px 30px rgba(0,0,0,.08)}</style></head>\n" +
            "<body><main><h1>Signed in</h1><p>You can close this tab and return to Dalvodor.</p></main></body></html>");
        // Content-Length and Connection: close let the browser finish the page without waiting for
        // more.
        byte[] head = Encoding.ASCII.GetBytes(
            "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: " +
            page.Length.ToString(CultureInfo.InvariantCulture) + "\r\n\r\n");
        await stream.WriteAsync(head, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(page, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

        // Only the query is returned; the path is not checked, so any path on this port completes
        // the wait.
        return query;
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        // Empty pairs are skipped. A repeated name keeps its last value, and a name without '='
        // maps to an empty string.
        foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            // Names and values are percent-decoded once here, so state is compared in its decoded
            // form.
            values[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
        }
        return values;
    }

    /// <summary>
    /// Standard base64 becomes URL-safe without padding. For example, "+/8=" becomes "-_8".
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private sealed record Endpoints(string Authorization, string Token, string? Revocation);
    private sealed record TokenResponse(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);

    /// <summary>The fields of a Dalvodor.Identity HTTP 400 that name something this app
    /// says to the operator: the error, its description, and for a reverification the
    /// phone hint and the challenge. A body that is not a JSON object yields all fields
    /// empty.</summary>
    private sealed record TokenError(string? Error, string? Description, string? PhoneHint, string? ChallengeId)
    {
        public static TokenError Read(string body)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(body);
                JsonElement root = document.RootElement;
                // A JSON array or scalar gives the same empty result as unreadable text, so the
                // caller falls back to its generic message.
                return root.ValueKind != JsonValueKind.Object
                    ? new TokenError(null, null, null, null)
                    : new TokenError(
                        Text(root, "error"),
                        Text(root, "error_description"),
                        Text(root, "dalvodor_phone_hint"),
                        Text(root, "dalvodor_challenge_id"));
            }
            catch (JsonException)
            {
                return new TokenError(null, null, null, null);
            }
        }

        private static string? Text(JsonElement root, string name) =>
            root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }
}
