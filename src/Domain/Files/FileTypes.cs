using System.Globalization;
using System.IO;

namespace Dalvodor.Windows.ClientGate.Domain.Files;

/// <summary>
/// What Files accepts, said the way Files says it.
/// </summary>
public static class FileTypes
{
    /// <summary>The largest file it accepts, in bytes.</summary>
    public const long MaximumBytes = 52428800L;

    /// <summary>
    /// The container type a file path suggests, or null when the name gives no clue.
    /// </summary>
    public static string? ContentTypeFor(string? fileName) =>
        ByExtension.TryGetValue(Path.GetExtension(fileName ?? string.Empty), out var type) ? type : null;

    /// <summary>
    /// The filter an open-file dialog uses, so what Files keeps is what the dialog offers; a file of another kind is not stopped,
    /// only not offered.
    /// </summary>
    public static string DialogFilter
    {
        get
        {
            // Built from the same table ContentTypeFor reads, so adding an extension there also
            // offers it here, as "*.pdf;*.jpg;…" joined by semicolons.
            var extensions = string.Join(';', ByExtension.Keys.Select(extension => "*" + extension));
            // The filter is label|pattern pairs. The closing "All files" pair lets any other kind
            // still be picked.
            return "Files Dalvodor keeps|" + extensions + "|All files (*.*)|*.*";
        }
    }

    /// <summary>What a container type is called, in the words Files uses.</summary>
    public static string Describe(string contentType) => contentType switch
    {
        "application/pdf" => "PDF document",
        "image/jpeg" or "image/png" or "image/webp" or "image/heic" => "Picture",
        "text/csv" or "application/vnd.ms-excel" or "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" => "Spreadsheet",
        "application/msword" or "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => "Word document",
        "text/plain" => "Text",
        "application/zip" => "ZIP archive",
        _ => "File",
    };

    /// <summary>A length a person reads: bytes under a kibibyte, otherwise whole kibibytes or mebibytes with one decimal.</summary>
    public static string Size(long bytes)
    {
        // Zero and negative sizes land here too, as whole bytes such as "0 B".
        if (bytes < 1024)
        {
            return string.Create(CultureInfo.CurrentCulture, $"{bytes} B");
        }

        if (bytes < 1024L * 1024)
        {
            // N0 rounds to whole kibibytes and adds the current culture's group separator, so 1500
            // bytes reads "1 KiB".
            return string.Create(CultureInfo.CurrentCulture, $"{bytes / 1024.0:N0} KiB");
        }

        // MaximumBytes, 52428800, reads "50.0 MiB", matching the 50 MB in the refusal message. The
        // decimal mark follows the user's culture.
        return string.Create(CultureInfo.CurrentCulture, $"{bytes / (1024.0 * 1024):N1} MiB");
    }

    // The extensions Files keeps and the container types they stand for.
    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".webp"] = "image/webp",
        [".heic"] = "image/heic",
        [".csv"] = "text/csv",
        [".txt"] = "text/plain",
        [".xls"] = "application/vnd.ms-excel",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".zip"] = "application/zip",
    };
}
