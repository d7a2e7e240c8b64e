namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>
/// A failure while signing in, such as the network refusing, TLS failing or discovery
/// returning garbage.
/// </summary>
public sealed class OidcSignInException : Exception
{
    /// <summary>
    /// What the provider named the failure, or <c>null</c>.
    /// </summary>
    public string? Error { get; }
}
