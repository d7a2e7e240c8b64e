using System.Net;
using Dalvodor.Windows.ClientGate.Domain.People;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.People;

/// <summary>The directory's one read of people and role catalogue together.</summary>
public sealed class PeopleDirectoryLoaderTests
{
    /// <summary>
    /// The roles read and the people read are told apart by the end of the path alone.
    /// </summary>
    private static HttpResponseMessage Answer(HttpRequestMessage request) => request.RequestUri!.AbsolutePath.EndsWith("/roles")
        ? CellStub.Reply(HttpStatusCode.OK, """{"roles":[],"permissions":[]}""")
        : CellStub.Reply(HttpStatusCode.OK, """[{"subject":"tenant:oidc:p-1","isMember":true,"roles":[]}]""");

    [Fact]
    public async Task ReadsThePeopleAndTheCatalogueTogether()
    {
        var cell = new CellStub(Answer);
        var directory = new PeopleDirectoryLoader();
        directory.Bind(new HttpPeopleReader(cell.Client()));

        var load = await directory.ReadAsync();

        Assert.Equal("tenant:oidc:p-1", Assert.Single(load!.People.Value!).Subject);
        Assert.True(load.Catalog.Ok);
        // Both reads are made, but their order is not fixed, so the paths are sorted before they
        // are compared.
        Assert.Equal(["/api/v1/people", "/api/v1/people/roles"], cell.Requests.Select(request => request.Path).Order());
    }

    [Fact]
    public async Task AnAnswerForADirectoryReboundMeanwhileIsDropped()
    {
        var directory = new PeopleDirectoryLoader();
        // Rebinding in the middle of the read leaves the answer belonging to a directory that no
        // longer holds this reader.
        var cell = new CellStub(request =>
        {
            directory.Bind(null);
            return Answer(request);
        });
        directory.Bind(new HttpPeopleReader(cell.Client()));

        // The answer is dropped and the result is null even though the requests were sent.
        Assert.Null(await directory.ReadAsync());
        Assert.NotEmpty(cell.Requests);
    }
}
