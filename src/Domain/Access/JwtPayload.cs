using System.Text.Json;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>
/// Reads the claims of a bearer token's payload for display. The token is not trusted:
/// tenant placement comes from the directory, identity from the Access Service
/// route. This only names what the client's own identity provider asserted.
/// </summary>
public static class JwtPayload
{
    public static string? Claim(string token, string name)
    {
        ArgumentNullException.ThrowIfNull(token);
        using var payload = Parse(token);
        return payload is not null
            && payload.RootElement.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
    }

    /// <summary>
    /// The authentication methods the client's own identity provider asserted, as the
    /// <c>amr</c> claim of the access token: e.g. <c>pwd,otp</c> for a password plus a
    /// one-time code. Displayed only, like every claim here — enforcement happens in the
    /// cells.
    /// </summary>
    public static string Methods(string token)
    {
        ArgumentNullException.ThrowIfNull(token);
        using var payload = Parse(token);
        if (payload is null)
        {
            return "not a JWT";
        }

        if (!payload.RootElement.TryGetProperty("amr", out var value))
        {
            return "none asserted";
        }

        // amr may be an array or a single string. Non-string entries are dropped, and an empty
        // result reads as none asserted.
        var methods = value.ValueKind switch
        {
            JsonValueKind.Array => value.EnumerateArray().Where(m => m.ValueKind == JsonValueKind.String)
                .Select(m => m.GetString()!).ToArray(),
            JsonValueKind.String => [value.GetString()!],
            _ => [],
        };

        return methods.Length == 0 ? "none asserted" : string.Join(",", methods);
    }

    /// <summary>
    /// Decodes the payload only and never checks the signature. Every malformed token yields null
    /// instead of an exception.
    /// </summary>
    private static JsonDocument? Parse(string token)
    {
        var segments = token.Split('.');
        // A compact JWT has exactly three dot-separated parts. Any other shape, such as a
        // five-part token, is not read.
        if (segments.Length != 3)
        {
            return null;
        }

        try
        {
            var encoded = segments[1].Replace('-', '+').Replace('_', '/');
            // Base64url drops the padding. (4 - n % 4) % 4 pads a 10-character segment with two
            // '=' and a 12-character one with none.
            encoded = encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '=');
            return JsonDocument.Parse(Convert.FromBase64String(encoded));
        }
        catch (FormatException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
