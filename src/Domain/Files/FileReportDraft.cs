/*
 * Builds a mailto link for reporting a company file, with a fixed subject and a body that names
 * the company key, company id and file id and asks the sender to describe the concern without
 * attaching the file or secrets.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Files;

internal static class FileReportDraft
{
    internal const string SupportEmail = "care@erp-support.example";

    internal static Uri Create(Guid fileId, Guid tenantId, string companyKey)
    {
        if (fileId == Guid.Empty)
        {
            throw new ArgumentException("A file identifier is required.", nameof(fileId));
        }

        if (tenantId == Guid.Empty)
        {
            throw new ArgumentException("A company identifier is required.", nameof(tenantId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(companyKey);
        // Control characters are refused because the key sits on its own line in the body, where a
        // CR or LF would add lines; keys over 128 characters are refused too.
        if (companyKey.Length > 128 || companyKey.Any(char.IsControl))
        {
            throw new ArgumentException("The public company key is invalid.", nameof(companyKey));
        }

        var body = $"Company key: {companyKey}\r\n" +
                   $"Company ID: {tenantId:D}\r\n" +
                   $"File ID: {fileId:D}\r\n\r\n" +
                   "Reason for reporting:\r\n\r\n" +
                   "Please describe the concern before sending. Do not attach the file or include confidential " +
                   "contents, passwords, verification codes or tokens.";
        return new Uri($"mailto:{SupportEmail}" +
                       $"?subject={Uri.EscapeDataString("Dalvodor ERP: report a company file")}" +
                       $"&body={Uri.EscapeDataString(body)}");
    }
}
