/*
 * Writes a markdown evidence file for one gate run and adds sections to it as results come in.
 * StartRun is the only way to get an instance. It creates the evidence folder, names the file
 * after the local start time and writes a header with the OS version, process bitness, processor
 * count and runtime. Each Record overload builds one whole section in a StringBuilder and passes
 * it to Append. Append adds the text to Path under a lock, so sections from different tasks never
 * interleave.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Dalvodor.Windows.ClientGate.Printing;

namespace Dalvodor.Windows.ClientGate.Evidence;

/// <summary>
/// What the 10 000-row gate recorded, written down so that the evidence exists on disk and not only on
/// the screen. Written as markdown by hand in a fixed shape.
/// </summary>
public sealed class GateEvidenceLog
{
    /// <summary>
    /// Taken only by Append; there is one lock per log instance, and it orders the writes made
    /// through that instance.
    /// </summary>
    readonly Lock gate = new();

    /// <summary>
    /// Private so that only StartRun creates logs, which makes the header the first section of
    /// every file.
    /// </summary>
    GateEvidenceLog(string path) => Path = path;

    public string Path { get; }

    /// <summary>Opens a new run file stamped yyyyMMdd-HHmmss under the operator's evidence directory.</summary>
    public static GateEvidenceLog StartRun()
    {
        // Under the user's LocalApplicationData; CreateDirectory does nothing when the folder
        // already exists, so repeated runs reuse it.
        var directory = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalvodor", "ClientGate", "evidence");
        Directory.CreateDirectory(directory);

        // The name holds the local start time to the second, so files sort by start time in a
        // plain listing.
        var log = new GateEvidenceLog(System.IO.Path.Combine(
            directory, string.Create(CultureInfo.InvariantCulture, $"gate-run-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.md")));
        log.WriteHeader();
        return log;
    }

    void WriteHeader()
    {
        var sb = new StringBuilder();
        sb.AppendLine("# CLIENT-DESIGN-01 gate run");
        sb.AppendLine();
        // The two trailing spaces make a markdown hard line break, so these header lines render as
        // separate lines without blank lines between them.
        sb.Append(CultureInfo.InvariantCulture, $"Started {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}  ");
        sb.AppendLine();
        sb.Append(CultureInfo.InvariantCulture,
            $"Windows {Environment.OSVersion.Version}, {(Environment.Is64BitProcess ? "64-bit" : "32-bit")} process, {Environment.ProcessorCount} logical processors  ");
        sb.AppendLine();
        sb.Append(CultureInfo.InvariantCulture, $"Runtime {Environment.Version}  ");
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine("Sample data is generated in-process and is not tenant data. No account,");
        sb.AppendLine("token, machine name or user name is recorded here.");
        sb.AppendLine();
        Append(sb.ToString());
    }

    public void Record(GridObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        var sb = new StringBuilder();
        sb.AppendLine("## Grid");
        sb.AppendLine();
        // Only the time of day is written here; the date is in the header and in the file name.
        sb.Append(CultureInfo.InvariantCulture, $"- Observed at {observation.ObservedAt:HH:mm:ss}");
        sb.AppendLine();
        // Invariant N0 adds comma thousands separators: 10000 rows prints as "10,000".
        sb.Append(CultureInfo.InvariantCulture, $"- Rows: {observation.RowCount:N0}");
        sb.AppendLine();
        // F1 keeps one decimal place, so 12.34 ms prints as "12.3".
        sb.Append(CultureInfo.InvariantCulture, $"- Register generated in {observation.GenerationMilliseconds:F1} ms");
        sb.AppendLine();
        sb.Append(CultureInfo.InvariantCulture,
            $"- First painted frame {observation.FirstRenderMilliseconds:F1} ms after binding");
        sb.AppendLine();
        sb.Append(CultureInfo.InvariantCulture, $"- Note: {observation.Note}");
        sb.AppendLine();
        sb.AppendLine();
        Append(sb.ToString());
    }

    public void Record(PrintAttempt attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"## Print — {attempt.Kind}");
        sb.AppendLine();
        sb.AppendLine();
        sb.Append(CultureInfo.InvariantCulture, $"- Submitted at {attempt.SubmittedAt:HH:mm:ss}");
        sb.AppendLine();
        sb.Append(CultureInfo.InvariantCulture, $"- Queue: {attempt.QueueName}");
        sb.AppendLine();
        sb.Append(CultureInfo.InvariantCulture, $"- Driver: {attempt.Driver}");
        sb.AppendLine();
        sb.Append(CultureInfo.InvariantCulture, $"- Port: {attempt.Port}");
        sb.AppendLine();
        sb.Append(CultureInfo.InvariantCulture, $"- Spooler accepted: {(attempt.Succeeded ? "yes" : "NO")}");
        sb.AppendLine();
        // A job id of zero counts as no job, and the line is left out.
        if (attempt.SpoolerJobId != 0)
        {
            sb.Append(CultureInfo.InvariantCulture, $"- Spooler job: {attempt.SpoolerJobId}");
            sb.AppendLine();
        }
        // The size and hash lines appear only when the byte count is positive.
        if (attempt.PayloadBytes > 0)
        {
            sb.Append(CultureInfo.InvariantCulture, $"- Payload: {attempt.PayloadBytes:N0} bytes, sha256 `{attempt.PayloadSha256}`");
            sb.AppendLine();
        }
        sb.Append(CultureInfo.InvariantCulture, $"- {attempt.Detail}");
        sb.AppendLine();
        // Left blank for a person to fill in, because the spooler accepting a job says nothing
        // about what the device did.
        sb.AppendLine("- Physical outcome: _to be filled in by the operator looking at the device_");
        sb.AppendLine();
        Append(sb.ToString());
    }

    /// <summary>
    /// Each call opens the file, appends the text and closes it, and creates the file if it is
    /// missing.
    /// </summary>
    void Append(string text)
    {
        // Two grids and two print buttons can both report from their own tasks; a torn markdown file
        // proves nothing and is hard to notice, so writes are serialised.
        using (gate.EnterScope())
            File.AppendAllText(Path, text, Encoding.UTF8);
    }
}
