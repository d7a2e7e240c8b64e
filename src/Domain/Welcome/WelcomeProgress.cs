using System.IO;

namespace Dalvodor.Windows.ClientGate.Domain.Welcome;

/// <summary>
/// Remembers that this person has already received the welcome to Dalvodor on this PC.
///
/// The application never learns who the person is — it reads no name, account, or
/// email — so the page opens with its own sign-in and has the person recognise what
/// it is once. That recognition is all this remembers: a single flag in their own
/// profile, with no account, identifier, or content of any kind. A missing or
/// unreadable file simply leads to the page being shown again, which is the correct
/// fallback — nothing here is authoritative or ever leaves the PC.
/// </summary>
public sealed class WelcomeProgress
{
    /// <summary>
    /// The file must hold exactly this text to count as seen; a trailing newline or any other
    /// content reads as unseen. Changing the value shows the page again to everyone.
    /// </summary>
    private const string Version = "1";
    private readonly string path;

    public WelcomeProgress(string path)
    {
        this.path = path;
    }

    /// <summary>
    /// Setup and preview each have their own file, so seeing one does not mark the other as seen.
    /// </summary>
    public static WelcomeProgress ForCurrentUser(bool setup) =>
        new(Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Dalvodor", "ClientGate", setup ? "welcome-setup.seen" : "welcome-preview.seen"));

    public bool HasBeenSeen
    {
        get
        {
            try
            {
                return File.ReadAllText(path) == Version;
            }
            catch (IOException)
            {
                // A missing file or folder ends up here, because those exceptions derive from
                // IOException, and it means "not seen yet".
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    public void Remember()
    {
        try
        {
            // WriteAllText does not create folders, so the first write would fail without this.
            // GetDirectoryName is null only for a root path, where there is no folder to create.
            string? dir = Path.GetDirectoryName(path);
            if (dir != null)
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(path, Version);
        }
        catch (IOException)
        {
            // Losing this costs nothing but one repeat of the page.
        }
        catch (System.UnauthorizedAccessException)
        {
            // Likewise.
        }
    }
}
