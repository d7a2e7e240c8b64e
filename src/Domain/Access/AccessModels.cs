using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>Where sign-in stands: signed out, signing in, signed in, denied,
/// unreachable, or locked.</summary>
public enum SessionState
{
    /// <summary>
    /// Denied, Unreachable and Locked are separate outcomes, so the window can tell a refused
    /// sign-in apart from a service it could not reach.
    /// </summary>
    SignedOut,
    SigningIn,
    SignedIn,
    Denied,
    Unreachable,
    Locked,
}

/// <summary>
/// The browser step of sign-in: opens the authorization address.
/// </summary>
public delegate Task OpenBrowser(Uri authorizationUrl, CancellationToken cancellationToken);

/// <summary>The current principal, with notice when it changes.</summary>
public interface IAccessSource
{
    /// <summary>
    /// Changed is raised when Current is replaced; handlers should read Current again after it
    /// fires.
    /// </summary>
    Principal Current { get; }

    event EventHandler Changed;
}

/// <summary>The tenant a session connects to: its identity, names, issuer,
/// and the cell that serves it.</summary>
public interface ITenantConnection
{
    Guid TenantId { get; }

    string TenantKey { get; }

    string DisplayName { get; }

    string LegalName { get; }

    Uri Issuer { get; }

    /// <summary>
    /// Cell is the address of the service that serves this tenant, kept apart from the issuer that
    /// signs users in.
    /// </summary>
    Uri Cell { get; }

    string Source { get; }
}
