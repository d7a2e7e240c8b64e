/*
 * Shows a company's stored files in a folder tree with two smart entries (all stored files and the
 * bin), a searchable file list and a details pane, and lets a user with the right capabilities
 * make folders, upload, download, bin files and request a report email draft. Bind records the
 * service, company connection, write right and subject; when any of them changes it bumps the
 * fences, clears the page and starts LoadAsync. LoadAsync fetches the listing. Render rebuilds the
 * tree and calls RenderFiles, which calls RenderPane, and the shared fields view and selected
 * carry the open folder and chosen file between them. Each awaited service call first captures a
 * ticket and the service object and, after the await, acts only if they still match, so a result
 * that arrives after a rebind leaves the page alone.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Files;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// The company Files page: the folder tree, the files, an upload, a download and the bin.
/// </summary>
public partial class CompanyFilesView : UserControl
{
    // Folder and file glyphs.
    const string FolderGlyph = "\uE8B7";
    const string AllGlyph = "\uE8F1";
    const string BinGlyph = "\uE74D";
    const string DocumentGlyph = "\uE8A5";
    const string PictureGlyph = "\uEB9F";
    const string SheetGlyph = "\uE9F9";
    const string ArchiveGlyph = "\uF012";

    // The two smart folders, kept as their own values so selection can tell them from a real folder.
    static readonly object AllFiles = new();
    static readonly object Bin = new();

    /// <summary>
    /// Null whenever the principal lacks files.read, which disables every service action.
    /// </summary>
    IFilesReader reader;
    ITenantConnection connection;
    // The company connection belonging to the listing, used only to build a report link.
    ITenantConnection reportingConnection;
    /// <summary>
    /// The last listing that loaded successfully; null until the first load and after any access
    /// change.
    /// </summary>
    FileListing listing;
    /// <summary>
    /// The file shown in the details pane, written by OnFileChanged whenever the file list's
    /// selection moves.
    /// </summary>
    StoredFile selected;
    /// <summary>
    /// Bumped by Bind and by each LoadAsync with Interlocked; a load applies its result only if no
    /// later bump happened, so of two overlapping loads only the newest lands.
    /// </summary>
    long generation;
    /// <summary>
    /// Bumped only when Bind sees an access change; write actions capture it before awaiting and
    /// compare it through Current afterwards.
    /// </summary>
    long accessGeneration;
    string subject;
    bool canWrite;
    /// <summary>
    /// True while a folder create, upload or bin is in flight, which makes CanChange false so a
    /// second change can't start.
    /// </summary>
    bool mutating;
    /// <summary>
    /// Holds AllFiles, Bin or a FileFolder; RenderFiles filters by it and a new folder is made
    /// inside it.
    /// </summary>
    object view = AllFiles;

    /// <inheritdoc />
    public CompanyFilesView() : this(null) { }

    /// <summary>
    /// The optional dictionary is assigned before InitializeComponent so the markup and later
    /// FindResource calls resolve against it.
    /// </summary>
    internal CompanyFilesView(ResourceDictionary resources)
    {
        if (resources is not null)
        {
            Resources = resources;
        }

        InitializeComponent();
    }

    /// <summary>
    /// Every write control and drop target is gated on this, so writing needs the capability, no
    /// write in flight and a loaded listing.
    /// </summary>
    bool CanChange => canWrite && !mutating && reader is not null && listing is not null;

    /// <summary>
    /// True only if no access change has happened since the ticket was taken and the very same
    /// service object is still bound.
    /// </summary>
    bool Current(IFilesReader files, long ticket) =>
        ticket == accessGeneration && ReferenceEquals(files, reader);

    // Present the permitted service and refresh. Delivery is fenced by both the
    // subject-qualified access ticket and the exact service object.
    [SuppressMessage("Maintainability", "CA1502", Justification = "One access transition clears its fence, listing and file context.")]
    public void Bind(IFilesReader files, Principal who, ITenantConnection company = null)
    {
        ArgumentNullException.ThrowIfNull(who);
        // Without files.read the service is dropped, and the connection with it, so nothing below
        // can reach the server.
        files = who.Can("files.read") ? files : null;
        company = files is null ? null : company;
        var replaced = !ReferenceEquals(reader, files);
        // Id and key are both compared, so the same company id with a different key still counts
        // as a new scope.
        var scoped = connection?.TenantId != company?.TenantId
            || connection?.TenantKey != company?.TenantKey;
        var writable = files is not null && who.Can("files.write");
        // The non-short-circuit | evaluates every part; any single difference in service, company,
        // write right or subject is a change.
        var changed = replaced | scoped | (canWrite != writable) | (subject != who.SubjectId);
        reader = files;
        connection = company;
        canWrite = writable;
        subject = who.SubjectId;
        // A null service resets the page even when nothing else changed, so a page without read
        // access never shows old data.
        if (changed || files is null)
        {
            accessGeneration++;
            mutating = false;
            Interlocked.Increment(ref generation);
            // The open folder survives a change within the same company; if it's gone after the
            // reload, Render falls back to All files.
            if (scoped || files is null)
            {
                view = AllFiles;
            }

            reportingConnection = null;
            listing = null;
            selected = null;
            FolderForm.Visibility = Visibility.Collapsed;
            // SetMutating(true) may have disabled the form, and the in-flight action's finally
            // won't undo that once Current fails, so it's re-enabled here.
            FolderForm.IsEnabled = true;
            FolderNameInput.Clear();
            Working.Visibility = Visibility.Collapsed;
            ListTitle.Text = "All files";
            ListCount.Text = string.Empty;
            EmptyText.Visibility = Visibility.Collapsed;
            OutcomeText.Text = string.Empty;
            OutcomeCard.Visibility = Visibility.Collapsed;
            // With listing null, Render only clears the lists, and RenderPane shows "Nothing
            // selected".
            Render();
            RenderPane();
        }

        if (files is not null && changed)
        {
            // Started without awaiting; its own generation check discards the result if another
            // load or Bind comes first.
            LoadAsync();
        }
    }

    async Task LoadAsync()
    {
        var files = reader;
        if (files is null)
        {
            return;
        }

        // This load's ticket; any later Bind or LoadAsync bumps generation past it.
        var ticket = Interlocked.Increment(ref generation);
        var loadedCompany = connection;
        Working.Visibility = Visibility.Visible;
        var response = await files.ListAsync(true);
        // The result is dropped if a newer load or Bind has run, the service was replaced, or the
        // company id or key changed during the await.
        if (ticket != Interlocked.Read(in generation) || !ReferenceEquals(reader, files)
            || connection?.TenantId != loadedCompany?.TenantId
            || connection?.TenantKey != loadedCompany?.TenantKey)
        {
            return;
        }

        Working.Visibility = Visibility.Collapsed;
        // On failure the previous listing stays on screen and only the outcome card reports the
        // problem.
        if (response.Value is null)
        {
            ShowOutcome(FileWords.Describe(response.Failure), true);
            return;
        }

        listing = response.Value;
        // The report link uses the company this listing was loaded from, never a connection bound
        // later.
        reportingConnection = loadedCompany;
        Render();
        OutcomeText.Text = string.Empty;
        OutcomeCard.Visibility = Visibility.Collapsed;
    }

    [SuppressMessage("Maintainability", "CA1502", Justification = "Lays out the tree, the counts and the empty states together.")]
    void Render()
    {
        var loaded = listing;
        StorageCard.Visibility = loaded is not null && !loaded.StorageConnected
            ? Visibility.Visible : Visibility.Collapsed;
        RenderWriteAccess();
        RefreshButton.IsEnabled = reader is not null && !mutating;
        InsightHost.Children.Clear();
        // Detached while the list is rebuilt so clearing and reselecting doesn't run
        // OnFolderChanged, which would reset selected and re-render on every step.
        FolderList.SelectionChanged -= OnFolderChanged;
        FolderList.Items.Clear();
        if (loaded is null)
        {
            FileList.Items.Clear();
            FolderList.SelectionChanged += OnFolderChanged;
            return;
        }

        // Only "stored" files count as visible and only "binned" ones go to the bin; a file in any
        // other state is listed nowhere.
        var visible = loaded.Files.Where(file => file.State == "stored").ToArray();
        var binned = loaded.Files.Count(file => file.State == "binned");
        List<InsightItem> insights =
        [
            new InsightItem(visible.Length.ToString("N0", CultureInfo.CurrentCulture), visible.Length == 1 ? "file" : "files"),
            new InsightItem(FileTypes.Size(visible.Sum(file => file.SizeBytes)), "kept"),
            new InsightItem(loaded.Folders.Count.ToString("N0", CultureInfo.CurrentCulture), loaded.Folders.Count == 1 ? "folder" : "folders"),
        ];
        if (binned > 0)
        {
            insights.Add(new InsightItem(binned.ToString("N0", CultureInfo.CurrentCulture), "in the bin"));
        }

        InsightHost.Children.Add(InsightStrip.Build(this, insights));

        // The smart folders first, then the real ones depth first.
        FolderList.Items.Add(FolderItem(AllGlyph, "All files", visible.Length, AllFiles));
        foreach (var (folder, depth) in Tree(loaded.Folders))
        {
            FolderList.Items.Add(FolderItem(FolderGlyph, folder.Name,
                visible.Count(file => file.FolderId == folder.FolderId), folder, depth));
        }

        FolderList.Items.Add(FolderItem(BinGlyph, "Bin", binned, Bin));
        // Finds the entry for the open view by Same, so a folder object from an earlier listing
        // still matches its refreshed copy by id.
        var open = FolderList.Items.OfType<ListBoxItem>().FirstOrDefault(item => Same(item.Tag, view));
        if (open is null)
        {
            view = AllFiles;
        }

        // Setting this while the handler is detached means RenderFiles, called next, is the only
        // re-render.
        FolderList.SelectedItem = open ?? FolderList.Items[0];
        FolderList.SelectionChanged += OnFolderChanged;
        RenderFiles();
    }

    // The folders in order, each once, indented by depth.
    internal static IEnumerable<(FileFolder Folder, int Depth)> Tree(IReadOnlyList<FileFolder> folders)
    {
        // Only ids present in this listing count as parents.
        HashSet<Guid> known = new(folders.Select(folder => folder.FolderId));
        // A folder whose parent is missing from the listing is keyed as top level, so it still
        // appears; with no parent id, it also keys as top level.
        var children = folders.ToLookup(folder => folder.ParentId is Guid parent && known.Contains(parent)
            ? folder.ParentId : null);
        HashSet<Guid> seen = [];
        IEnumerable<(FileFolder, int)> Walk(Guid? parent, int depth)
        {
            // Siblings are ordered by name, ignoring case in the current culture.
            foreach (var folder in children[parent].OrderBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // A never-repeat walk resists a cyclic chain.
                if (!seen.Add(folder.FolderId))
                {
                    continue;
                }

                yield return (folder, depth);
                foreach (var below in Walk(folder.FolderId, depth + 1))
                {
                    yield return below;
                }
            }
        }

        // seen belongs to the returned sequence, so enumerating the same result a second time
        // yields nothing; Render enumerates it once. Only folders reachable from a top-level
        // folder are yielded.
        return Walk(null, 0);
    }

    void RenderFiles()
    {
        var loaded = listing;
        // Clearing the list and setting SelectedItem both raise OnFileChanged, which overwrites
        // selected, so the chosen file is captured first.
        var keep = selected;
        FileList.Items.Clear();
        if (loaded is null)
        {
            return;
        }

        // A real folder shows its stored files, the bin shows binned files of any folder, and All
        // files shows every stored file.
        IEnumerable<StoredFile> files = view switch
        {
            FileFolder folder => loaded.Files.Where(file => file.State == "stored" && file.FolderId == folder.FolderId),
            _ when ReferenceEquals(view, Bin) => loaded.Files.Where(file => file.State == "binned"),
            _ => loaded.Files.Where(file => file.State == "stored"),
        };
        // An empty search matches every name, since Contains with an empty string is always true.
        var search = SearchInput.Text.Trim();
        var shown = files.Where(file => file.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase))
            .OrderByDescending(file => file.StoredAt ?? file.CreatedAt).ToArray();
        ListTitle.Text = view is FileFolder open ? open.Name : ReferenceEquals(view, Bin) ? "Bin" : "All files";
        ListCount.Text = shown.Length.ToString("N0", CultureInfo.CurrentCulture) + " " + (shown.Length == 1 ? "file" : "files");
        foreach (var file in shown)
        {
            FileList.Items.Add(FileItem(file));
        }

        EmptyText.Visibility = shown.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The search message takes priority, then the bin's, and the drop hint only shows when
        // uploading is possible.
        EmptyText.Text = search.Length > 0
            ? "No file names match. Clear the search or choose another folder."
            : ReferenceEquals(view, Bin) ? "Nothing is in the bin."
            : loaded.StorageConnected && canWrite
            ? "No files here yet. Press Upload, or drag files from a folder on your computer and drop them here."
            : "No files here yet.";
        // Keep the chosen file if it is still shown, so the details pane does not jump about. No
        // match leaves nothing selected.
        FileList.SelectedItem = FileList.Items.OfType<ListBoxItem>()
            .FirstOrDefault(item => item.Tag is StoredFile candidate && candidate.FileId == keep?.FileId);
        RenderPane();
    }

    [SuppressMessage("Maintainability", "CA1502", Justification = "States each white-box fact the server returned.")]
    void RenderPane()
    {
        Facts.Children.Clear();
        PaneError.Visibility = Visibility.Collapsed;
        ReportActions.Visibility = Visibility.Collapsed;
        // The new-folder form takes the pane over, so no file facts or actions are drawn while
        // it's open.
        if (FolderForm.Visibility == Visibility.Visible)
        {
            FileActions.Visibility = Visibility.Collapsed;
            return;
        }

        var file = selected;
        if (file is null)
        {
            PaneTitle.Text = "Nothing selected";
            PaneNote.Text = canWrite && listing?.StorageConnected == true
                ? "Choose a file to download it, or drop files on the list to upload them into this folder."
                : "Choose a file to see its details.";
            FileActions.Visibility = Visibility.Collapsed;
            return;
        }

        PaneTitle.Text = file.Name;
        PaneNote.Text = file.State == "binned"
            ? "In the bin. It is kept, not erased, and no longer shown in its folder."
            : file.KindLabel + ", " + file.SizeLabel + ".";
        // Download and Bin are offered only for a stored file, never for one already in the bin.
        FileActions.Visibility = file.State == "stored" ? Visibility.Visible : Visibility.Collapsed;
        // The report action needs a bound service, the listing's company with a non-empty id and a
        // non-empty file id, the same checks OnReportFileClicked repeats.
        ReportActions.Visibility = reader is not null && reportingConnection?.TenantId is Guid reportCompany
            && reportCompany != Guid.Empty && file.FileId != Guid.Empty
            ? Visibility.Visible : Visibility.Collapsed;
        DownloadButton.IsEnabled = listing?.StorageConnected == true;
        // Run after enabling Download so a missing service turns it off again.
        RenderWriteAccess();
        PaneFacts.Heading(this, Facts, "About this file");
        PaneFacts.Fact(this, Facts, "Kind", file.KindLabel, false);
        PaneFacts.Fact(this, Facts, "Size", file.SizeLabel, false);
        PaneFacts.Fact(this, Facts, "Folder", listing?.Folders.FirstOrDefault(folder => folder.FolderId == file.FolderId)?.Name ?? "All files (no folder)", false);
        PaneFacts.Fact(this, Facts, "Uploaded", (file.StoredAt ?? file.CreatedAt).ToLocalTime().ToString("d MMM yyyy, HH:mm", CultureInfo.CurrentCulture), false);
        if (file.BinnedAt is DateTimeOffset binned)
        {
            PaneFacts.Fact(this, Facts, "Moved to the bin", binned.ToLocalTime().ToString("d MMM yyyy, HH:mm", CultureInfo.CurrentCulture), false);
        }

        // Always shown as not scanned; nothing on this page checks files for viruses.
        PaneFacts.PillFact(this, Facts, "Virus check", "Not scanned", TileTone.Warning);
        // Only the first 16 characters of the hash are shown, followed by an ellipsis.
        PaneFacts.Fact(this, Facts, "Fingerprint", file.Sha256[..16] + "…", true);
    }

    ListBoxItem FolderItem(string glyph, string name, int count, object tag, int depth = 0)
    {
        // Indented 14 units per tree level, so a folder at depth 2 sits 28 units in.
        DockPanel row = new() { Margin = new Thickness(depth * 14, 0, 0, 0) };
        TextBlock mark = new() { Text = glyph, Style = (Style)FindResource("Glyph"), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        // A zero count leaves the badge blank rather than showing 0.
        TextBlock badge = new() { Text = count == 0 ? string.Empty : count.ToString("N0", CultureInfo.CurrentCulture), Style = (Style)FindResource("CardSecondary"), VerticalAlignment = VerticalAlignment.Center };
        // The badge is docked right and added first, so the name, added last, fills the space left
        // between glyph and badge.
        DockPanel.SetDock(badge, Dock.Right);
        row.Children.Add(badge);
        row.Children.Add(mark);
        row.Children.Add(new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        ListBoxItem item = new() { Content = row, Tag = tag };
        // The spoken name always includes the count, even zero, such as "Reports, 0 files".
        AutomationProperties.SetName(item, name + ", " + count.ToString(CultureInfo.CurrentCulture)
            + " " + (count == 1 ? "file" : "files"));
        return item;
    }

    ListBoxItem FileItem(StoredFile file)
    {
        // A glyph on a tinted disc per kind, so a spreadsheet and a PDF are told apart at a glance.
        var (glyph, discResource, ink) = file.KindLabel switch
        {
            "Picture" => (PictureGlyph, "SeriesTrack", "Series1"),
            "Spreadsheet" => (SheetGlyph, "OkSoft", "Ok"),
            "ZIP archive" => (ArchiveGlyph, "Surface2", "Ink2"),
            "PDF document" => (DocumentGlyph, "CritSoft", "Crit"),
            _ => (DocumentGlyph, "AccentSoft", "Accent"),
        };

        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Border disc = new() { Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Margin = new Thickness(0, 0, 12, 0) };
        // Resource references rather than fixed brushes let the disc and glyph follow a theme
        // change.
        disc.SetResourceReference(Border.BackgroundProperty, discResource);
        TextBlock mark = new() { Text = glyph, Style = (Style)FindResource("Glyph"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        mark.SetResourceReference(TextBlock.ForegroundProperty, ink);
        disc.Child = mark;
        row.Children.Add(disc);

        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = file.Name, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = file.Name });
        text.Children.Add(new TextBlock { Text = file.KindLabel + "  ·  " + file.SizeLabel + "  ·  " + (file.StoredAt ?? file.CreatedAt).ToLocalTime().ToString("d MMM", CultureInfo.CurrentCulture), Style = (Style)FindResource("CardSecondary") });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        ListBoxItem item = new() { Content = row, Tag = file, Padding = new Thickness(8, 7, 8, 7) };
        AutomationProperties.SetName(item, file.Name + ", " + file.KindLabel + ", " + file.SizeLabel);
        return item;
    }

    void OnFolderChanged(object sender, SelectionChangedEventArgs e)
    {
        // Fires only for a real selection, not when the list is cleared.
        if (FolderList.SelectedItem is ListBoxItem item && item.Tag is object tag)
        {
            FolderForm.Visibility = Visibility.Collapsed;
            view = tag;
            // A new folder starts with no file chosen, so RenderFiles selects nothing and the pane
            // resets.
            selected = null;
            RenderFiles();
        }
    }

    void OnFileChanged(object sender, SelectionChangedEventArgs e)
    {
        selected = (FileList.SelectedItem as ListBoxItem)?.Tag as StoredFile;
        FolderForm.Visibility = Visibility.Collapsed;
        RenderPane();
    }

    void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // The guard skips text events raised before FileList is assigned.
        if (FileList is not null)
        {
            SearchPlaceholder.Visibility = SearchInput.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            RenderFiles();
        }
    }

    async void OnRefreshClicked(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    void OnReportFileClicked(object sender, RoutedEventArgs e)
    {
        // Quietly does nothing unless the same conditions that showed the report action still
        // hold.
        if (selected is not { } file || reader is null
            || reportingConnection is not { } tenantConnection
            || file.FileId == Guid.Empty || tenantConnection.TenantId == Guid.Empty)
        {
            return;
        }
        Uri uri;
        try
        {
            // FileReportDraft.Create can reject the ids or key with ArgumentException, which is
            // shown in the pane instead of opening anything.
            uri = FileReportDraft.Create(file.FileId, tenantConnection.TenantId, tenantConnection.TenantKey);
        }
        catch (ArgumentException)
        {
            ShowPaneError("The company connection could not be included in a report. Contact " + FileReportDraft.SupportEmail + ". No report was sent.");
            return;
        }
        try
        {
            // Shell execute hands the URI to whatever Windows has registered for it; the process
            // handle is disposed straight away.
            using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            ShowOutcome("An email draft was requested. Review it in your email app before sending. Dalvodor has not sent a report.", false);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // When no app can be opened, the user gets the address and every id needed to report
            // by hand.
            ShowPaneError("Windows could not open your email app. "
                + $"Email {FileReportDraft.SupportEmail} with company key {tenantConnection.TenantKey}, company ID {tenantConnection.TenantId:D}, and file ID {file.FileId:D}. No report was sent.");
        }
    }

    void OnNewFolderClicked(object sender, RoutedEventArgs e)
    {
        if (!CanChange)
        {
            return;
        }

        FolderForm.Visibility = Visibility.Visible;
        PaneTitle.Text = "New folder";
        // Inside the open folder; with All files or the bin open, the new folder goes to the top
        // level.
        PaneNote.Text = view is FileFolder parent
            ? "It will be made inside " + parent.Name + "."
            : "It will be made at the top level.";
        FolderNameInput.Clear();
        // RenderPane sees the form visible and hides the file actions without touching the title
        // and note set above.
        RenderPane();
        FolderNameInput.Focus();
    }

    void OnCancelFolderClicked(object sender, RoutedEventArgs e)
    {
        FolderForm.Visibility = Visibility.Collapsed;
        RenderPane();
        NewFolderButton.Focus();
    }

    void OnFolderNameKeyDown(object sender, KeyEventArgs e)
    {
        // Escape cancels and Enter submits; marking the key handled stops it going further.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            OnCancelFolderClicked(sender, e);
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            OnMakeFolderClicked(sender, e);
        }
    }

    async void OnMakeFolderClicked(object sender, RoutedEventArgs e)
    {
        if (!CanChange || reader is not { } files)
        {
            return;
        }

        var name = FolderNameInput.Text.Trim();
        if (name.Length == 0)
        {
            ShowPaneError("Give the folder a name.");
            return;
        }

        // Captured before the await so a Bind during the request is noticed.
        var ticket = accessGeneration;
        SetMutating(true);
        try
        {
            // A null parent id makes a top-level folder, which is the case for All files and the
            // bin.
            var response = await files.CreateFolderAsync((view as FileFolder)?.FolderId, name);
            // Stops if access changed or write was lost while the request ran.
            if (!Current(files, ticket) || !canWrite)
            {
                return;
            }

            if (response.Value is not { } folder)
            {
                ShowPaneError(FileWords.Describe(response.Failure));
                return;
            }

            FolderForm.Visibility = Visibility.Collapsed;
            // Set before reloading so Render finds the new folder by id and opens it.
            view = folder;
            await LoadAsync();
            if (!Current(files, ticket) || !canWrite)
            {
                return;
            }

            ShowOutcome("Made the folder " + folder.Name + ". It is open now: upload files into it.", false);
        }
        finally
        {
            // Reset only if still current; otherwise Bind has already cleared mutating for the new
            // access.
            if (Current(files, ticket))
            {
                SetMutating(false);
            }
        }
    }

    async void OnUploadClicked(object sender, RoutedEventArgs e)
    {
        if (!CanChange || listing?.StorageConnected != true)
        {
            return;
        }

        var files = reader;
        var ticket = accessGeneration;
        OpenFileDialog dialog = new()
        {
            Title = "Choose files to upload",
            Multiselect = true,
            Filter = FileTypes.DialogFilter,
            CheckFileExists = true,
        };
        // The dialog is modal, but access may change while it's open, so the ticket and write
        // right are checked again before uploading.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true && Current(files, ticket) && canWrite)
        {
            await UploadAsync(dialog.FileNames);
        }
    }

    void OnDragOver(object sender, DragEventArgs e)
    {
        // Drops are accepted only as copies into a real folder or All files, never into the bin.
        e.Effects = CanChange && e.Data.GetDataPresent(DataFormats.FileDrop)
            && listing?.StorageConnected == true && view is not null && !ReferenceEquals(view, Bin)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    async void OnDrop(object sender, DragEventArgs e)
    {
        if (CanChange && e.Data.GetData(DataFormats.FileDrop) is string[] dragged
            && listing?.StorageConnected == true && view is not null && !ReferenceEquals(view, Bin))
        {
            // File.Exists is false for directories, so dropped folders are skipped and only files
            // are uploaded.
            await UploadAsync(dragged.Where(File.Exists).ToArray());
        }
    }

    async Task UploadAsync(string[] paths)
    {
        if (!CanChange || reader is not { } files || listing?.StorageConnected != true || paths.Length == 0)
        {
            return;
        }

        // Captured once, so every file goes to the same folder even if the user opens another one
        // mid-upload.
        var folder = view as FileFolder;
        var ticket = accessGeneration;
        SetMutating(true);
        Working.Visibility = Visibility.Visible;
        List<string> problems = [];
        var uploaded = 0;
        // Progress reports back on this (UI) thread.
        Progress<string> progress = new(text =>
        {
            if (Current(files, ticket) && canWrite)
            {
                ListCount.Text = text;
            }
        });
        try
        {
            foreach (var path in paths)
            {
                // Files upload one at a time, in the order given.
                var result = await files.UploadAsync(path, folder?.FolderId, progress);
                if (!Current(files, ticket) || !canWrite)
                {
                    // An access change stops the remaining uploads.
                    break;
                }

                if (result.Value is not null)
                {
                    uploaded++;
                }
                else
                {
                    // Each failure is noted by file name, and the loop carries on with the next
                    // file.
                    problems.Add(Path.GetFileName(path) + ": " + FileWords.Describe(result.Failure));
                }
            }
        }
        finally
        {
            if (Current(files, ticket))
            {
                Working.Visibility = Visibility.Collapsed;
                SetMutating(false);
            }
        }

        if (!Current(files, ticket) || !canWrite)
        {
            return;
        }

        // Reloaded even when nothing uploaded, so the list and counts match the server.
        await LoadAsync();
        if (!Current(files, ticket) || !canWrite)
        {
            return;
        }

        var where = folder is null ? string.Empty : " to " + folder.Name;
        // For three paths with two successes into Invoices: "Uploaded 2 files to Invoices."
        // followed by the failed file's problem, styled as a warning.
        var done = uploaded == 0 ? "Nothing was uploaded."
            : "Uploaded " + uploaded.ToString(CultureInfo.CurrentCulture) + " " + (uploaded == 1 ? "file" : "files") + where + ".";
        ShowOutcome(problems.Count == 0 ? done : done + " " + string.Join(" ", problems), problems.Count > 0);
    }

    async void OnDownloadClicked(object sender, RoutedEventArgs e)
    {
        // Downloading needs read access only, so it doesn't check CanChange or set mutating.
        if (reader is not { } files || selected is not { } file)
        {
            return;
        }

        SaveFileDialog dialog = new()
        {
            Title = "Save the file",
            FileName = file.Name,
            AddExtension = false,
        };
        var ticket = accessGeneration;
        if (dialog.ShowDialog(Window.GetWindow(this)) != true || !Current(files, ticket))
        {
            return;
        }

        DownloadButton.IsEnabled = false;
        Working.Visibility = Visibility.Visible;
        try
        {
            var result = await files.DownloadAsync(file, dialog.FileName);
            if (!Current(files, ticket))
            {
                return;
            }

            // The success sentence says the saved file matched the stored file exactly and has not
            // been scanned for viruses.
            ShowOutcome(result.Value is null
                ? FileWords.Describe(result.Failure)
                : "Saved " + file.Name + " as " + dialog.FileName + ". It matched the stored file exactly. It has not been scanned for viruses.", result.Value is null);
        }
        finally
        {
            if (Current(files, ticket))
            {
                // Re-enabled only while storage is connected.
                DownloadButton.IsEnabled = listing?.StorageConnected == true;
                Working.Visibility = Visibility.Collapsed;
            }
        }
    }

    async void OnBinClicked(object sender, RoutedEventArgs e)
    {
        if (!CanChange || reader is not { } files || selected is not { } file)
        {
            return;
        }

        var ticket = accessGeneration;
        SetMutating(true);
        try
        {
            var result = await files.BinAsync(file);
            if (!Current(files, ticket) || !canWrite)
            {
                return;
            }

            if (result.Value is null)
            {
                ShowPaneError(FileWords.Describe(result.Failure));
                return;
            }

            // Cleared before the reload so nothing stays selected; the binned file has left the
            // current folder's list anyway.
            selected = null;
            await LoadAsync();
            if (!Current(files, ticket) || !canWrite)
            {
                return;
            }
            ShowOutcome($"Moved {file.Name} to the bin. It is kept, not erased, and can be found under Bin.", false);
        }
        finally
        {
            if (Current(files, ticket))
            {
                SetMutating(false);
            }
        }
    }

    void SetMutating(bool value)
    {
        mutating = value;
        // Disables the folder form and refresh while a write runs, then recomputes the write
        // controls through CanChange.
        FolderForm.IsEnabled = !value;
        RefreshButton.IsEnabled = reader is not null && !value;
        RenderWriteAccess();
    }

    // Writing is offered by capability, and uploading never while storage is unconfigured.
    void RenderWriteAccess()
    {
        // Visibility follows the capability alone, while enabling also needs CanChange, so a user
        // who can write sees the buttons greyed out during a write.
        NewFolderButton.Visibility = UploadButton.Visibility = BinButton.Visibility =
            canWrite ? Visibility.Visible : Visibility.Collapsed;
        UploadButton.IsEnabled = CanChange && listing?.StorageConnected == true;
        NewFolderButton.IsEnabled = MakeFolderButton.IsEnabled = BinButton.IsEnabled = CanChange;
        // Drag and drop follows the same gate as the buttons.
        FileList.AllowDrop = CanChange;
        if (reader is null)
        {
            DownloadButton.IsEnabled = false;
        }
    }

    void ShowPaneError(string sentence)
    {
        PaneError.Text = sentence;
        PaneError.Visibility = Visibility.Visible;
    }

    void ShowOutcome(string sentence, bool problem)
    {
        OutcomeText.Text = sentence;
        // Resource references keep the card's warning or success colours in step with the theme.
        OutcomeCard.SetResourceReference(Border.BackgroundProperty, problem ? "WarnSoft" : "OkSoft");
        OutcomeCard.SetResourceReference(Border.BorderBrushProperty, problem ? "WarnLine" : "OkLine");
        OutcomeCard.Visibility = Visibility.Visible;
    }

    // The two smart folders are the same object each time; a folder is matched by its id.
    static bool Same(object a, object b) =>
        ReferenceEquals(a, b) || (a is FileFolder first && b is FileFolder second && first.FolderId == second.FolderId);
}
