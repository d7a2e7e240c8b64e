using System.IO;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// The crash reports this machine holds: one folder in the operator's own profile, beside the
/// gate's evidence, that support can be pointed at.
/// </summary>
public sealed class CrashCapture(string folder)
{
    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dalvodor", "ClientGate", "crashes");

    public string Folder { get; } = folder;

    /// <summary>Keeps one report of a failure nothing handled: when, the program's version and the
    /// exception with its stack. A report that cannot be written is lost, not thrown.</summary>
    public void Record(Exception failure)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(
                Path.Combine(Folder, $"crash-{DateTimeOffset.Now:yyyyMMdd-HHmmss-fff}.txt"),
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}\nDalvodor ClientGate {typeof(CrashCapture).Assembly.GetName().Version}\n\n{failure}\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The reports in the folder, newest first; none while the folder is not made yet.</summary>
    public IReadOnlyList<CrashReport> Held() =>
        Directory.Exists(Folder)
            ? new DirectoryInfo(Folder).GetFiles()
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Select(file => new CrashReport(file.Name, file.Length))
                .ToList()
            : [];
}

/// <summary>One held crash report: its file name and size.</summary>
public sealed record CrashReport(string FileName, long Bytes);
