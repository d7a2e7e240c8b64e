/*
 * Tests CrashCapture.Held on a throwaway temp folder: the list is empty while the folder is
 * absent, then it lists files newest first by last-write time, with their sizes.
 */
using Dalvodor.Windows.ClientGate.Views;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Views;

/// <summary>The crash reports the session page lists.</summary>
public sealed class CrashCaptureTests
{
    [Fact]
    public void ListsTheHeldReportsNewestFirstAndNoneBeforeTheFolderIsMade()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Assert.Empty(new CrashCapture(folder).Held());
        Directory.CreateDirectory(folder);
        try
        {
            File.WriteAllText(Path.Combine(folder, "crash-b.txt"), "older");
            File.SetLastWriteTimeUtc(Path.Combine(folder, "crash-b.txt"), new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc));
            File.WriteAllText(Path.Combine(folder, "crash-a.txt"), "the newest");
            File.SetLastWriteTimeUtc(Path.Combine(folder, "crash-a.txt"), new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc));

            // The sizes are the byte counts of the ASCII texts written, 10 for "the newest" and 5
            // for "older". The order follows the times set on the files, not their names.
            Assert.Equal([new CrashReport("crash-a.txt", 10), new CrashReport("crash-b.txt", 5)], new CrashCapture(folder).Held());
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
