using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Files;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Holds its own list once shown, so going to another page and back is just drawing what is already
/// here. Refresh is the way to ask for new files; nothing else fetches on a mere view change.
/// </summary>
public partial class CompanyFilesView : UserControl
{
    private const string FolderGlyph   = "\uE8B7";
    private const string AllGlyph      = "\uE8F1";
    private const string BinGlyph      = "\uE74D";
    private const string DocumentGlyph = "\uE8A5";
    private const string PictureGlyph  = "\uEB9F";
    private const string SheetGlyph    = "\uE9F9";
    private const string ArchiveGlyph  = "\uF012";

    private IFilesReader? reader;
    private FileListing? listing;
    private StoredFile? selected;
    /// <summary>
    /// Bumped by every LoadAsync; only the load holding the latest value may apply its result.
    /// </summary>
    private long generation;

    // Markers for the two views that are not a folder.
    private static readonly object AllFiles = new();
    private static readonly object Bin      = new();
    /// <summary>
    /// Either the AllFiles or Bin marker, both compared by reference, or the open FileFolder.
    /// </summary>
    private object view = AllFiles;

    public CompanyFilesView()
    {
        InitializeComponent();
    }

    /// <summary>Sets the session's reader and, when it is a different one, fetches its listing.</summary>
    public void Bind(IFilesReader? files, Principal who)
    {
        ArgumentNullException.ThrowIfNull(who);
        // Compared by reference, so binding the same reader again keeps the list without fetching.
        var changed = !ReferenceEquals(reader, files);
        reader = files;
        if (files is null)
        {
            // Without a reader nothing is shown, not even the files of the previous session.
            listing = null;
            Render();
            return;
        }
        if (changed)
            _ = LoadAsync();   // a different session, so never show the previous one's files
    }

    /// <summary>
    /// Every folder with its nesting depth, ordered by name under its parent. Depth comes from
    /// walking ParentId, and a parent this client does not hold counts as none, so such a folder
    /// is shown at the top level.
    /// </summary>
    internal static IEnumerable<(FileFolder folder, int depth)> Tree(
        IReadOnlyList<FileFolder> folders)
    {
        var known    = new HashSet<Guid>(folders.Select(folder => folder.FolderId));
        // Null is the key of the top level, so Walk(null, 0) starts there.
        var children = folders.ToLookup(folder => folder.ParentId is { } above && known.Contains(above)
                                                      ? above : (Guid?)null);
        var seen     = new HashSet<Guid>();
        return Walk(null, 0);

        IEnumerable<(FileFolder, int)> Walk(Guid? parent, int depth)
        {
            // Sibling order follows the current culture and ignores case.
            foreach (var folder in children[parent].OrderBy(folder => folder.Name,
                                                            StringComparer.CurrentCultureIgnoreCase))
            {
                if (!seen.Add(folder.FolderId))
                    continue;   // a parent cycle cannot loop the page forever
                yield return (folder, depth);
                foreach (var below in Walk(folder.FolderId, depth + 1))
                    yield return below;
            }
        }
    }
}
