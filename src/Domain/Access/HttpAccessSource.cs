/*
 * Holds one sign-in session and the workspace readers built from it. The constructor checks the
 * tenant and binds an issuer client, an OIDC client and a session scope, and ChooseSignIn can
 * rebind them before anyone signs in. SignInAsync first tries a silent renewal from the stored
 * refresh token, then the browser flow, and ReadContextAsync then asks the cell for the context
 * and rebuilds every reader. A session generation counter is captured at the start of each async
 * path and checked under sessionSync before any result is applied, so work that finishes after a
 * sign-out, a portal switch or a new session is dropped. Token renewals are serialised by
 * renewalGate, and an unreachable but still-held session reconnects on its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Dalvodor.Windows.ClientGate.Domain.Arap;
using Dalvodor.Windows.ClientGate.Domain.Cache;
using Dalvodor.Windows.ClientGate.Domain.Files;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Manufacturing;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.People;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Dalvodor.Windows.ClientGate.Domain.Sales;
using Dalvodor.Windows.ClientGate.Infrastructure;
using Dalvodor.Windows.ClientGate.Setup;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>Holds the sign-in session against the identity service and reads
/// the signed-in principal and the workspace readers from the cell.
///
/// The sign-in runs in the browser, so the holder never carries a password or
/// a verification code. The refresh token is kept in the session store and
/// only the access token is sent to the cell. A platform admin signs in with a
/// separate client and session scope; customers use the customer client.
///
/// Handlers can be injected; otherwise the issuer is reached without
/// redirects, or through a pinned certificate for the development stack.</summary>
public sealed partial class HttpAccessSource : IAccessSource, IDisposable
{
    /// <summary>
    /// Applied as the per-request timeout of both the issuer clients and the cell client.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// BearerAsync renews once less than this remains: a token with 90 seconds left is sent as is,
    /// one with 45 seconds left is renewed first.
    /// </summary>
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Cancelled by Dispose; it ends the delays and calls of any running reconnect loop.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// The challenge id from the last code-sent lock error; a verify is refused until one is held,
    /// and Publish clears it whenever the state leaves Locked.
    /// </summary>
    private string? lockChallenge;
    /// <summary>
    /// Shared by every issuer client Bind creates (created with disposeHandler false), so disposing
    /// an old issuer client in ChooseSignIn leaves it usable; only Dispose disposes it.
    /// </summary>
    private readonly HttpMessageHandler issuerHandler;
    private HttpClient issuer;
    private readonly HttpClient cell;
    /// <summary>
    /// Wraps the cell handler so every request through the cell client passes through the counter
    /// behind AcceptedWrites.
    /// </summary>
    private readonly CellWriteCounter writes;
    private OidcSignIn oidc;
    private readonly OpenBrowser browser;
    private readonly ISessionStore store;
    /// <summary>
    /// Set only for the platform admin binding; when set, the refresh token is saved, loaded and
    /// cleared under this scope instead of under the issuer address.
    /// </summary>
    private SessionScope? platformSessionScope;
    private Principal current;
    /// <summary>
    /// A non-null value is what counts as holding a session; it is replaced by Adopt and set to
    /// null only by SignOut.
    /// </summary>
    private TokenSet? tokens;

    /// <summary>A refresh runs at most once at a time per holder, so two
    /// callers never both spend a rotating refresh token.</summary>
    private readonly SemaphoreSlim renewalGate = new(1, 1);
    /// <summary>All holder state which sign-out also reads is kept under one
    /// lock; an exchange which comes back after a sign-out finds the
    /// generation has moved and leaves no session behind.</summary>
    private readonly object sessionSync = new();
    /// <summary>
    /// Incremented by SignOut, by ChooseSignIn and by Adopt when a browser sign-in begins a
    /// session; compared under sessionSync before any state is written.
    /// </summary>
    private long sessionGeneration;

    /// <summary>
    /// Uses the system browser and the current user's protected session store.
    /// </summary>
    public HttpAccessSource(ITenantConnection tenant) : this(
        tenant, OidcSignIn.OpenSystemBrowser, ProtectedSessionStore.ForCurrentUser())
    {
    }

    public HttpAccessSource(
        ITenantConnection tenant, OpenBrowser browser, ISessionStore store) :
        this(tenant, browser, store, null, null)
    {
    }

    /// <summary>
    /// Null handlers fall back to the defaults chosen below; the other arguments may not be null.
    /// </summary>
    public HttpAccessSource(
        ITenantConnection tenant, OpenBrowser browser, ISessionStore store,
        HttpMessageHandler? issuerHandler, HttpMessageHandler? cellHandler)
    {
        ArgumentNullException.ThrowIfNull(tenant);
        ArgumentNullException.ThrowIfNull(browser);
        ArgumentNullException.ThrowIfNull(store);
        // A production tenant must pass its own validation; anything else is accepted only as a
        // development tenant whose issuer and cell are both loopback, so a development tenant
        // whose cell is on another host throws.
        if (tenant is ProductionTenant production) production.Validate();
        else if (tenant is not DevelopmentTenant || !tenant.Issuer.IsLoopback || !tenant.Cell.IsLoopback)
            throw new ArgumentException("The development stack must be on this machine.", nameof(tenant));
        this.browser = browser;
        this.store = store;
        // Development tenants get the certificate-pinning handler; production reaches the issuer
        // with redirects turned off.
        issuerHandler ??= tenant is DevelopmentTenant dev ? PinnedHandler(dev.CaFile)
            : new HttpClientHandler { AllowAutoRedirect = false };
        this.issuerHandler = issuerHandler;
        // A production staff binding with no stored staff session but a stored admin session for
        // the same tenant starts on the administrator path, so a returning admin is renewed
        // silently instead of being sent to the staff portal.
        if (tenant is ProductionTenant p && !p.IsPlatformSuperAdmin &&
            store.Load(p.Issuer) is null &&
            store.Load(AdministratorScope(p.AsAdministrator())) is not null)
            tenant = p.AsAdministrator();
        (Tenant, issuer, oidc, platformSessionScope) = Bind(tenant);
        // The cell handler is wrapped by the write counter, and the cell client built on it owns
        // and disposes that chain.
        cellHandler ??= new HttpClientHandler { AllowAutoRedirect = false };
        writes = new CellWriteCounter(cellHandler);
        cell = new HttpClient(writes)
        {
            BaseAddress = tenant.Cell, Timeout = Timeout
        };
        // The holder always starts signed out; nothing is read from the store until SignInAsync or
        // TrySilentSignInAsync runs.
        current = Principal.SignedOut(tenant.DisplayName, tenant.LegalName);
        Report = new SessionReport(
            SessionState.SignedOut, "Not signed in", SignInDetail(), SourceLabel(),
            IsPlatformAdmin);
    }

    /// <summary>Sign-in and session reads may return from the issuer or cell on
    /// any thread. The event carries no data, only "go and ask the holder
    /// again."</summary>
    public event EventHandler? Changed;

    /// <summary>Pause before each renewal attempt.</summary>
    public IReadOnlyList<TimeSpan> RenewalRetryDelays { get; init; } =
        [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4)];
    /// <summary>Pause before each automatic sign-in retry while the session is
    /// still held and the issuer or cell cannot be reached.</summary>
    public IReadOnlyList<TimeSpan> ReconnectDelays { get; init; } =
    [
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60)
    ];

    public bool HoldsSession => tokens is not null;

    /// <summary>Whether a token renewal is underway.</summary>
    public bool Renewing => renewalGate.CurrentCount == 0;

    /// <summary>Writes the cell has accepted through this holder.</summary>
    public long AcceptedWrites => writes.Accepted;

    /// <summary>
    /// Reassigned by ChooseSignIn and, for a returning admin, by the constructor, so it can differ
    /// from the tenant passed in.
    /// </summary>
    public ITenantConnection Tenant { get; private set; } = null!;

    /// <summary>Whether the front end offers the administrator path at all —
    /// only the production binding can name one.</summary>
    public bool OffersAdministratorSignIn => Tenant is ProductionTenant;
    /// <summary>Whether the path now taken is the administrator one. Staff and
    /// development tenants never are.</summary>
    public bool SignsInAsAdministrator => IsPlatformAdmin;
    /// <summary>Chooses the sign-in portal before anyone has signed in. Staff
    /// and administrator portals use different OIDC clients and independent
    /// session scopes; neither path converts or reuses the other's token.</summary>
    public void ChooseSignIn(bool administrator)
    {
        // Does nothing for non-production tenants or when the requested path is already bound.
        if (Tenant is not ProductionTenant production ||
            production.IsPlatformSuperAdmin == administrator) return;
        // Switching portals under a live session would leave tokens from one client filed under
        // the other's scope, so the caller must sign out first.
        if (HoldsSession)
            throw new InvalidOperationException("Sign out before signing in as someone else.");
        // Moving the generation makes any sign-in still underway for the old portal drop its
        // result when it returns.
        Interlocked.Increment(ref sessionGeneration);
        // The old issuer client is disposed only after the new binding is in place; the shared
        // handler survives because Bind never lets a client own it.
        var old = issuer;
        (Tenant, issuer, oidc, platformSessionScope) = Bind(administrator
            ? production.AsAdministrator() : production.AsStaff());
        old.Dispose();
        current = Principal.SignedOut(Tenant.DisplayName, Tenant.LegalName);
        Report = new SessionReport(
            SessionState.SignedOut, "Not signed in", SignInDetail(), SourceLabel(),
            IsPlatformAdmin);
        // The portal switch changes the report and principal, so listeners are told to read again.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Builds the issuer client, the OIDC client and the session scope
    /// for a tenant binding.</summary>
    private (ITenantConnection Tenant, HttpClient Issuer, OidcSignIn Oidc, SessionScope? Scope) Bind(
        ITenantConnection candidate)
    {
        var administrator = candidate is ProductionTenant p && p.IsPlatformSuperAdmin;
        // The base address is forced to end in a slash so relative request paths append to it; an
        // issuer path ending in "realms/x" becomes "realms/x/", and a relative "token" resolves
        // beneath it rather than replacing "x".
        var transport = new HttpClient(issuerHandler, disposeHandler: false)
        {
            BaseAddress = new Uri(candidate.Issuer.AbsoluteUri.TrimEnd('/') + "/"),
            Timeout = Timeout
        };
        // The two portals use different OIDC client ids, so their tokens never serve each other.
        var clientId = administrator
            ? "dalvodor-platform-tenant-client"
            : "dalvodor-windows-client";
        ITenantConnection boundTenant = candidate;
        HttpClient boundIssuer = transport;
        HttpClient boundHttp = transport;
        string boundClientId = clientId;
        // Only the administrator client is told which tenant it signs in for; the staff client
        // gets null.
        Guid? boundAdministratorTenant = administrator ? candidate.TenantId : null;
        // Staff sessions carry no scope and are filed under the issuer address; admin sessions get
        // a per-tenant scope.
        return (boundTenant, boundIssuer, new OidcSignIn(boundHttp, boundClientId, boundAdministratorTenant),
            administrator ? AdministratorScope(candidate) : null);
    }

    /// <summary>
    /// Issuer, admin client id and tenant id together key an admin session, so each tenant's admin
    /// session is stored apart from staff sessions and from other tenants; the constructor also
    /// uses it to probe the store.
    /// </summary>
    private static SessionScope AdministratorScope(ITenantConnection tenant) =>
        new(tenant.Issuer, "dalvodor-platform-tenant-client", tenant.TenantId);

    public SessionReport Report { get; private set; }
    public SessionLock? Lock { get; private set; }
    public TenantContext? Context { get; private set; }
    public PlatformTenantContext? PlatformContext { get; private set; }
    private bool IsPlatformAdmin => Tenant is ProductionTenant { IsPlatformSuperAdmin: true };
    /// <summary>
    /// Platform admins read a separate context endpoint, and ReadContextAsync parses its body with
    /// a different parser.
    /// </summary>
    private string ContextEndpoint =>
        IsPlatformAdmin ? "api/v1/platform-context" : "api/v1/context";
    /// <summary>
    /// This and the readers below are null until ReadContextAsync accepts an OK context, and
    /// Publish sets them back to null whenever the principal is dropped.
    /// </summary>
    public ILedgerReader? Ledger { get; private set; }
    /// <summary>The cached-then-fresh masters stream the surfaces read from.</summary>
    public IMastersReader? Masters { get; private set; }
    public IInventoryReader? Inventory { get; private set; }
    public IPurchaseReader? Purchase { get; private set; }
    public ISalesReader? Sales { get; private set; }
    public IFilesReader? Files { get; private set; }
    public IPeopleReader? People { get; private set; }
    public IBomReader? Boms { get; private set; }
    public CompanySetupWriter? CompanySetup { get; private set; }
    public PartySetupWriter? PartySetup { get; private set; }
    public IArapReader? Arap { get; private set; }
    /// <summary>
    /// Filled only for production tenants in operations mode, from the capabilities reply; empty
    /// otherwise.
    /// </summary>
    public IReadOnlyList<string> ReleasedModules { get; private set; } = [];
    public IReferenceCache? Cache { get; private set; }

    /// <summary>Signs in when no session is held; otherwise reads the context
    /// from the cell again.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // With no tokens held this becomes a full sign-in, silent first; with tokens held only the
        // context is read again.
        if (tokens is null) { await SignInAsync(cancellationToken); return; }
        await ReadContextAsync(cancellationToken);
    }

    public Principal Current => current;

    /// <summary>
    /// Tries the stored session first. Otherwise the sign-in runs in the
    /// system browser, since the identity service renders the login itself.
    /// </summary>
    public async Task SignInAsync(CancellationToken cancellationToken = default)
    {
        // Captured before the silent attempt, so a sign-out or portal switch during that attempt
        // stops the browser from opening afterwards.
        var generation = Interlocked.Read(ref sessionGeneration);
        if (await TrySilentSignInAsync(cancellationToken)) return;
        await SignInInteractivelyAsync(null, generation, cancellationToken);
    }

    /// <summary>Step-up for a sensitive operation: signs in again in the
    /// browser, asking for multi-factor authentication.</summary>
    public Task StrengthenSignInAsync(CancellationToken cancellationToken = default) =>
        SignInInteractivelyAsync("multi", Interlocked.Read(ref sessionGeneration), cancellationToken);

    private async Task SignInInteractivelyAsync(
        string? acrValues, long generation, CancellationToken cancellationToken)
    {
        // The generation moved since the caller captured it, so this sign-in no longer belongs to
        // the current session.
        if (generation != Interlocked.Read(ref sessionGeneration)) return;
        // The principal is kept so a step-up or a renewal in progress does not blank the workspace
        // while the browser is open.
        Publish(SessionState.SigningIn, "Signing in…",
            IsPlatformAdmin
                ? "Your browser is open at the workforce identity service. Sign in as a platform admin with Google and complete the second-factor verification."
                : "Your browser is open at the identity service. Use the phone or Google sign-in offered there; this client never sees your password or verification code.",
            keepPrincipal: true, generation: generation);
        TokenSet obtained;
        // A null acrValues is an ordinary sign-in; StrengthenSignInAsync passes "multi" to ask for
        // multi-factor authentication.
        try { obtained = await oidc.SignInAsync(browser, acrValues, cancellationToken); }
        catch (OidcSignInException e)
        {
            Publish(SessionState.Denied, "The identity service refused the sign-in", e.Message,
                keepPrincipal: false, generation: generation); return;
        }
        catch (HttpRequestException e)
        {
            Unreachable(generation,
                $"The identity service at {Tenant.Issuer} could not be reached.", e.Message); return;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            Unreachable(generation,
                "The sign-in was not completed in the browser.",
                "Nothing came back within five minutes. Press Sign in to try again."); return;
        }
        // beginSession moves the generation after the check, so readers bound to the earlier
        // generation, including those of a session being stepped up, stop working until
        // ReadContextAsync rebuilds them.
        if (!Adopt(obtained, generation, beginSession: true)) return;
        await ReadContextAsync(cancellationToken);
    }

    /// <summary>Renews the stored session without the browser. Returns false
    /// when there is no stored session or the stored one is no longer
    /// accepted, so the caller owes an interactive sign-in.</summary>
    public async Task<bool> TrySilentSignInAsync(CancellationToken cancellationToken = default)
    {
        // Captured before waiting at the gate, since a sign-out may happen while waiting.
        var generation = Interlocked.Read(ref sessionGeneration);
        await renewalGate.WaitAsync(cancellationToken);
        try
        {
            // Returns true so the caller does not open the browser: whatever moved the generation
            // has already taken charge of the session.
            if (generation != Interlocked.Read(ref sessionGeneration)) return true;
            // With tokens already held nothing is renewed; control falls through to re-reading the
            // context.
            if (tokens is null)
            {
                IDisposable? lease = null;
                try
                {
                    TokenSet? renewed;
                    try
                    {
                        // The store lease is held across loading and renewing, so two holders
                        // sharing the store do not both spend the same rotating refresh token.
                        lease = await store.LockAsync(cancellationToken);
                        var stored = LoadStoredSession();
                        // No stored session: false tells the caller an interactive sign-in is
                        // owed; the finally blocks release the lease and the gate.
                        if (stored is null) return false;
                        Publish(SessionState.SigningIn, "Signing in…",
                            "Renewing the stored session with the identity service.", keepPrincipal: true,
                            generation: generation);
                        // A null result means the identity service no longer accepts the stored
                        // token.
                        renewed = await RenewWithRetriesAsync(stored.RefreshToken, cancellationToken);
                    }
                    catch (SessionLockedException e) { EnterLock(generation, e); return true; }
                    catch (HttpRequestException e)
                    { Unreachable(generation, $"The identity service at {Tenant.Issuer} could not be reached.", e.Message); return true; }
                    // The generation is checked again under the lock because the renewal awaited
                    // network calls.
                    lock (sessionSync)
                    {
                        if (generation != sessionGeneration) return true;
                        if (renewed is null)
                        {
                            // The rejected token is removed so the next start does not try it
                            // again, and false sends the caller to the browser.
                            ClearStoredSession();
                            Publish(SessionState.SignedOut, "Not signed in",
                                "The stored session is no longer accepted; sign in again.",
                                keepPrincipal: false, generation: generation);
                            return false;
                        }
                        // No beginSession here: a silent renewal continues the current generation
                        // instead of starting a new one.
                        Adopt(renewed, generation);
                    }
                }
                finally { lease?.Dispose(); }
            }
        }
        finally { renewalGate.Release(); }
        // Runs after the gate is released because ReadContextAsync calls BearerAsync, which waits
        // on the same non-reentrant gate.
        await ReadContextAsync(cancellationToken);
        return true;
    }

    /// <summary>Asks the identity service to send an unlock code for a locked
    /// session.</summary>
    public Task SendUnlockCodeAsync(CancellationToken cancellationToken = default) =>
        ReverifyAsync("send", null, cancellationToken);
    /// <summary>Verifies the unlock code. A refused code keeps the lock and
    /// marks it with the problem.</summary>
    public Task UnlockAsync(string code, CancellationToken cancellationToken = default)
    {
        // Blank codes throw; surrounding spaces are trimmed before sending.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        return ReverifyAsync("verify", code.Trim(), cancellationToken);
    }
    private async Task ReverifyAsync(string action, string? code, CancellationToken cancellationToken)
    {
        var generation = Interlocked.Read(ref sessionGeneration);
        // Only a holder currently in the Locked state has anything to send or verify; otherwise
        // the call returns quietly.
        var pending = Report.State == SessionState.Locked ? Lock : null;
        if (pending is null) return;
        var challenge = lockChallenge;
        // Verifying needs the challenge of an earlier send, so the lock is marked with a problem
        // instead of calling the identity service.
        if (action == "verify" && challenge is null)
        {
            UpdateLock(generation, pending with { Message = "Ask for a code first.", Problem = true });
            return;
        }
        var refreshed = false;
        await renewalGate.WaitAsync(cancellationToken);
        try
        {
            using var lease = await store.LockAsync(cancellationToken);
            var stored = LoadStoredSession();
            var held = tokens?.RefreshToken;
            // Picks the refresh token: with none held, the stored one; with one held, the stored
            // one when it belongs to the same subject, since another holder may have rotated it,
            // otherwise the held one.
            var token = held is null
                ? stored?.RefreshToken
                : stored is not null && string.Equals(stored.Subject, tokens!.Subject, StringComparison.Ordinal)
                    ? stored.RefreshToken : held;
            // No token anywhere means there is no session to unlock, so the holder signs out.
            if (token is null) { SignOut(); return; }
            TokenSet? obtained;
            try
            {
                // The challenge id goes only with a verify; a send starts a new challenge.
                obtained = await oidc.ReverifyAsync(token, action, action == "verify" ? challenge : null, code, cancellationToken);
            }
            catch (SessionLockedException e) { EnterLock(generation, e); return; }
            catch (HttpRequestException e)
            { UpdateLock(generation, pending with { Message = e.Message, Problem = true }); return; }
            // A null result means the identity service ended the session, so the stored token is
            // cleared and the holder shows signed out.
            if (obtained is null)
            {
                lock (sessionSync)
                {
                    if (generation == sessionGeneration)
                    {
                        ClearStoredSession();
                        Lock = null;
                        lockChallenge = null;
                        Publish(SessionState.SignedOut, "Not signed in", "The session has ended; sign in again.",
                            keepPrincipal: false, generation: generation);
                    }
                }
                return;
            }
            lock (sessionSync)
            {
                // Adopt fails when the generation moved; the lock is then left for whoever moved
                // it.
                if (generation != sessionGeneration || !Adopt(obtained, generation)) return;
                Lock = null;
                lockChallenge = null;
                refreshed = true;
            }
        }
        finally { renewalGate.Release(); }
        // The context is read after the gate is released, for the same reason as in
        // TrySilentSignInAsync.
        if (!refreshed) return;
        Publish(SessionState.SigningIn, "Signing in…", "Confirmed. Loading your workspace.",
            keepPrincipal: true, generation: generation);
        await ReadContextAsync(cancellationToken);
    }
    private void EnterLock(long generation, SessionLockedException locked)
    {
        lock (sessionSync)
        {
            if (generation != sessionGeneration) return;
            // The code counts as sent when this error reports a new send, or when a code was
            // rejected after an earlier send left a challenge; the rejection error also sets the
            // problem flag below.
            var linkSent = locked.Error == "dalvodor_code_sent" ||
                (locked.Error == "dalvodor_code_rejected" && lockChallenge is not null);
            if (locked.Error == "dalvodor_code_sent") lockChallenge = locked.ChallengeId;
            // A lock error without a phone hint keeps the hint from the previous lock.
            var hint = locked.PhoneHint ?? Lock?.PhoneHint;
            Lock = new SessionLock(hint, linkSent, locked.Message,
                locked.Error == "dalvodor_code_rejected");
            // The principal is kept only while tokens are held, so a lock met during a silent
            // start shows no workspace.
            Publish(SessionState.Locked, "Confirm it is you", locked.Message,
                tokens is not null, generation);
        }
    }
    private void UpdateLock(long generation, SessionLock next)
    {
        lock (sessionSync)
        {
            // Ignored once the session moved or left the Locked state, so a late send or verify
            // cannot reopen a lock that has been resolved.
            if (generation != sessionGeneration || Report.State != SessionState.Locked) return;
            Lock = next; Changed?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>Waits until no token renewal is underway, or until the limit
    /// has passed.</summary>
    public async Task WhenIdleAsync(TimeSpan limit)
    {
        // Acquiring and at once releasing the gate waits out any renewal in progress; after the
        // limit it returns without error either way.
        if (await renewalGate.WaitAsync(limit))
        {
            renewalGate.Release();
        }
    }

    public static string AuthenticationMethodsOf(string token) => JwtPayload.Methods(token);

    /// <summary>Ends the session locally and revokes the refresh token in the
    /// background.</summary>
    public void SignOut()
    {
        string? revoke;
        lock (sessionSync)
        {
            // The generation moves first, inside the lock, so every in-flight path fails its next
            // check; the lock is reentrant, so BearerAsync may call this while holding it.
            Interlocked.Increment(ref sessionGeneration);
            // The refresh token to revoke is the held one, or the stored one when the holder never
            // adopted it.
            revoke = tokens?.RefreshToken ?? LoadStoredSession()?.RefreshToken;
            tokens = null;
            ClearStoredSession();
            Context = null;
            // The reference cache is cleared before being dropped so the next session starts
            // without cached rows.
            Cache?.Clear();
            Cache = null;
            // Published without a generation, so it always applies.
            Publish(SessionState.SignedOut, "Not signed in", SignInDetail(),
                keepPrincipal: false);
        }
        // Revocation starts after the lock is released and is not awaited.
        if (revoke is not null)
            // The local session is gone regardless; revocation is best effort.
            _ = RevokeQuietlyAsync(revoke);
    }

    public void Dispose()
    {
        // Cancelling first stops reconnect loops before the clients they use are disposed.
        lifetime.Cancel();
        lifetime.Dispose();
        issuer.Dispose();
        // The issuer handler is disposed explicitly because no issuer client owns it.
        issuerHandler.Dispose();
        cell.Dispose();
    }

    /// <summary>
    /// Reads under the admin scope for the admin path, otherwise under the issuer address;
    /// SaveStoredSession in Adopt and ClearStoredSession follow the same rule.
    /// </summary>
    private StoredSession? LoadStoredSession()
    {
        if (platformSessionScope is { } scope) return store.Load(scope);
        return store.Load(Tenant.Issuer);
    }

    /// <summary>The access token for a request of the given session
    /// generation, renewed under the renewal gate and the store lease when it
    /// is about to expire.</summary>
    private async Task<string> BearerAsync(long generation, CancellationToken cancellationToken)
    {
        // Failing before the gate keeps readers from a finished session from queueing behind
        // renewals of the new one.
        if (generation != Interlocked.Read(ref sessionGeneration))
            throw new SessionChangedException();
        await renewalGate.WaitAsync(cancellationToken);
        try
        {
            // Checked again after the gate, since the generation may have moved while waiting.
            var held = generation == Interlocked.Read(ref sessionGeneration) ? tokens : null;
            if (held is null) throw new SessionChangedException();
            // A token with more than a minute left, or one that cannot be renewed, is returned as
            // is; with five minutes left the stored token is not touched, with thirty seconds left
            // it is renewed.
            if (held.ExpiresAt - DateTimeOffset.UtcNow > RenewBefore || held.RefreshToken is null)
                return held.AccessToken;
            using (await store.LockAsync(cancellationToken))
            {
                var stored = LoadStoredSession();
                // A stored token for the same subject is preferred because another holder may have
                // rotated it since this one was adopted.
                var token = stored is not null && string.Equals(stored.Subject, held.Subject, StringComparison.Ordinal)
                    ? stored.RefreshToken : held.RefreshToken;
                TokenSet? renewed;
                try { renewed = await RenewWithRetriesAsync(token, cancellationToken); }
                catch (SessionLockedException e) { EnterLock(generation, e); throw; }
                if (generation != Interlocked.Read(ref sessionGeneration))
                    throw new SessionChangedException();
                if (renewed is null)
                {
                    lock (sessionSync)
                    {
                        // A refused renewal ends the session, but only when no other path has
                        // already moved the generation.
                        if (generation == sessionGeneration) SignOut();
                    }
                    throw new SessionChangedException();
                }
                // A renewal adopted under a moved generation is discarded rather than used.
                if (!Adopt(renewed, generation)) throw new SessionChangedException();
                return renewed.AccessToken;
            }
        }
        finally { renewalGate.Release(); }
    }

    /// <summary>
    /// Returns false, changing nothing, when the generation moved since the caller captured it.
    /// </summary>
    private bool Adopt(TokenSet obtained, long generation, bool beginSession = false)
    {
        lock (sessionSync)
        {
            if (generation != sessionGeneration) return false;
            // Starting a session moves the generation after the check, so delegates bound to the
            // previous generation stop working.
            if (beginSession) Interlocked.Increment(ref sessionGeneration);
            tokens = obtained;
            // The store is updated only when a refresh token came back; otherwise the previously
            // stored entry remains.
            if (obtained.RefreshToken is { } refreshToken)
            {
                var stored = new StoredSession(refreshToken, obtained.Subject);
                if (platformSessionScope is { } scope) store.Save(scope, stored);
                else store.Save(Tenant.Issuer, stored);
            }
            return true;
        }
    }

    private async Task RevokeQuietlyAsync(string refreshToken)
    {
        // Transport failures are ignored because the local session is already gone;
        // CancellationToken.None keeps the revocation independent of any caller.
        try { await oidc.RevokeAsync(refreshToken, CancellationToken.None).ConfigureAwait(false); }
        catch (HttpRequestException) { }
    }

    /// <summary>The development stack's handler: a certificate the system
    /// trusts, or exactly the one in the development CA file.</summary>
    private static HttpClientHandler PinnedHandler(string? caFile)
    {
        var handler = new HttpClientHandler();
        // Without a CA file the handler keeps the platform's default certificate validation.
        if (caFile is null) return handler;
        var pinned = X509Certificate2.CreateFromPem(File.ReadAllText(caFile));
        var expected = pinned.RawData;
        // A certificate is accepted when the system validation reports no errors, or when the
        // presented certificate equals the one in the file byte for byte.
        handler.ServerCertificateCustomValidationCallback = (_, presented, _, errors) =>
            errors == SslPolicyErrors.None ||
            (presented is not null && presented.RawData.AsSpan().SequenceEqual(expected));
        return handler;
    }

    /// <summary>Reads the signed-in context from the cell and, when it belongs
    /// to this tenant, builds the principal and the workspace readers.</summary>
    private async Task ReadContextAsync(CancellationToken cancellationToken)
    {
        // Pin the session these tokens and this subject belong to: the
        // requests below may finish after the session was signed out.
        var generation = Interlocked.Read(ref sessionGeneration);
        // A snapshot of the tokens; a null value means nothing is signed in and there is nothing
        // to read.
        var set = tokens;
        if (set is null) return;
        var subject = AccountLabel(set.Subject);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(ContextEndpoint, UriKind.Relative));
        // The tenant id is sent as a header in the hyphenated "D" format on every context request.
        request.Headers.Add("X-Tenant-Id", Tenant.TenantId.ToString("D"));
        HttpStatusCode status;
        string body;
        try
        {
            // BearerAsync may renew the token first, or throw if the session changed or became
            // locked.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
                await BearerAsync(generation, cancellationToken));
            using var response = await cell.SendAsync(request, cancellationToken);
            status = response.StatusCode;
            body = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (SessionChangedException) { return; }
        catch (SessionLockedException) { return; }
        catch (HttpRequestException e)
        {
            Unreachable(generation, $"The cell at {Tenant.Cell} could not be reached.", e.Message);
            return;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            Unreachable(generation, $"The cell at {Tenant.Cell} did not answer in time.",
                Tenant is ProductionTenant
                    ? "Check your internet connection and try again. Contact support if the service remains unavailable."
                    : "Is the stack up? ops/local/host.sh status.");
            return;
        }

        IReadOnlyList<string> modules = [];
        // Capabilities are asked for only on an OK context and only for production tenants in
        // operations mode.
        if (status == HttpStatusCode.OK && Tenant is ProductionTenant released && released.AccessMode == "operations")
        {
            var capabilities = await new CellClient(cell, Tenant.TenantId,
                    token => BearerAsync(generation, token))
                .GetAsync<ModuleCapabilities>("api/v1/capabilities", cancellationToken);
            // Only a transport failure ends the read; other failures leave the module list empty.
            if (capabilities.Failure is { Status: FailureStatus.Transport } transportFailure)
            {
                Unreachable(generation, $"The cell at {Tenant.Cell} could not be reached.", transportFailure.Detail);
                return;
            }
            // The reply counts only if it names this tenant; modules are filtered to the four
            // known names and deduplicated, so ["sales", "sales", "hr"] becomes ["sales"].
            if (capabilities.Value is { Modules: { } offered } contract && contract.TenantId == Tenant.TenantId)
            {
                modules = offered.Where(module => module is "inventory" or "purchasing" or "sales" or "files").Distinct(StringComparer.Ordinal).ToArray();
            }
        }

        lock (sessionSync)
        {
            // A sign-out or new session during the requests above discards everything read here.
            if (generation != sessionGeneration) return;
            var message = ApiProblem.CodeOf(body);
            // The body is parsed with the customer or the platform parser by the bound path, and
            // only for an OK status.
            var context = !IsPlatformAdmin && status == HttpStatusCode.OK ? TenantContext.Parse(body) : null;
            var platform = IsPlatformAdmin && status == HttpStatusCode.OK
                ? PlatformTenantContext.Parse(body, Tenant.TenantId) : null;
            switch (status)
            {
                // An OK answer is accepted only when a platform context parsed or the customer
                // context names this tenant; an OK for another tenant falls through to the
                // unreachable report below.
                case HttpStatusCode.OK when platform is not null || context?.TenantId == Tenant.TenantId:
                    (Masters as CachedMastersReader)?.EndSession();
                    Context = context;
                    PlatformContext = platform;
                    ReleasedModules = modules;
                    // The platform context builds the principal when present, otherwise the
                    // customer context, which the case guard ensures is non-null.
                    current = platform?.ToPrincipal(Tenant, subject, set.AuthenticationMethods)
                        ?? context!.ToPrincipal(Tenant, subject, set.AuthenticationMethods);
                    // Every reader's bearer delegate is bound to this generation, so after a
                    // sign-out it throws SessionChangedException instead of borrowing a later
                    // session's token.
                    Ledger = new HttpLedgerReader(cell, Tenant.TenantId, token => BearerAsync(generation, token));
                    // The reference cache is per tenant and per current user, and sits behind the
                    // masters reader.
                    var cache = ProtectedReferenceCache.ForCurrentUser(Tenant.TenantId);
                    Cache = cache;
                    Masters = new CachedMastersReader(new HttpMastersReader(cell, Tenant.TenantId,
                        token => BearerAsync(generation, token)), cache, null);
                    Inventory = new HttpInventoryReader(cell, Tenant.TenantId,
                        token => BearerAsync(generation, token));
                    Purchase = new HttpPurchaseReader(cell, Tenant.TenantId,
                        token => BearerAsync(generation, token));
                    Sales = new HttpSalesReader(cell, Tenant.TenantId,
                        token => BearerAsync(generation, token));
                    Boms = new HttpBomReader(cell, Tenant.TenantId,
                        token => BearerAsync(generation, token));
                    People = new HttpPeopleReader(new CellClient(cell, Tenant.TenantId,
                        token => BearerAsync(generation, token)));
                    (Files as IDisposable)?.Dispose();
                    Files = new HttpFilesReader(new CellClient(cell, Tenant.TenantId,
                        token => BearerAsync(generation, token)));
                    CompanySetup = new CompanySetupWriter(new CellClient(cell, Tenant.TenantId,
                        token => BearerAsync(generation, token)));
                    PartySetup = new PartySetupWriter(new CellClient(cell, Tenant.TenantId,
                        token => BearerAsync(generation, token)));
                    Arap = new HttpArapReader(new CellClient(cell, Tenant.TenantId,
                        token => BearerAsync(generation, token)));
                    // sessionKept is false: this is a live session, not one kept through an
                    // outage.
                    Report = new SessionReport(
                        SessionState.SignedIn, $"{subject} · {current.Permissions.Count} permission(s) from the cell",
                        platform is null
                            ? $"Cell {context!.CellId} resolved membership revision {context.MembershipRevision} in {context.DatabaseName} at directory epoch {context.DirectoryEpoch}. Roles and permissions below are what that database holds for this subject, read just now."
                            : $"Platform admin access to {Tenant.DisplayName}, verified by cell {platform.CellId}. Access {platform.AccessId:D} is audited under your workforce identity; no customer membership is used. Setup-only and business approval rules still apply.",
                        SourceLabel(), IsPlatformAdmin, false);
                    Changed?.Invoke(this, EventArgs.Empty);
                    return;
                // Only this error code means the subject lacks access to the tenant; other 403
                // answers fall through to the unreachable report.
                case HttpStatusCode.Forbidden when message == "tenant_access_denied":
                    Context = null;
                    Publish(SessionState.Denied,
                        IsPlatformAdmin ? "Platform admin access was refused"
                            : $"{subject} is not a member of {Tenant.DisplayName}",
                        IsPlatformAdmin
                            ? "Your workforce account or this tenant is not currently eligible for platform access. Sign in again or contact support."
                            : "Your account is signed in but has not been given access to this company. Contact your administrator.",
                        keepPrincipal: false);
                    return;
                // A 401 means the bearer itself was refused, so the principal is dropped but the
                // tokens stay held.
                case HttpStatusCode.Unauthorized:
                    Context = null;
                    Publish(SessionState.Denied, "The cell did not accept the token",
                        $"HTTP 401 {message ?? "(no code)"}: the bearer was refused before tenant access was considered.",
                        keepPrincipal: false);
                    return;
            }
            // Any other status, or an OK that failed its guard, is reported as unreachable with
            // the status, error code and a body excerpt.
            Unreachable(generation,
                $"The cell answered HTTP {(int)status}{(message is null ? string.Empty : " " + message)}.",
                Excerpt(body));
        }
    }

    /// <summary>
    /// A short label for the signed-in subject: the development phone number
    /// for the development tenant's default subject, otherwise the tail of the
    /// subject.
    /// </summary>
    private string AccountLabel(string subject)
    {
        // For the development tenant's default subject with a phone, the phone is shown; a subject
        // of eight characters or fewer is shown whole; a 12-character subject "abcd12345678"
        // becomes "account …12345678".
        switch (IsPlatformAdmin)
        {
            case false when Tenant is DevelopmentTenant { Phone: { } phone } dev &&
                            string.Equals(subject, dev.DefaultSubject, StringComparison.Ordinal):
                return phone;
            case false when subject.Length <= 8:
                return subject;
            case false:
                return string.Create(CultureInfo.InvariantCulture, $"account …{subject[^8..]}");
            default:
                // Math.Min keeps the slice in range for admin subjects shorter than eight
                // characters.
                return string.Create(CultureInfo.InvariantCulture,
                    $"platform admin …{subject[^Math.Min(subject.Length, 8)..]}");
        }
    }
    /// <summary>Reports that the issuer or cell could not be reached. A session
    /// that is still held keeps its principal and reconnects on its own.</summary>
    private void Unreachable(long generation, string headline, string detail)
    {
        lock (sessionSync)
        {
            // A report from a session that has since moved is dropped.
            if (generation != sessionGeneration) return;
            var kept = tokens is not null;
            // With no tokens and no stored session there is nothing to reconnect, so a plain
            // unreachable state is shown without a loop.
            if (!kept && LoadStoredSession() is null)
            {
                Publish(SessionState.Unreachable, headline, detail, keepPrincipal: false,
                    generation: generation);
                return;
            }
            // Otherwise the session counts as kept: the principal stays only while tokens are
            // held, and a reconnect loop is started.
            Publish(SessionState.Unreachable, "Offline — reconnecting",
                headline + " You are still signed in; Dalvodor will reconnect on its own. " + detail,
                keepPrincipal: kept, generation: generation, sessionKept: true);
            ScheduleReconnect(generation);
        }
    }

    /// <summary>
    /// Holds the generation whose reconnect loop is running; -1 means none is running.
    /// </summary>
    private long reconnectGeneration = -1;

    /// <summary>One reconnect loop per holder generation: the loop finds the
    /// session by whichever road still works — a live token against the cell,
    /// or a silent renewal.</summary>
    private void ScheduleReconnect(long generation)
    {
        // Swapping in the generation returns the old value; if it already equalled this
        // generation, a loop for it is running and no second loop starts.
        if (Interlocked.Exchange(ref reconnectGeneration, generation) == generation) return;
        _ = ReconnectAsync(generation);
    }

    private async Task ReconnectAsync(long generation)
    {
        try
        {
            var attempt = 0;
            while (true)
            {
                // The delay index stops at the last entry: attempts one to four wait 5, 15, 30 and
                // 60 seconds, and every later attempt waits 60.
                await Task.Delay(ReconnectDelays[Math.Min(attempt++, ReconnectDelays.Count - 1)], lifetime.Token);
                // The loop stops once the session moved or something else changed the state away
                // from Unreachable.
                if (generation != Interlocked.Read(ref sessionGeneration) ||
                    Report.State != SessionState.Unreachable) return;
                try
                {
                    // Without tokens the stored session is renewed silently; with tokens the
                    // context is read again, renewing the token if needed.
                    if (tokens is null) await TrySilentSignInAsync(lifetime.Token);
                    else await ReadContextAsync(lifetime.Token);
                }
                catch (HttpRequestException) { }
                // A successful attempt leaves the Unreachable state and ends the loop; a failure
                // publishes Unreachable again and the loop continues.
                if (Report.State != SessionState.Unreachable) return;
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        finally { Interlocked.CompareExchange(ref reconnectGeneration, -1, generation); }
    }

    /// <summary>Headline/detail only: nothing here ever receives business fields.
    /// Unless <paramref name="keepPrincipal"/>, the principal is dropped and the
    /// readers released.</summary>
    private void Publish(SessionState state, string headline, string detail, bool keepPrincipal,
        long? generation = null, bool sessionKept = false)
    {
        lock (sessionSync)
        {
            // A null generation publishes unconditionally; a given one is dropped when the session
            // moved.
            if (generation is { } wanted && wanted != sessionGeneration) return;
            if (!keepPrincipal)
            {
                // Released rows must not answer catalogue questions after the
                // session is gone.
                (Masters as CachedMastersReader)?.EndSession();
                Context = null;
                PlatformContext = null;
                current = Principal.SignedOut(Tenant.DisplayName, Tenant.LegalName);
                Ledger = null;
                Masters = null;
                Inventory = null;
                Purchase = null;
                Sales = null;
                Boms = null;
                People = null;
                (Files as IDisposable)?.Dispose();
                Files = null;
                CompanySetup = null; PartySetup = null; Arap = null;
                ReleasedModules = [];
            }
            // Lock details live only while the state is Locked.
            if (state != SessionState.Locked) { Lock = null; lockChallenge = null; }
            Report = new SessionReport(state, headline, detail, SourceLabel(), IsPlatformAdmin, sessionKept);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The issuer, then the cell address joined to the context endpoint, formatted with the
    /// invariant culture.
    /// </summary>
    private string SourceLabel() =>
        string.Create(CultureInfo.InvariantCulture, $"{Tenant.Issuer} → {Tenant.Cell}{ContextEndpoint}");

    private string SignInDetail() => IsPlatformAdmin
        ? string.Create(CultureInfo.CurrentCulture, $"Sign in to {Tenant.DisplayName} as a platform admin with Google and a second factor; your browser will open.") : string.Create(CultureInfo.CurrentCulture, $"Sign in to {Tenant.DisplayName} using the phone or Google option offered in your browser.");
    /// <summary>The stored-session clear, addressed to whichever scope the
    /// current access path files it under.</summary>
    private void ClearStoredSession()
    {
        // The admin scope takes precedence, matching where Adopt saved the token.
        if (platformSessionScope is { } scope) { store.Clear(scope); return; }
        store.Clear(Tenant.Issuer);
    }

    /// <summary>A trimmed excerpt of a response body for display.</summary>
    private static string Excerpt(string body)
    {
        // A blank body shows as "(empty body)"; otherwise the trimmed body is cut to 240
        // characters plus an ellipsis, so a 300-character body becomes 241 characters.
        if (string.IsNullOrWhiteSpace(body)) return "(empty body)";
        var text = new StringBuilder(body.Trim());
        if (text.Length > 240) { text.Length = 240; text.Append('…'); }
        return text.ToString();
    }

    /// <summary>
    /// Deriving from HttpRequestException means any catch of HttpRequestException, such as the one
    /// in ReconnectAsync, also catches a session change.
    /// </summary>
    private sealed class SessionChangedException() :
        HttpRequestException("The session ended. Sign in again.");

    /// <summary>
    /// The shape of the capabilities reply; ReadContextAsync accepts it only when TenantId matches
    /// the bound tenant.
    /// </summary>
    private sealed record ModuleCapabilities(Guid TenantId, string[] Modules);
}
