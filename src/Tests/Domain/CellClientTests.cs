/*
 * Checks how CellClient turns each kind of HTTP outcome into a CellResult. A 200 or 201 with a
 * readable body becomes a value, and any other status becomes a CellFailure carrying the problem
 * code. A null or unreadable success body becomes a failure with the success status, and a thrown
 * HttpRequestException becomes a transport failure rather than an exception.
 */
using System.Net;
using System.Net.Http;
using Dalvodor.Windows.ClientGate.Domain;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Domain;

/// <summary>How every answer of the cell folds into a <see cref="CellResult{T}"/>.</summary>
public sealed class CellClientTests
{
    /// <summary>
    /// A one-field record is enough to show that the lowercase name in the JSON lands in Name.
    /// </summary>
    private sealed record Named(string Name);

    [Theory]
    [InlineData(HttpStatusCode.OK)]
    [InlineData(HttpStatusCode.Created)]
    public async Task ReadsTheDocumentOfASuccessAndSendsTheTenantAndBearer(HttpStatusCode status)
    {
        var cell = CellStub.Answering(status, """{"name":"Stores"}""");

        var result = await cell.Client().SendAsync<Named>(HttpMethod.Post, "api/v1/things", "{}", default, Guid.Empty);

        Assert.True(result.Ok);
        Assert.Equal("Stores", result.Value!.Name);
        var request = Assert.Single(cell.Requests).Request;
        Assert.Equal("Bearer token", request.Headers.Authorization!.ToString());
        Assert.Equal(CellStub.Tenant.ToString("D"), Assert.Single(request.Headers.GetValues("X-Tenant-Id")));
        // Guid.Empty passed as the key is still sent as the Idempotency-Key header, in D format.
        Assert.Equal(Guid.Empty.ToString("D"), Assert.Single(request.Headers.GetValues("Idempotency-Key")));
    }

    /// <summary>
    /// A body that is not JSON, or is empty, falls back to the code http_ plus the status and a
    /// general detail. The 204 case shows that a status outside 200 and 201 counts as a refusal
    /// even though it is a success status.
    /// </summary>
    [Theory]
    [InlineData(422, """{"code":"item_code_taken","detail":"The code is in use."}""", "item_code_taken", "The code is in use.")]
    [InlineData(409, "not json", "http_409", "The cell refused the request.")]
    [InlineData(204, "", "http_204", "The cell refused the request.")]
    public async Task FoldsARefusalIntoItsProblemCode(int status, string body, string code, string detail)
    {
        var cell = CellStub.Answering((HttpStatusCode)status, body, "application/problem+json");

        var result = await cell.Client().GetAsync<Named>("api/v1/things", default);

        Assert.False(result.Ok);
        Assert.Null(result.Value);
        Assert.Equal(new CellFailure(status, code, detail), result.Failure);
    }

    /// <summary>
    /// The JSON literal null gives no object and so empty_body, while a truncated object gives
    /// unreadable_body; both keep the status 200.
    /// </summary>
    [Theory]
    [InlineData("null", "empty_body")]
    [InlineData("{", "unreadable_body")]
    public async Task FoldsAnUnusableSuccessIntoAFailure(string body, string code)
    {
        var result = await CellStub.Answering(HttpStatusCode.OK, body).Client().GetAsync<Named>("api/v1/things", default);

        Assert.Equal(code, result.Failure!.Code);
        Assert.Equal(200, result.Failure.Status);
    }

    [Fact]
    public async Task AnUnreachableCellIsATransportFailureNotAnException()
    {
        var cell = new CellStub(_ => throw new HttpRequestException("Connection refused"));

        var result = await cell.Client().GetAsync<Named>("api/v1/things", default);

        // The status is FailureStatus.Transport rather than an HTTP number, and IsRefusal is
        // false, so this failure is not treated as a refusal by the cell.
        Assert.Equal(FailureStatus.Transport, result.Failure!.Status);
        Assert.Equal("unreachable", result.Failure.Code);
        Assert.False(result.Failure.IsRefusal);
    }
}
