using System.Net.Http;

namespace Dalvodor.Windows.ClientGate.Infrastructure;

/// <summary>
/// Counts the accepted writes so a test can assert that a read or a refusal sends none.
/// </summary>
/// <remarks>
/// Every request other than GET and HEAD that the inner handler answers with a success status is
/// counted. A refusal, a transport failure and every read leave the counter where it was.
/// </remarks>
public sealed class CellWriteCounter(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    private long accepted;

    /// <summary>Accepted writes since the counter was installed. Atomic, so a test can read it from the dispatcher.</summary>
    public long Accepted => Interlocked.Read(ref accepted);

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A transport failure or cancellation throws here and skips the increment.
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // PUT, DELETE and any other non-read method count, but only with a 2xx status.
        if (request.Method != HttpMethod.Get && request.Method != HttpMethod.Head && response.IsSuccessStatusCode)
            Interlocked.Increment(ref accepted);
        return response;
    }
}
