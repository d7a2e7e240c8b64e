/*
 * Draws the files page from the cached listing. LoadAsync fetches a listing, drops any result a
 * newer request has overtaken, and hands the rest to Render, which rebuilds the summary tiles and
 * the folder list, restores the open view and calls RenderFiles. RenderFiles filters and sorts the
 * files for that view and reselects the earlier file by FileId, then RenderPane draws either the
 * new-folder form or the chosen file's facts and actions. The fields view, selected and listing
 * carry state between these steps, and their order matters because clearing a list raises
 * selection events that rewrite them.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain.Files;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class CompanyFilesView
{
    private async Task LoadAsync()
    {
        // Copied so a Bind that swaps the reader during the await does not change which reader
        // this call used.
        var source = reader;
        if (source is null)
            return;
        // If one load takes ticket 4 and a refresh then takes ticket 5, the ticket-4 result
        // returns to find generation 5 and is dropped, leaving Working visible for the ticket-5
        // call to hide.
        var ticket = Interlocked.Increment(ref generation);
        Working.Visibility = Visibility.Visible;
        var fetched = await source.ListAsync(true, CancellationToken.None);
        if (ticket != Interlocked.Read(ref generation))
            return;
        Working.Visibility = Visibility.Collapsed;
        // On failure the previous listing stays on screen and only the warning is added.
        if (fetched.Value is null)
        {
            ShowOutcome(FileWords.Describe(fetched.Failure), true);
            return;
        }
        listing = fetched.Value;
        Render();
    }

    private void Render()
    {
        var light = listing;
        // The storage card shows only when a listing exists and its storage is not connected; with
        // no listing it is hidden.
        StorageCard.Visibility = light is { StorageConnected: false }
            ? Visibility.Visible : Visibility.Collapsed;
        UploadButton.IsEnabled    = light is { StorageConnected: true };
        NewFolderButton.IsEnabled = light is not null;

        InsightHost.Children.Clear();
        // Unhooked before the clear so neither the clear nor the reselection below fires
        // OnFolderChanged, which would reset selected and redraw early; both exits hook it back.
        FolderList.SelectionChanged -= OnFolderChanged;
        FolderList.Items.Clear();

        if (light is null)
        {
            FileList.Items.Clear();
            FolderList.SelectionChanged += OnFolderChanged;
            return;
        }

        // Files in any state other than stored or binned are left out of every count and every
        // view.
        var files      = light.Files.Where(file => file.State == "stored").ToArray();
        var binned     = light.Files.Count(file => file.State == "binned");
        var total      = files.Sum(file => file.SizeBytes);
        // Room for three tiles; the bin tile below makes a fourth only when something is binned.
        var insights   = new List<InsightItem>(3)
        {
            new(files.Length.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                files.Length == 1 ? "file" : "files", TileTone.Neutral),
            new(FileTypes.Size(total), "kept", TileTone.Neutral),
            // Only folders count: the bin is removed files, and binning one is not making a folder.
            new(light.Folders.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                light.Folders.Count == 1 ? "folder" : "folders", TileTone.Neutral)
        };
        if (binned > 0)
            insights.Add(new InsightItem(binned.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                "in the bin", TileTone.Neutral));
        InsightHost.Children.Add(InsightStrip.Build(this, insights));

        // The All files count is every stored file, including those inside folders.
        FolderList.Items.Add(FolderItem(AllGlyph, "All files", files.Length, AllFiles, 0));
        // Tree yields folders depth first, so each child row follows its parent. A folder's count
        // is only the files directly in it: a folder with one file and a subfolder holding two
        // shows 1.
        foreach (var (folder, depth) in Tree(light.Folders))
        {
            FolderList.Items.Add(FolderItem(FolderGlyph, folder.Name,
                files.Count(file => file.FolderId == folder.FolderId), folder, depth));
        }
        // Shown even when there is nothing in it.
        FolderList.Items.Add(FolderItem(BinGlyph, "Bin", binned, Bin, 0));
        // The earlier view is found again, a folder by its FolderId; when it is gone the first
        // row, All files, is selected and becomes the view.
        var open = FolderList.Items.OfType<ListBoxItem>().FirstOrDefault(item => Same(item.Tag, view));
        // Setting view here is needed because the selection below happens with OnFolderChanged
        // unhooked.
        if (open is null)
            view = AllFiles;
        FolderList.SelectedItem = open ?? FolderList.Items[0];
        FolderList.SelectionChanged += OnFolderChanged;
        RenderFiles();
    }

    /// <summary>
    /// The markers AllFiles and Bin match by reference; a folder from an earlier listing or from
    /// CreateFolderAsync is a different object, so folders match by FolderId.
    /// </summary>
    private static bool Same(object? a, object? b) =>
        a == b || a is FileFolder left && b is FileFolder right && left.FolderId == right.FolderId;

    private void RenderFiles()
    {
        var light = listing;
        // Clearing the list raises OnFileChanged, which overwrites selected, so the chosen file
        // is captured first.
        var keep = selected;
        FileList.Items.Clear();
        if (light is null)
            return;

        // A folder view shows its stored files, Bin shows binned files, and All files shows every
        // stored file; newest first, by StoredAt or CreatedAt when StoredAt is missing.
        var files = light.Files.Where(file => view is FileFolder folder
                          ? file.State == "stored" && file.FolderId == folder.FolderId
                          : view == Bin ? file.State == "binned"
                          : file.State == "stored")
                               .OrderByDescending(file => file.StoredAt ?? file.CreatedAt)
                               .ToArray();

        ListTitle.Text = view is FileFolder open ? open.Name : view == Bin ? "Bin" : "All files";
        // This replaces any upload progress text left in the same label.
        ListCount.Text = string.Create(System.Globalization.CultureInfo.CurrentCulture,
                                       $"{files.Length:N0} {(files.Length == 1 ? "file" : "files")}");
        foreach (var file in files)
            FileList.Items.Add(FileItem(file));

        EmptyText.Visibility = files.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The drag hint appears only when storage is connected, matching when OnDragOver accepts a
        // drop.
        EmptyText.Text = view == Bin
            ? "Nothing is in the bin."
            : light.StorageConnected
                ? "No files here yet. Press Upload, or drag files from a folder on your computer and drop them here."
                : "No files here yet.";

        // If the kept file is still listed, selecting its row raises OnFileChanged, which sets
        // selected again and redraws the pane; if not, no row is selected and selected stays as
        // the clear left it.
        FileList.SelectedItem = FileList.Items.OfType<ListBoxItem>()
                                        .FirstOrDefault(item => item.Tag is StoredFile candidate
                                                                && candidate.FileId == keep?.FileId);
        RenderPane();
    }

    // The pane: while making a folder it is that form; otherwise a file's facts and actions.
    private void RenderPane()
    {
        Facts.Children.Clear();
        PaneError.Visibility = Visibility.Collapsed;

        // The form takes precedence over any selected file until it is collapsed.
        if (FolderForm.Visibility == Visibility.Visible)
        {
            FileActions.Visibility = Visibility.Collapsed;
            return;
        }

        var file = selected;
        if (file is null)
        {
            PaneTitle.Text = "Nothing selected";
            PaneNote.Text  = listing is { StorageConnected: true }
                ? "Choose a file to download it, or drop files on the list to upload them into this folder."
                : "Choose a file to see its details.";
            FileActions.Visibility = Visibility.Collapsed;
            return;
        }

        PaneTitle.Text = file.Name;
        PaneNote.Text  = file.State == "binned"
            ? "In the bin. It is kept, not erased, and no longer shown in its folder."
            : string.Create(System.Globalization.CultureInfo.CurrentCulture,
                            $"{file.KindLabel}, {file.SizeLabel}.");
        // Download and bin are offered only for stored files, so a binned file shows facts without
        // actions.
        FileActions.Visibility = file.State == "stored" ? Visibility.Visible
                                                        : Visibility.Collapsed;
        // Download also needs connected storage, while Bin in the same actions stays available
        // without it.
        DownloadButton.IsEnabled = listing is { StorageConnected: true };

        PaneFacts.Heading(this, Facts, "About this file");
        PaneFacts.Fact(this, Facts, "Kind", file.KindLabel, false);
        PaneFacts.Fact(this, Facts, "Size", file.SizeLabel, false);
        // A file with no folder, or whose folder is not in this listing, is shown as in All files.
        PaneFacts.Fact(this, Facts, "Folder",
            listing?.Folders.FirstOrDefault(folder => folder.FolderId == file.FolderId)?.Name
            ?? "All files (no folder)", false);
        PaneFacts.Fact(this, Facts, "Uploaded",
            (file.StoredAt ?? file.CreatedAt).ToLocalTime().ToString("d MMM yyyy, HH:mm"), false);
        if (file.BinnedAt is { } at)
            PaneFacts.Fact(this, Facts, "Moved to the bin",
                at.ToLocalTime().ToString("d MMM yyyy, HH:mm"), false);
        // Always shown as not scanned; no scan result is read here.
        PaneFacts.PillFact(this, Facts, "Virus check", "Not scanned", TileTone.Warning);
        // The slice needs Sha256 to hold at least 16 characters, or it throws; the ellipsis marks
        // the shortened value.
        PaneFacts.Fact(this, Facts, "Fingerprint", file.Sha256[..16] + "…", true);
    }

    private ListBoxItem FolderItem(string glyph, string name, int count, object tag, int depth)
    {
        // Each nesting level indents 14 pixels, so a folder at depth 2 sits 28 pixels in.
        var docked = new DockPanel { Margin = new Thickness(depth * 14, 0, 0, 0) };
        var countLabel = new TextBlock
        {
            Text                = count == 0 ? string.Empty
                                    : count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
            Style               = (Style)FindResource("CardSecondary"),
            VerticalAlignment   = VerticalAlignment.Center
        };
        // Docked right before the other children are added, so the name, added last, fills the
        // remaining width and trims with an ellipsis.
        DockPanel.SetDock(countLabel, Dock.Right);
        docked.Children.Add(countLabel);
        docked.Children.Add(new TextBlock
        {
            Text = glyph, Style = (Style)FindResource("Glyph"),
            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
        });
        docked.Children.Add(new TextBlock
        {
            Text = name, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        var item = new ListBoxItem { Content = docked, Tag = tag };
        AutomationProperties.SetName(item, string.Create(System.Globalization.CultureInfo.CurrentCulture,
            $"{name}, {count} {(count == 1 ? "file" : "files")}"));
        return item;
    }

    // One line per file: its icon and its facts.
    private ListBoxItem FileItem(StoredFile file)
    {
        // Each known KindLabel picks a glyph and two brush resource keys; any other label falls
        // back to the document glyph with the accent brushes.
        var (glyph, background, foreground) = file.KindLabel switch
        {
            "Picture"         => ((string)PictureGlyph, "SeriesTrack",  "Series1"),
            "Spreadsheet"     => (SheetGlyph,           "OkSoft",       "Ok"),
            "ZIP archive"     => (ArchiveGlyph,         "Surface2",     "Ink2"),
            "PDF document"    => (DocumentGlyph,        "CritSoft",     "Crit"),
            _                 => (DocumentGlyph,        "AccentSoft",   "Accent")
        };

        var grid  = new Grid();
        // The badge column sizes to the badge, and the text column takes the rest of the width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var badge = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(9),
            Margin = new Thickness(0, 0, 12, 0)
        };
        // Brushes are set by resource key, so the badge follows later changes to those resources.
        badge.SetResourceReference(Border.BackgroundProperty, background);
        var icon = new TextBlock
        {
            Text = glyph, Style = (Style)FindResource("Glyph"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, foreground);
        badge.Child = icon;
        grid.Children.Add(badge);

        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock
        {
            Text = file.Name, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis
        });
        words.Children.Add(new TextBlock
        {
            Text = string.Create(System.Globalization.CultureInfo.CurrentCulture,
                $"{file.KindLabel}  ·  {file.SizeLabel}  ·  {(file.StoredAt ?? file.CreatedAt).ToLocalTime():d MMM}"),
            Style = (Style)FindResource("CardSecondary")
        });
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);

        // The file in Tag is what OnFileChanged and RenderFiles read back to know which file a row
        // stands for.
        var item = new ListBoxItem { Content = grid, Tag = file, Padding = new Thickness(8, 7, 8, 7) };
        AutomationProperties.SetName(item, string.Create(System.Globalization.CultureInfo.CurrentCulture,
            $"{file.Name}, {file.KindLabel}, {file.SizeLabel}"));
        return item;
    }
}
