/*
 * Shows a tenant's documents as a searchable, sortable list beside a folder tree derived from the
 * id each document is linked to, with summary tiles above and a detail pane for the selected file.
 * Show is the entry point. It wraps every document in a row, builds the tree, draws the tiles,
 * selects the first root and runs ApplyFilter. Selecting a folder, typing a search or changing the
 * sort reruns ApplyFilter, which replaces the list and selects its first row; that selection
 * change redraws the detail pane. Download, upload and drop only show a message and transfer
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.ViewModels;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>The tenant's documents in a tree of folders.</summary>
/// <remarks>
/// There is no file-store API behind this build, so the folders are derived from what each
/// document is linked to and nothing is served.
/// </remarks>
public partial class FilesView
{
    /// <summary>
    /// Icon characters used by the view. GlyphFor maps document kinds to some of them, the tree's
    /// nodes use the folder, warning, lock and calendar icons, and the empty preview uses the
    /// document icon.
    /// </summary>
    private const string FolderGlyph = "\uE8B7";
    private const string DocumentGlyph = "\uE8A5";
    private const string PictureGlyph = "\uEB9F";
    private const string ChartGlyph = "\uE9D2";
    private const string WarningGlyph = "\uE7BA";
    private const string FlagGlyph = "\uE7C1";
    private const string LockGlyph = "\uE72E";
    private const string CalendarGlyph = "\uE787";

    /// <summary>
    /// Set by Show. While it is null, ApplyFilter does nothing and a theme change only recopies the
    /// tree brushes.
    /// </summary>
    private TenantSnapshot? snapshot;
    /// <summary>
    /// One row per document in the snapshot, built once per Show and then filtered and sorted by
    /// ApplyFilter without being rebuilt.
    /// </summary>
    private IReadOnlyList<TenantDocumentRow> rows = [];
    /// <summary>
    /// The rows the list currently shows, after the folder scope, the search term and the sort.
    /// </summary>
    private IReadOnlyList<TenantDocumentRow> visible = [];
    /// <summary>
    /// Top-level tree nodes. Show selects index 0, which BuildTree always fills with the all-files
    /// node.
    /// </summary>
    private List<FolderNode> roots = [];
    /// <summary>
    /// The node that scopes the list. OnFolderChanged replaces it, and RenderDetail compares it
    /// with a file's linked id.
    /// </summary>
    private FolderNode? folder;
    /// <summary>
    /// Starts true, so the download button stays visible until ApplyAccess says otherwise.
    /// </summary>
    private bool canDownload = true;

    public FilesView()
    {
        InitializeComponent();
        ApplyTreeColours();
        // The handler is detached on Unloaded so the theme event stops calling back into a view
        // that has left the window.
        Theme.Changed += OnThemeChanged;
        Unloaded += (_, _) => Theme.Changed -= OnThemeChanged;
    }

    /// <summary>
    /// Replaces everything the view shows with this tenant. The filter is run directly after
    /// setting folder; if selecting the root also raises OnFolderChanged, the list is only filtered
    /// twice.
    /// </summary>
    public void Show(TenantSnapshot tenant)
    {
        ArgumentNullException.ThrowIfNull(tenant);
        snapshot = tenant;
        rows = new ReadOnlyCollection<TenantDocumentRow>(
            tenant.Documents.Select(document => new TenantDocumentRow(document, tenant.AsAt)).ToList());

        BuildTree(tenant);
        RenderInsight(tenant);
        // BuildTree must run first, because it fills roots.
        roots[0].IsSelected = true;
        folder = roots[0];
        ApplyFilter();
    }

    /// <summary>
    /// Redraws the detail pane at once, so the download button's visibility follows the new
    /// permission without waiting for a selection change.
    /// </summary>
    public void ApplyAccess(Principal who)
    {
        ArgumentNullException.ThrowIfNull(who);
        canDownload = who.Can("files.download");
        RenderDetail();
    }

    /// <summary>
    /// Any kind not listed, such as certificates and statutory documents, gets the generic document
    /// icon.
    /// </summary>
    internal static string GlyphFor(DocumentKind kind) => kind switch
    {
        DocumentKind.Photograph => PictureGlyph,
        DocumentKind.TestReport => ChartGlyph,
        DocumentKind.SafetyDataSheet => WarningGlyph,
        DocumentKind.DeliveryEvidence => FlagGlyph,
        _ => DocumentGlyph,
    };

    /// <summary>
    /// Picks a pair of theme resource keys per kind, strong for the icon and soft for its tint. For
    /// example, SafetyDataSheet with soft set looks up "WarnSoft". A missing key, or one that is
    /// not a Brush, falls back to gray.
    /// </summary>
    internal static System.Windows.Media.Brush BrushFor(DocumentKind kind, bool soft = false)
    {
        var (strong, tint) = kind switch
        {
            DocumentKind.CertificateOfAnalysis => ("Ok", "OkSoft"),
            DocumentKind.SafetyDataSheet => ("Warn", "WarnSoft"),
            DocumentKind.TestReport => ("Accent", "AccentSoft"),
            DocumentKind.Photograph => ("Series1", "SeriesTrack"),
            DocumentKind.StatutoryDocument => ("Ink2", "Surface2"),
            _ => ("Muted", "Surface2"),
        };

        return Application.Current.TryFindResource(soft ? tint : strong) as System.Windows.Media.Brush
               ?? System.Windows.Media.Brushes.Gray;
    }

    /// <summary>
    /// Recopies the tree brushes, then, only if a snapshot has been shown, redraws the tiles, list
    /// and detail pane. RenderDetail is also called directly because the list's selection may not
    /// change and so may raise no event.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e)
    {
        ApplyTreeColours();
        if (snapshot is { } tenant)
        {
            RenderInsight(tenant);
            ApplyFilter();
            RenderDetail();
        }
    }

    // The tree's selection brushes are copied from the theme so they follow it when it changes.
    private void ApplyTreeColours()
    {
        if (Application.Current.TryFindResource("AccentSoft") is not System.Windows.Media.SolidColorBrush soft ||
            Application.Current.TryFindResource("Accent") is not System.Windows.Media.SolidColorBrush accent)
        {
            return;
        }

        // A new brush is made from each colour, so the tree's resources hold their own instances
        // rather than the theme's.
        void Set(object key, System.Windows.Media.SolidColorBrush colour) =>
            FolderTree.Resources[key] = new System.Windows.Media.SolidColorBrush(colour.Color);

        Set(SystemColors.HighlightBrushKey, soft);
        // The inactive keys get the same colours, so a selected folder looks the same after the
        // tree loses focus.
        Set(SystemColors.InactiveSelectionHighlightBrushKey, soft);
        Set(SystemColors.HighlightTextBrushKey, accent);
        Set(SystemColors.InactiveSelectionHighlightTextBrushKey, accent);
    }

    /// <summary>
    /// Clears and rebuilds the tile strip from counts over the whole snapshot. The tiles ignore the
    /// current folder and search.
    /// </summary>
    private void RenderInsight(TenantSnapshot tenant)
    {
        InsightHost.Children.Clear();
        var quarantined = tenant.Documents.Count(document => document.Scan == ScanState.Quarantined);
        var scanning = tenant.Documents.Count(document => document.Scan == ScanState.Pending);
        var held = DocumentQueries.UnderLegalHold(tenant.Documents).Count;
        var expired = DocumentQueries.DueForDeletion(tenant.Documents, tenant.AsAt).Count;
        // Distinct ordinal ids, so ten documents linked to one work order count once.
        var linked = tenant.Documents.Select(document => document.LinkedTo).Distinct(StringComparer.Ordinal).Count();

        // Sizes are divided by 1,048,576 and rounded by N0, so 5,767,168 bytes shows as "6 MiB".
        // The three clickable tiles turn from neutral or good to critical or warning as soon as
        // their count is above zero.
        var items = new List<InsightItem>
        {
            new(tenant.Documents.Count.ToString("N0", CultureInfo.CurrentCulture), "files",
                TileTone.Neutral),
            new($"{DocumentQueries.BytesHeld(tenant.Documents) / 1_048_576.0:N0} MiB", "stored",
                TileTone.Neutral),
            new(linked.ToString("N0", CultureInfo.CurrentCulture),
                "work orders, invoices and lots", TileTone.Neutral),
            new(quarantined.ToString("N0", CultureInfo.CurrentCulture), "quarantined",
                quarantined == 0 ? TileTone.Good : TileTone.Critical,
                () => Open("Needs attention"), "Open the files that need attention"),
            new(held.ToString("N0", CultureInfo.CurrentCulture), "on hold",
                held == 0 ? TileTone.Neutral : TileTone.Critical,
                () => Open("Legal hold"), "Open the files under legal hold"),
            new(expired.ToString("N0", CultureInfo.CurrentCulture), "past retention",
                expired == 0 ? TileTone.Neutral : TileTone.Warning,
                () => Open("Retention expired"), "Open the files past retention"),
        };

        // Index 4 places the scanning tile between quarantined and on hold. It appears only while
        // some scan is pending, and it opens the same folder as quarantined.
        if (scanning > 0)
        {
            items.Insert(4, new(scanning.ToString("N0", CultureInfo.CurrentCulture), "scanning",
                TileTone.Warning, () => Open("Needs attention"), "Open the files that need attention"));
        }

        InsightHost.Children.Add(InsightStrip.Build(this, items));
    }

    /// <summary>
    /// Selects the first node, in the order Descendants yields them root by root, whose name equals
    /// folderName. If none matches, the tree selection stays as it is.
    /// </summary>
    private void Open(string folderName)
    {
        var target = roots.SelectMany(root => root.Descendants()).FirstOrDefault(node => node.Name == folderName);
        if (target is not null)
        {
            target.IsSelected = true;
        }
    }

    /// <summary>
    /// Builds "All files" with three group folders of one child per linked id, an optional "Other
    /// documents" folder, and three flag roots. An id is placed in every group whose test it
    /// passes. Each id placed is recorded in claimed, so "Other documents" holds exactly the
    /// documents whose id matched no group. For example, an id that is neither a known work order
    /// or invoice number nor starts with "LOT-" lands only there.
    /// </summary>
    private void BuildTree(TenantSnapshot tenant)
    {
        var everything = new FolderNode("All files", FolderGlyph, "Accent", _ => true);
        var built = new List<FolderNode> { everything };

        var orderNumbers = tenant.WorkOrders.Select(order => order.Number).ToHashSet(StringComparer.Ordinal);
        var invoiceNumbers = tenant.Invoices.Select(invoice => invoice.Number).ToHashSet(StringComparer.Ordinal);
        var groups = new (string Name, Func<string, bool> Owns)[]
        {
            ("Work orders", orderNumbers.Contains),
            ("Invoices", invoiceNumbers.Contains),
            ("Lots", linked => linked.StartsWith("LOT-", StringComparison.Ordinal)),
        };

        var claimed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (ids, owns) in groups)
        {
            // The foreach variables are fresh per iteration, so each lambda keeps its own group
            // test and its own id.
            var group = new FolderNode(ids, FolderGlyph, "Muted", d => owns(d.LinkedTo), everything);
            foreach (var linked in tenant.Documents.Select(document => document.LinkedTo)
                         .Where(owns).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
            {
                claimed.Add(linked);
                group.Children.Add(new FolderNode(linked, FolderGlyph, "Muted", d => d.LinkedTo == linked, group));
            }

            // Groups start collapsed, so a tenant with many ids opens with a short tree.
            group.IsExpanded = false;
            everything.Children.Add(group);
        }

        var orphans = new FolderNode("Other documents", FolderGlyph, "Muted",
            document => !claimed.Contains(document.LinkedTo), everything);
        // The folder is added only when at least one document falls outside every group.
        if (tenant.Documents.Any(orphans.Match))
        {
            everything.Children.Add(orphans);
        }

        // Any scan state other than Clean matches, so both pending and quarantined files land
        // here, which is where both tiles point.
        built.Add(new FolderNode("Needs attention", WarningGlyph, "Warn",
            d => d.Scan != ScanState.Clean));
        built.Add(new FolderNode("Legal hold", LockGlyph, "Crit", d => d.LegalHold));
        built.Add(new FolderNode("Retention expired", CalendarGlyph, "Warn",
            d => d.IsDeletable(tenant.AsAt)));

        // Counts are computed once here against the whole snapshot, so they do not change as the
        // search narrows the list.
        foreach (var root in built.SelectMany(root => root.Descendants()))
        {
            root.Count = tenant.Documents.Count(root.Match);
        }

        roots = built;
        FolderTree.ItemsSource = built;
    }

    /// <summary>
    /// Values that are not a FolderNode, such as null when the tree is cleared, leave the current
    /// folder and list unchanged.
    /// </summary>
    private void OnFolderChanged(object? sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is FolderNode node)
        {
            folder = node;
            ApplyFilter();
        }
    }

    private void OnViewChanged(object? sender, RoutedEventArgs e)
    {
        // The chip and sort events can fire while the XAML is still loading, before the resources
        // and list are ready. These guards skip that call.
        if (!IsLoaded)
        {
            return;
        }

        // A null check state counts as unchecked, so anything but a checked list chip gives the
        // tile grid.
        var list = ListChip.IsChecked == true;
        FileList.Style = (Style)FindResource(list ? "QuietList" : "TileGrid");
        FileList.ItemTemplate = (DataTemplate)FindResource(list ? "RowTemplate" : "TileTemplate");
    }

    private void OnSortChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
        {
            ApplyFilter();
        }
    }

    private void OnFindTextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder is toggled even before load, so it matches the initial text.
        FindPlaceholder.Visibility = FindBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (IsLoaded)
        {
            ApplyFilter();
        }
    }

    /// <summary>
    /// Folder scope, then search, then sort, then the list, summary and breadcrumb are replaced.
    /// Nothing happens until Show has set both the snapshot and the folder.
    /// </summary>
    private void ApplyFilter()
    {
        if (snapshot is null || folder is null)
        {
            return;
        }

        var node = folder;
        var term = FindBox.Text.Trim();
        var query = rows.Where(row => node.Match(row.Document));

        if (term.Length > 0)
        {
            // The search is trimmed and case-insensitive across name, linked id and kind label.
            // For example, "lot-" finds every file linked to a LOT- id.
            query = query.Where(row => row.Document.Name.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                                        row.Document.LinkedTo.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                                        row.KindLabel.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // 1 oldest first, 2 name ignoring case, 3 largest first, 4 kind label then name. Any other
        // index, including -1, sorts newest first. Ties in the date and kind sorts fall back to
        // ordinal name.
        query = SortBox.SelectedIndex switch
        {
            1 => query.OrderBy(row => row.Document.UploadedOn).ThenBy(row => row.Document.Name, StringComparer.Ordinal),
            2 => query.OrderBy(row => row.Document.Name, StringComparer.OrdinalIgnoreCase),
            3 => query.OrderByDescending(row => row.Document.SizeBytes),
            4 => query.OrderBy(row => row.KindLabel, StringComparer.Ordinal).ThenBy(row => row.Document.Name, StringComparer.Ordinal),
            _ => query.OrderByDescending(row => row.Document.UploadedOn).ThenBy(row => row.Document.Name, StringComparer.Ordinal),
        };

        visible = new ReadOnlyCollection<TenantDocumentRow>(query.ToList());
        FileList.ItemsSource = visible;
        EmptyNote.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty note and the drop hint are never shown together.
        DropHint.Visibility = visible.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        RenderBreadcrumb(node);
        var bytes = visible.Sum(row => row.Document.SizeBytes);
        FolderNote.Text = $"{visible.Count:N0} files  ·  {bytes / 1_048_576.0:N0} MiB";
        SubtitleText.Text =
            $"The tenant's documents and their evidence  ·  as at {snapshot.AsAt:dd MMM yyyy}  ·  generated sample data, no server";

        // Selecting the first row raises the selection event that redraws the detail pane. An
        // empty list raises none, so the pane is cleared directly.
        if (visible.Count > 0)
        {
            FileList.SelectedIndex = 0;
        }
        else
        {
            RenderDetail();
        }
    }

    /// <summary>
    /// Draws node.Path: every entry but the last becomes a link that selects that node and is
    /// followed by a chevron, and the last is plain text. A root therefore shows as a single plain
    /// segment.
    /// </summary>
    private void RenderBreadcrumb(FolderNode node)
    {
        Breadcrumb.Children.Clear();
        var path = node.Path;
        for (var index = 0; index < path.Count; index++)
        {
            if (index == path.Count - 1)
            {
                var current = ChartPrimitives.Text(this, path[index].Name, "CardPrimary");
                current.FontSize = 15;
                current.VerticalAlignment = VerticalAlignment.Center;
                Breadcrumb.Children.Add(current);
                continue;
            }

            // Declared inside the loop, so each link's lambda selects its own node.
            var target = path[index];
            var segment = ChartPrimitives.Text(this, target.Name, "CardSecondary");
            segment.Margin = new Thickness(0);
            segment.FontSize = 13;
            var link = ChartPrimitives.Action(this, segment, "Open " + target.Name, "Open " + target.Name,
                () => target.IsSelected = true);
            link.Margin = new Thickness(0);
            link.VerticalAlignment = VerticalAlignment.Center;
            Breadcrumb.Children.Add(link);

            var chevron = ChartPrimitives.Text(this, "›", "CardSecondary");
            chevron.Margin = new Thickness(6, 0, 6, 0);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            Breadcrumb.Children.Add(chevron);
        }
    }

    private void OnFileSelectionChanged(object sender, SelectionChangedEventArgs e) => RenderDetail();

    /// <summary>Selects the tile a context menu was opened over, so the menu acts on that file.</summary>
    private void OnFileRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Finds the list item under the pointer. A click on empty space leaves the selection as it
        // is, and the event is not marked handled, so the menu still opens.
        if (e.OriginalSource is DependencyObject element &&
            ItemsControl.ContainerFromElement(FileList, element) is ListBoxItem item)
        {
            item.IsSelected = true;
            item.Focus();
        }
    }

    private void OnFileDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double click on the canvas after the last tile does nothing; on a file it navigates.
        if (e.OriginalSource is DependencyObject element && ItemsControl.ContainerFromElement(FileList, element) is not null)
        {
            // The handler acts on the selected row, so this jumps to the folder of that file's
            // linked id.
            OnOpenFolderClicked(sender, e);
        }
    }

    private void OnDragOverFiles(object? sender, DragEventArgs e)
    {
        // Offers a copy only for dropped files. The event is marked handled so the list's own
        // handling does not replace that effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnFilesDropped(object? sender, DragEventArgs e)
    {
        // Ends silently unless the drop carries at least one path.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetData(DataFormats.FileDrop) is not string[] paths ||
            paths.Length == 0)
        {
            return;
        }

        // Names at most five files. With eight paths the message lists five names and "…and 3
        // more".
        var names = string.Join("\n", paths.Take(5).Select(Path.GetFileName));
        var extra = paths.Length > 5 ? $"\n…and {paths.Length - 5} more" : string.Empty;
        // A root folder has no parent, so it names the tenant's store rather than the root.
        var destination = folder is not null && folder.Parent is not null ? folder.Name : "the tenant's store";
        MessageBox.Show(Window.GetWindow(this),
            "There is no file store behind this preview yet.\n\n" +
            $"In the built product these would be uploaded into {destination}:\n\n" +
            names + extra + "\n\n" +
            "Each would get a checksum, a malware scan and the folder's retention rule, and nothing would " +
            "be served until its scan came back clean. FILES-01 is specified and unbuilt.",
            "Upload is not built", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Clears and refills the pane for the selected row, or resets it when nothing is selected or
    /// no snapshot is shown. In the empty branch, buttons are disabled while the download button's
    /// visibility is left as it was.
    /// </summary>
    private void RenderDetail()
    {
        DetailHost.Children.Clear();
        ActionNote.Text = string.Empty;

        if (snapshot is not null && FileList.SelectedItem is TenantDocumentRow row)
        {
            PreviewHost.Background = row.TintBrush;
            PreviewGlyph.Text = row.Glyph;
            PreviewGlyph.Foreground = row.GlyphBrush;
            PreviewNote.Text = row.Document.Kind == DocumentKind.Photograph
                ? "Thumbnail arrives with the file store"
                : "Preview arrives with the file store";
            PreviewExtension.Visibility = row.Extension.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            PreviewExtensionText.Text = row.Extension;

            var title = ChartPrimitives.Text(this, row.Document.Name, "CardTitle");
            title.FontSize = 15;
            title.TextWrapping = TextWrapping.Wrap;
            DetailHost.Children.Add(title);

            var kind = ChartPrimitives.Text(this, $"{row.KindLabel}  ·  {row.SizeLabel}", "CardSecondary");
            kind.Margin = new Thickness(0, 3, 0, 0);
            DetailHost.Children.Add(kind);

            Heading("Compliance");
            PillFact("Scan", row.ScanLabel, row.Document.Scan switch
            {
                ScanState.Clean => TileTone.Good,
                ScanState.Pending => TileTone.Warning,
                _ => TileTone.Critical,
            });
            PillFact("Retention", row.IsExpired
                ? $"expired {row.Document.RetainUntil:dd MMM yyyy}"
                : $"until {row.Document.RetainUntil:dd MMM yyyy}", row.IsExpired ? TileTone.Warning : TileTone.Neutral);
            PillFact("Legal hold", row.Document.LegalHold ? "held" : "not held",
                row.Document.LegalHold ? TileTone.Critical : TileTone.Neutral);
            // A legal hold wins over retention. A file whose RetainUntil equals the as-at date
            // still counts as inside its period.
            Fact("Deletable", row.Document.LegalHold
                ? "No — under legal hold"
                : row.Document.RetainUntil >= snapshot.AsAt
                    ? "No — inside its retention period"
                    : "Yes — past retention and not held");

            Heading("Belongs to");
            var owner = ChartPrimitives.Text(this, row.Document.LinkedTo, "CardPrimary");
            owner.FontWeight = FontWeights.Normal;
            owner.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            var openFolder = ChartPrimitives.Action(this, owner, "Open the folder of " + row.Document.LinkedTo,
                "Open its folder", () => OnOpenFolderClicked(this, new RoutedEventArgs()));
            openFolder.Margin = new Thickness(-4, 0, 0, 0);
            openFolder.HorizontalAlignment = HorizontalAlignment.Left;
            DetailHost.Children.Add(openFolder);

            Heading("Activity");
            Fact("Uploaded", $"{row.Document.UploadedOn:dd MMM yyyy} by {row.Document.UploadedBy}");
            // The range slice throws unless Sha256 has at least 16 characters, and the download
            // message relies on the same rule.
            Fact("Checksum", row.Document.Sha256[..16] + "…", mono: true);

            // The permission decides visibility, and the document decides whether the button can
            // be pressed.
            DownloadButton.Visibility = canDownload ? Visibility.Visible : Visibility.Collapsed;
            DownloadButton.IsEnabled = row.Document.IsDownloadable;
            DownloadButton.ToolTip = row.Document.Scan switch
            {
                ScanState.Clean => "Download this file.",
                ScanState.Pending => "Not yet scanned. It cannot be served until the scan completes.",
                _ => "Quarantined by the malware scanner. It is never served.",
            };
            // Disabled when the list is already scoped to this file's own folder.
            OpenFolderButton.IsEnabled = folder?.Name != row.Document.LinkedTo;
            CopyChecksumButton.IsEnabled = true;
            return;
        }

        DownloadButton.IsEnabled = false;
        OpenFolderButton.IsEnabled = false;
        CopyChecksumButton.IsEnabled = false;
        // Resource references rather than fixed brushes, so the empty preview follows later theme
        // changes.
        PreviewHost.SetResourceReference(Border.BackgroundProperty, "Surface2");
        PreviewGlyph.Text = DocumentGlyph;
        PreviewGlyph.SetResourceReference(TextBlock.ForegroundProperty, "DeEmphasis");
        PreviewNote.Text = "Select a file to see it here.";
        PreviewExtension.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// These helpers append to DetailHost, so the order of the calls in RenderDetail is the order
    /// shown.
    /// </summary>
    private void Heading(string text) => PaneFacts.Heading(this, DetailHost, text);

    private void Fact(string label, string value, bool mono = false) =>
        PaneFacts.Fact(this, DetailHost, label, value, mono);

    private void PillFact(string label, string value, TileTone tone) =>
        PaneFacts.PillFact(this, DetailHost, label, value, tone);

    /// <summary>
    /// Looks up the node named after the selected file's linked id and expands each of its
    /// ancestors so it is visible before selecting it. Without a selected row or a matching node,
    /// nothing changes.
    /// </summary>
    private void OnOpenFolderClicked(object sender, RoutedEventArgs e)
    {
        if (FileList.SelectedItem is not TenantDocumentRow row)
        {
            return;
        }

        var target = roots.SelectMany(root => root.Descendants())
            .FirstOrDefault(node => node.Name == row.Document.LinkedTo);
        if (target is not null)
        {
            for (var ancestor = target.Parent; ancestor is not null; ancestor = ancestor.Parent)
            {
                ancestor.IsExpanded = true;
            }

            target.IsSelected = true;
        }
    }

    private void OnCopyChecksumClicked(object sender, RoutedEventArgs e)
    {
        if (FileList.SelectedItem is not TenantDocumentRow row)
        {
            return;
        }

        // Another process holding the clipboard makes SetText throw an ExternalException, which is
        // turned into a message rather than left to end the handler.
        try
        {
            Clipboard.SetText(row.Document.Sha256);
            ActionNote.Text = "SHA-256 copied to the clipboard.";
        }
        catch (ExternalException)
        {
            ActionNote.Text = "The clipboard is busy; try again.";
        }
    }

    /// <summary>
    /// Needs a selected row and only explains what would happen. No file is read.
    /// </summary>
    private void OnDownloadClicked(object sender, RoutedEventArgs e)
    {
        if (FileList.SelectedItem is not TenantDocumentRow row)
        {
            return;
        }

        MessageBox.Show(Window.GetWindow(this),
            "There is no file store behind this preview.\n\n" +
            $"In the built product this would fetch {row.Document.Name} " +
            $"({row.SizeLabel}) from tenant storage over an audited download, after checking the checksum " +
            $"{row.Document.Sha256[..16]}… and confirming the scan state is clean.\n\n" +
            "FILES-01 and FILES-02 are specified and unbuilt.",
            "Download is not built", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnUploadClicked(object sender, RoutedEventArgs e)
    {
        // The linking phrase is added only for a non-root folder, matching the drop message.
        var destination = folder is not null && folder.Parent is not null ? $" and link it to {folder.Name}" : string.Empty;
        MessageBox.Show(Window.GetWindow(this),
            "There is no file store behind this preview.\n\n" +
            "In the built product Upload would put the file into the tenant's storage on Cloudflare R2 " +
            "under its own prefix, record its checksum, queue it for the malware scan" + destination + ". " +
            "Nothing would be served until the scan came back clean. You can also drop files onto the list.\n\n" +
            "FILES-01 is specified and unbuilt; the owner chose R2 on 2026-09-04.",
            "Upload is not built", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
