/*
 * Drives HttpAccessSource through its silent sign-in against two stubs: an identity service that
 * answers discovery and a token refresh, and a cell whose handler each test supplies. SignedInAs
 * seeds an in-memory store with refresh token r1 for the issuer, so every test starts from a
 * stored session, and the refresh rotates it to r2. Each test then reads Report, Current,
 * ReleasedModules and the store to check the signed-in, denied, unreachable and reconnect
 * outcomes, and sign-out.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Domain.Access;

/// <summary>
/// The session holder against an issuer and a cell that the tests answer for: the silent sign-in
/// from a stored session, the context and released modules it reads, and how it reports a refusal,
/// an unreachable cell and a sign-out.
/// </summary>
public sealed class HttpAccessSourceTests
{
    private static readonly Uri Issuer = new("https://id.test/realms/prinovio/");
    /// <summary>
    /// The prefix plus 64 'b' characters; the same value goes into the token's sub claim and the
    /// context's actorSubject, so the two agree.
    /// </summary>
    private static readonly string Subject = "tenant:oidc-sha256:" + new string('b', 64);

    private static readonly ProductionTenant Tenant = new(CellStub.Tenant, "prinovio", "Prinovio", "Prinovio Energy Pvt Ltd",
        Issuer, new Uri("https://cell.test/"), "operations", "test");

    /// <summary>
    /// Keeps sessions in one dictionary keyed by the issuer's absolute URI or the scope's ToString.
    /// LockAsync returns a MemoryStream only as something to dispose, so no real locking happens.
    /// </summary>
    private sealed class MemoryStore : ISessionStore
    {
        public Dictionary<string, StoredSession> Held { get; } = [];
        public StoredSession? Load(Uri issuer) => Held.GetValueOrDefault(issuer.AbsoluteUri);
        public StoredSession? Load(SessionScope scope) => Held.GetValueOrDefault(scope.ToString());
        public void Save(Uri issuer, StoredSession session) => Held[issuer.AbsoluteUri] = session;
        public void Save(SessionScope scope, StoredSession session) => Held[scope.ToString()] = session;
        public void Clear(Uri issuer) => Held.Remove(issuer.AbsoluteUri);
        public void Clear(SessionScope scope) => Held.Remove(scope.ToString());
        public Task<IDisposable> LockAsync(CancellationToken cancellationToken) => Task.FromResult<IDisposable>(new MemoryStream());
    }

    /// <summary>
    /// Builds a three-part token from a fixed header, the payload in base64url with its padding
    /// stripped, and a literal signature; only the payload carries test data.
    /// </summary>
    private static string Jwt(string payload) =>
        "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    /// <summary>The identity service: discovery, and a refresh that rotates r1 into r2.</summary>
    private static CellStub IdentityService() => new(request => request.RequestUri!.AbsolutePath switch
    {
        "/realms/prinovio/.well-known/openid-configuration" => CellStub.Reply(HttpStatusCode.OK, """
            {"issuer":"https://id.test/realms/prinovio","authorization_endpoint":"https://id.test/realms/prinovio/auth",
             "token_endpoint":"https://id.test/realms/prinovio/token","revocation_endpoint":"https://id.test/realms/prinovio/revoke"}
            """),
        "/realms/prinovio/token" => CellStub.Reply(HttpStatusCode.OK, $$"""
            {"access_token":"{{Jwt($$"""{"sub":"{{Subject}}","amr":["pwd","otp"]}""")}}","refresh_token":"r2","expires_in":300}
            """),
        _ => CellStub.Reply(HttpStatusCode.OK, "{}"),
    });

    /// <summary>
    /// Grants sales.read to Subject for the stub tenant, which the first test checks through
    /// Current.Can.
    /// </summary>
    private static string Context() => $$"""
        {"directoryEpoch":3,"tenantId":"{{CellStub.Tenant:D}}","tenantKey":"prinovio","placementEpoch":2,"cellId":"cell-1",
         "databaseName":"tenant_prinovio","actorSubject":"{{Subject}}","membershipRevision":7,"roles":["tenant-admin"],
         "permissions":["inventory.read","sales.read"],"enabledFlags":[]}
        """;

    /// <summary>
    /// ReconnectDelays defaults to one hour, so no reconnect fires during a test unless
    /// reconnectAfter is passed.
    /// </summary>
    private static (HttpAccessSource Source, MemoryStore Store) SignedInAs(Func<HttpRequestMessage, HttpResponseMessage> cell,
        TimeSpan? reconnectAfter = null)
    {
        var store = new MemoryStore();
        // The stored r1 is what the silent sign-in refreshes; without it there is no session to
        // sign in from.
        store.Save(Issuer, new StoredSession("r1", Subject));
        var source = new HttpAccessSource(Tenant, (_, _) => Task.CompletedTask, store, IdentityService(), new CellStub(cell))
        {
            ReconnectDelays = [reconnectAfter ?? TimeSpan.FromHours(1)],
        };
        return (source, store);
    }

    [Fact]
    public async Task AStoredSessionSignsInSilentlyAndBindsTheReleasedWorkspaces()
    {
        // Capabilities list sales twice and also hr, yet the expected ReleasedModules is inventory
        // then sales, so duplicates collapse and hr is not in the list.
        var (source, store) = SignedInAs(request => request.RequestUri!.AbsolutePath == "/api/v1/capabilities"
            ? CellStub.Reply(HttpStatusCode.OK, $$"""{"tenantId":"{{CellStub.Tenant:D}}","modules":["inventory","sales","sales","hr"]}""")
            : CellStub.Reply(HttpStatusCode.OK, Context()));
        using var _ = source;

        Assert.True(await source.TrySilentSignInAsync());

        Assert.Equal(SessionState.SignedIn, source.Report.State);
        Assert.True(source.Current.Can("sales.read"));
        Assert.Equal("pwd,otp", source.Current.AuthenticationMethods);
        Assert.Equal(["inventory", "sales"], source.ReleasedModules);
        Assert.NotNull(source.Inventory);
        Assert.NotNull(source.Sales);
        // The r2 returned by the token endpoint must be saved back over r1.
        Assert.Equal("r2", store.Load(Issuer)!.RefreshToken);

        source.SignOut();

        // Sign-out must clear the stored session as well as the in-memory state.
        Assert.Null(store.Load(Issuer));
        Assert.Equal(SessionState.SignedOut, source.Report.State);
        Assert.Null(source.Sales);
    }

    [Fact]
    public async Task AContextTheCellRefusesIsDenied()
    {
        // Every cell request gets a 403 problem with code tenant_access_denied.
        var (source, _) = SignedInAs(_ => CellStub.Problem(HttpStatusCode.Forbidden, "tenant_access_denied"));
        using var __ = source;

        await source.TrySilentSignInAsync();

        Assert.Equal(SessionState.Denied, source.Report.State);
        Assert.False(source.Current.Can("sales.read"));
        Assert.Null(source.Inventory);
    }

    [Fact]
    public async Task ACellThatCannotBeReachedIsUnreachableAndKeepsTheSession()
    {
        // Every cell request throws, as a refused connection would.
        var (source, store) = SignedInAs(_ => throw new HttpRequestException("Connection refused"));
        using var _ = source;

        await source.TrySilentSignInAsync();

        Assert.Equal(SessionState.Unreachable, source.Report.State);
        // Unlike a refusal, an unreachable cell leaves the stored session in place.
        Assert.True(source.Report.SessionKept);
        Assert.NotNull(store.Load(Issuer));
    }

    [Fact]
    public async Task TheFirstSessionOfAStartReconnectsOnItsOwnOnceTheCellAnswers()
    {
        // The handler closure reads this flag, so flipping it changes the answers to later
        // requests without rebuilding the source.
        var reachable = false;
        var (source, _) = SignedInAs(request => !reachable ? throw new HttpRequestException("Connection refused")
            : request.RequestUri!.AbsolutePath == "/api/v1/capabilities"
                ? CellStub.Reply(HttpStatusCode.OK, $$"""{"tenantId":"{{CellStub.Tenant:D}}","modules":["sales"]}""")
                : CellStub.Reply(HttpStatusCode.OK, Context()), TimeSpan.FromMilliseconds(20));
        using var __ = source;
        await source.TrySilentSignInAsync();
        Assert.Equal(SessionState.Unreachable, source.Report.State);

        reachable = true;
        // Polls up to 100 times at 50 ms, about five seconds, and stops early once the 20 ms
        // reconnect has signed in.
        for (var waited = 0; waited < 100 && source.Report.State != SessionState.SignedIn; waited++) await Task.Delay(50);

        Assert.Equal(SessionState.SignedIn, source.Report.State);
    }
}
