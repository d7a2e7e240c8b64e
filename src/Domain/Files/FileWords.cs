/*
 * Turns a failed files call into a sentence a person reads. The CellFailure overload sends a null
 * failure straight to the unreachable message, and otherwise passes the failure's code and status
 * to the string overload. That overload matches known codes to fixed sentences. For any other code
 * it falls back by status: a server or transport failure gives the unreachable message, and
 * anything else gives a general retry message.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Files;

/// <summary>
/// What a refused file write says, in words a person reads.
/// </summary>
public static class FileWords
{
    /// <summary>
    /// A null failure and an unknown code with a server or transport status both use this text, so
    /// in both cases the person is told nothing changed and to try again.
    /// </summary>
    private const string Unreachable = "Dalvodor could not be reached just now. Nothing was changed; try again in a moment.";

    /// <summary>What a failed call said, in those words.</summary>
    public static string Describe(CellFailure? failure) =>
        failure is null ? Unreachable : Describe(failure.Code, failure.Status);

    /// <summary>
    /// What a reply's code says, in those words. Unknown codes fall back to a general message.
    /// </summary>
    public static string Describe(string? code, int status = 422)
    {
        // A listed code wins whatever the status, so "files_too_large" with status 500 still gets
        // the size sentence. A null or unlisted code reaches the default branch. With status 503
        // or FailureStatus.Transport it gives the unreachable message. With the default 422 it
        // gives the general message.
        return code switch
        {
            "files_type_refused" => "Dalvodor keeps PDFs, pictures, spreadsheets, Word documents, text and ZIP files. This kind of file can't be kept.",
            "files_too_large" => "The file is larger than 50 MB. Make it smaller or split it, then upload it again.",
            "files_storage_unavailable" => "File storage isn't connected yet. Files can be listed, but not uploaded or downloaded until it is.",
            "files_name_taken" => "There is already a folder with that name here. Choose another name.",
            "files_not_permitted" => "Only the person who uploaded this file, or a company administrator, can move it to the bin.",
            "files_not_member" => "Your account isn't a member of this company any more, so files can't be changed.",
            "files_folder_unknown" => "That folder no longer exists. Refresh and try again.",
            "files_file_unknown" => "That file no longer exists. Refresh and try again.",
            "files_upload_missing" => "The upload didn't finish. Upload the file again.",
            "files_upload_failed" => "The file couldn't be sent to storage. Check the connection and upload it again.",
            "files_size_mismatch" => "The file changed while it was being uploaded. Upload it again.",
            "files_state_invalid" => "This file isn't ready for that yet. Refresh and try again.",
            "files_checksum_mismatch" => "The downloaded file didn't match the one stored, so it wasn't saved. Download it again.",
            "files_download_failed" => "The file couldn't be fetched from storage. Check the connection and try again.",
            "files_event_id_conflict" => "That was already done in a different way. Refresh and try again.",
            "files_request_invalid" or "files_argument_invalid" => "Dalvodor couldn't accept that. Check the name (no / or \\) and try again.",
            "files_unreadable" => "The file couldn't be read from this computer. If it is open in another program, close it there and try again.",
            "tenant_setup_only" => "Files aren't switched on for this company yet.",
            _ => status >= 500 || status == FailureStatus.Transport ? Unreachable : "Dalvodor couldn't do that just now. Refresh and try again.",
        };
    }
}
