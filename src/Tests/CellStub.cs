using System.Net;
using System.Net.Http;
using System.Text;
using Dalvodor.Windows.ClientGate.Domain;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests;

/// <summary>
/// Stands in for the cell behind a reader: records each request (method, path with query, body)
/// and answers it with what the test says the cell would send.
/// </summary>
internal sealed class CellStub(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public static readonly Guid Tenant = Guid.Parse("6f1d2c3b-4a59-4e68-9d7c-0b1a2c3d4e5f");

    public List<(HttpMethod Method, string Path, string? Body, HttpRequestMessage Request)> Requests { get; } = [];

    /// <summary>Answers every request with the same status and JSON body.</summary>
    public static CellStub Answering(HttpStatusCode status, string json, string mediaType = "application/json") =>
        new(_ => Reply(status, json, mediaType));

    public static HttpResponseMessage Reply(HttpStatusCode status, string json, string mediaType = "application/json") =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, mediaType) };

    public static HttpResponseMessage Problem(HttpStatusCode status, string code) =>
        Reply(status, $$"""{"code":"{{code}}","detail":"Refused: {{code}}."}""", "application/problem+json");

    public HttpClient Http() => new(this) { BaseAddress = new Uri("https://cell.test/") };

    public CellClient Client() => new(Http(), Tenant, _ => Task.FromResult("token"));

    /// <summary>The one request the test expects, as method and path.</summary>
    public (HttpMethod Method, string Path, string? Body) Single()
    {
        var (method, path, body, _) = Assert.Single(Requests);
        return (method, path, body);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request.Method, request.RequestUri!.PathAndQuery, body, request));
        return answer(request);
    }
}
