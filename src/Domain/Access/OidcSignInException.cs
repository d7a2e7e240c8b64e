/*
 * Carries the token set from an OIDC sign-in and defines the exception for a failed one. The
 * exception's message falls back to the error code when no description is given.
 */
using System;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

public sealed record TokenSet(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt,
    string Subject,
    string AuthenticationMethods);

public sealed class OidcSignInException(string error, string? description) : Exception(description ?? error)
{
    public string Error { get; } = error;
}
