using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dalvodor.Windows.ClientGate.Domain.Access;

namespace Dalvodor.Windows.ClientGate.Domain;

/// <summary>
/// The phase-1b client-path: an already-injected <see cref="HttpClient"/> aimed at a cell's
/// router origin, carrying the session bearer and the active tenant header on every request.
///
/// The HttpClient (connection pool, timeout) is owned by the shell, which injects it; this class never
/// constructs one.
///
/// Error taxonomy: every answer other than 200 or 201 is a <see cref="CellResult{T}"/>
/// failure that carries the issuer's <c>application/problem+json</c> <c>code</c> verbatim as the reason, so a
/// refusal stays visible next to its consequence and the client's tests can wait for a machine reason
/// instead of scraping display text. A transport failure (cell unreachable, timeout, connection refused)
/// is surfaced separately as <c>code: unreachable</c>, still no exception.
/// </summary>
public sealed class CellClient(HttpClient cell, Guid tenantId, Func<CancellationToken, Task<string>> bearer)
{
    /// <summary>
    /// Web defaults use camelCase names, match them case-insensitively and accept numbers written
    /// as strings.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>The active tenant every request is asking about.</summary>
    public Guid TenantId => tenantId;

    public Task<CellResult<T>> GetAsync<T>(string path, CancellationToken cancellationToken) where T : class =>
        SendAsync<T>(HttpMethod.Get, path, body: null, cancellationToken);

    /// <summary>
    /// Sends one request to the cell and folds every outcome into a typed result.
    /// </summary>
    public async Task<CellResult<T>> SendAsync<T>(
        HttpMethod method,
        string path,
        string? body,
        CancellationToken cancellationToken,
        Guid? idempotencyKey = null) where T : class
    {
        string token;
        try
        {
            // ConfigureAwait(true) resumes on the caller's context, so a call from the WPF UI
            // thread continues there.
            token = await bearer(cancellationToken).ConfigureAwait(true);
        }
        catch (HttpRequestException unreachable)
        {
            // Status 0 marks that no HTTP answer exists. Only HttpRequestException is folded here;
            // other failures of the bearer source still throw.
            return new(default, new CellFailure(FailureStatus.Transport, "unreachable", $"The issuer could not be reached: {unreachable.Message}"));
        }

        // The path must be relative and resolves against the injected client's BaseAddress. An
        // absolute string fails here with UriFormatException.
        using var request = new HttpRequestMessage(method, new Uri(path, UriKind.Relative));
        request.Headers.Authorization = new("Bearer", token);
        request.Headers.Add("X-Tenant-Id", tenantId.ToString("D"));
        if (idempotencyKey is { } key)
            request.Headers.Add("Idempotency-Key", key.ToString("D"));
        if (body is not null)
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        string text;
        int status;
        try
        {
            // Status and body are both read before the response is disposed at the end of this
            // block.
            using var response = await cell.SendAsync(request, cancellationToken).ConfigureAwait(true);
            status = (int)response.StatusCode;
            text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (HttpRequestException unreachable)
        {
            return new(default, new CellFailure(FailureStatus.Transport, "unreachable", $"The cell could not be reached: {unreachable.Message}"));
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new(default, new CellFailure(FailureStatus.Transport, "unreachable", "The cell did not answer in time."));
        }

        // Only 200 and 201 succeed. Any other 2xx is reported like a refusal, for example http_204
        // when the body names no code.
        if (status is 200 or 201)
        {
            try
            {
                // A body of JSON null gives empty_body, while an empty or non-JSON body throws and
                // gives unreadable_body.
                var parsed = JsonSerializer.Deserialize<T>(text, Json);
                return parsed is null
                    ? new CellResult<T>(default, new CellFailure(status, "empty_body", "The cell answered with no document."))
                    : new(parsed, null);
            }
            catch (JsonException malformed)
            {
                return new(default, new CellFailure(status, "unreadable_body", $"The cell's answer could not be read: {malformed.Message}"));
            }
        }

        // Any other status is a refusal: the issuer's problem code is the reason, else the bare status.
        var code = ApiProblem.CodeOf(text) ?? string.Create(CultureInfo.InvariantCulture, $"http_{status}");
        return new(default, new CellFailure(status, code, ProblemDetail(text) ?? "The cell refused the request."));
    }

    /// <summary>The <c>detail</c> member of an <c>application/problem+json</c> body, when there is one.</summary>
    static string? ProblemDetail(string? body) => ApiProblem.Member(body, "detail");
}

public sealed record CellFailure(int Status, string Code, string Detail)
{
    /// <summary>A domain refusal, as distinct from not reaching the cell at all.</summary>
    public bool IsRefusal => Status is >= 400 and < 500;
}

/// <summary>
/// One answer from the cell: the document on success, else the failure, never both.
/// </summary>
public sealed record CellResult<T>(T? Value, CellFailure? Failure = null)
{
    public bool Ok => Failure is null;
}

/// <summary>The <see cref="CellFailure.Status"/> values that are not HTTP statuses.</summary>
public static class FailureStatus
{
    /// <summary>No HTTP answer exists: the cell or the issuer could not be reached.</summary>
    public const int Transport = 0;
}

/// <summary>Reads <c>application/problem+json</c> bodies.</summary>
public static class ApiProblem
{
    /// <summary>The body's <c>code</c> member, or null when there is none or the body is not JSON.</summary>
    public static string? CodeOf(string? body) => Member(body, "code");

    /// <summary>A string member of a JSON object body, or null.</summary>
    internal static string? Member(string? body, string name)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind is JsonValueKind.Object
                && document.RootElement.TryGetProperty(name, out var member)
                && member.ValueKind is JsonValueKind.String
                    ? member.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
