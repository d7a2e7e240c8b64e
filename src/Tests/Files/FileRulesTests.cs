/*
 * Unit checks of static file helpers: content type and kind word from a file name, readable sizes,
 * wording of cell refusals, and a support mail link that carries only ids.
 */
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Files;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Files;

/// <summary>The rules under the Files jobs: what may be kept, how it reads, and the report draft.</summary>
public sealed class FileRulesTests
{
    [Theory]
    [InlineData("Scan.JPG", "image/jpeg", "Picture")]
    [InlineData("stock.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Spreadsheet")]
    [InlineData("notes.txt", "text/plain", "Text")]
    [InlineData("setup.exe", null, "File")]
    [InlineData("README", null, "File")]
    public void KnowsTheKindsItKeeps(string name, string? contentType, string kind)
    {
        // The extension is matched without regard to case, as Scan.JPG shows. An unknown or
        // missing extension gives null, and octet-stream is then worded as "File".
        Assert.Equal(contentType, FileTypes.ContentTypeFor(name));
        Assert.Equal(kind, FileTypes.Describe(contentType ?? "application/octet-stream"));
    }

    /// <summary>
    /// 1023 stays in bytes. 1500 is about 1.46 KiB and shows as a whole "1 KiB". The upload limit
    /// shows with one decimal place.
    /// </summary>
    [Theory]
    [InlineData(1023, "1023 B")]
    [InlineData(1500, "1 KiB")]
    [InlineData(FileTypes.MaximumBytes, "50.0 MiB")]
    public void SaysASizeAPersonReads(long bytes, string words) => Assert.Equal(words, FileTypes.Size(bytes));

    /// <summary>
    /// A known code gets its own sentence. An unknown code is worded by its status: 0 (no answer)
    /// and 503 read as unreachable, 409 as a retry.
    /// </summary>
    [Theory]
    [InlineData("files_name_taken", 409, "There is already a folder")]
    [InlineData("unreachable", 0, "could not be reached")]
    [InlineData("something_new", 503, "could not be reached")]
    [InlineData("something_new", 409, "Refresh and try again")]
    public void SaysWhatARefusalMeans(string code, int status, string words) =>
        Assert.Contains(words, FileWords.Describe(new CellFailure(status, code, "detail")));

    [Fact]
    public void DraftsAReportToSupportWithOnlyTheIdentifiers()
    {
        var file = Guid.Parse("0196a1b2-0000-7000-8000-00000000f11e");

        var draft = FileReportDraft.Create(file, CellStub.Tenant, "acme-india");

        Assert.Equal("mailto", draft.Scheme);
        // The subject is percent-escaped, with spaces as %20 and the colon as %3A.
        Assert.StartsWith("mailto:" + FileReportDraft.SupportEmail + "?subject=Dalvodor%20ERP%3A%20report%20a%20company%20file&body=",
            draft.AbsoluteUri);
        Assert.Contains(Uri.EscapeDataString($"Company key: acme-india\r\nCompany ID: {CellStub.Tenant:D}\r\nFile ID: {file:D}\r\n"),
            draft.AbsoluteUri);
    }

    /// <summary>
    /// Each row breaks one rule: empty file id, empty tenant, a blank key, or a key holding a line
    /// break. ThrowsAny also accepts any type derived from ArgumentException.
    /// </summary>
    [Theory]
    [InlineData(false, true, "acme-india")]
    [InlineData(true, false, "acme-india")]
    [InlineData(true, true, " ")]
    [InlineData(true, true, "acme\r\nBcc: someone@else.example")]
    public void RefusesADraftWithoutCleanIdentifiers(bool hasFile, bool hasTenant, string companyKey) =>
        Assert.ThrowsAny<ArgumentException>(() => FileReportDraft.Create(
            hasFile ? Guid.NewGuid() : Guid.Empty, hasTenant ? CellStub.Tenant : Guid.Empty, companyKey));
}
