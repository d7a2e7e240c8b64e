/*
 * Imports a CSV file of items, parties or opening stock into a company in two steps: a preview,
 * then a separate Import click. Bind sets what the signed-in user may import. Choosing a file
 * reads and checks it. Items and parties are checked by the server as a batch that is later
 * applied by its id, while opening stock is checked locally and posted as one movement per line.
 * Every async step takes a ticket from the shared generation counter. It drops its results once
 * Bind, a kind change, Clear or a newer action has moved the counter on, so late answers never
 * overwrite a newer screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Import;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Inventory;

namespace Dalvodor.Windows.ClientGate.Views
{
    /// <summary>
    /// Brings a spreadsheet in. Nothing is recorded until the whole file has
    /// been checked and every row shows what will happen to it.
    /// </summary>
    public partial class ImportView : UserControl
    {
        /// <summary>
        /// Null when the user lacks masters.read, since Bind replaces the reader with null in that
        /// case; every path that needs it then returns early.
        /// </summary>
        private IMastersReader? masters;
        /// <summary>
        /// Null when the user lacks inventory.read; opening stock can only be offered when this and
        /// masters are both set.
        /// </summary>
        private IInventoryReader? inventory;
        private LegalEntity? entity;
        private Guid tenantId;
        /// <summary>
        /// The kind of file on screen; OnKindChanged replaces it, and it decides which preview and
        /// import paths run.
        /// </summary>
        private ImportTemplate template = ImportTemplates.Items;
        /// <summary>
        /// The file whose rows are on screen. Set only once the file was read without a file-level
        /// problem; Clear resets it to null.
        /// </summary>
        private ImportFile? file;
        /// <summary>
        /// The rows currently shown, always sorted by row number, as Show left them;
        /// RecordOpeningAsync and the problems CSV start from this list.
        /// </summary>
        private IReadOnlyList<ImportRowState> states = [];
        /// <summary>
        /// The server's checked batch for items or parties. ApplyMastersAsync applies it by its id
        /// and sets it back to null, so one preview is applied at most once.
        /// </summary>
        private ImportBatch? preview;
        /// <summary>
        /// The rows sent for that preview, in the order sent; FromCell maps each server outcome
        /// back to a file row by its position in this array.
        /// </summary>
        private ImportRow[] previewSent = [];
        /// <summary>
        /// Rows judged on this side (example rows and repeated codes). They are kept so the list
        /// shown after applying still includes them next to the server's results.
        /// </summary>
        private List<ImportRowState> previewLocal = [];
        /// <summary>
        /// Opening-stock lines checked and not yet posted. Lines an earlier import already recorded
        /// are not in this list, and it is emptied once they have been posted.
        /// </summary>
        private List<OpeningLine> openingLines = [];
        private IReadOnlyList<Domain.Masters.ItemCategory> categories = [];
        private IReadOnlyList<Brand> brands = [];
        /// <summary>
        /// Brand names the file uses that the company lacks; the Add brands button creates exactly
        /// these.
        /// </summary>
        private IReadOnlyList<string> missingBrands = [];
        /// <summary>
        /// Incremented whenever on-screen work is superseded. Each async path keeps the value it
        /// started with and stops updating the screen once the two differ.
        /// </summary>
        private long generation;
        /// <summary>
        /// Kept apart from file so the Add brands path can show the name again after Clear blanks
        /// FileText.
        /// </summary>
        private string? fileName;
        private bool canImportMasters;
        private bool canImportStock;

        public ImportView() : this(null) { }

        internal ImportView(ResourceDictionary? resources)
        {
            // The dictionary is set before InitializeComponent, so the markup loads with these
            // resources in place.
            if (resources is not null) Resources = resources;
            InitializeComponent();
        }

        /// <summary>Unit codes in common use, listed first in the guide.</summary>
        private static readonly string[] CommonUnits =
            ["NOS", "PCS", "SET", "KGS", "MTR", "LTR", "BOX", "PAC", "ROL", "PRS"];

        /// <summary>
        /// Doubles as a marker: Show compares sentences with it to count these rows apart from rows
        /// imported just now.
        /// </summary>
        private const string AlreadyImported =
            "Already in Dalvodor from an earlier import of this line; it will not be recorded again.";

        /// <summary>
        /// Opening stock needs the stock permission, and items and parties need the masters one.
        /// Every button handler checks this first, because access can change while a dialog is
        /// open.
        /// </summary>
        private bool CanImportCurrent => template.Kind == ImportKind.OpeningStock
            ? canImportStock
            : canImportMasters;

        /// <summary>
        /// Binds to a company, and only offers a kind of file its taker may
        /// write. Re-binding to the same company keeps the file and what has
        /// been imported already.
        /// </summary>
        public void Bind(IMastersReader? mastersReader, IInventoryReader? inventoryReader,
            Principal who, LegalEntity? company, Guid tenant)
        {
            // Read access is checked before write access. Without read access the matching reader
            // becomes null, and any import kind that needs it is then not offered even when write
            // is granted.
            ArgumentNullException.ThrowIfNull(who);
            mastersReader = who.Can("masters.read") ? mastersReader : null;
            inventoryReader = who.Can("inventory.read") ? inventoryReader : null;
            var importMasters = mastersReader is not null && who.Can("masters.write");
            var importStock = mastersReader is not null && inventoryReader is not null
                && company is not null && who.Can("inventory.write");
            // A change to the readers, tenant, company or either permission counts as a new
            // binding. Only a new binding resets the screen, so re-binding to the same company
            // keeps the loaded file and any results.
            var changed = !ReferenceEquals(masters, mastersReader)
                || !ReferenceEquals(inventory, inventoryReader)
                || tenantId != tenant || entity?.LegalEntityId != company?.LegalEntityId
                || canImportMasters != importMasters || canImportStock != importStock;
            if (changed)
            {
                // Bumping the counter first makes any preview or import still awaiting the server
                // drop its answer instead of drawing it over the cleared screen.
                Interlocked.Increment(ref generation);
                Clear();
                AllowedValues.Children.Clear();
                AllowedTitle.Text = string.Empty;
                categories = [];
                brands = [];
                fileName = null;
                // Any busy indicator left by superseded work is turned off here, because that work
                // will no longer reach its own finally block.
                Busy(false, null);
            }
            masters = mastersReader;
            inventory = inventoryReader;
            entity = company;
            tenantId = tenant;
            canImportMasters = importMasters;
            canImportStock = importStock;

            var offered = new List<ImportTemplate>();
            if (importMasters) { offered.Add(ImportTemplates.Items); offered.Add(ImportTemplates.Parties); }
            if (importStock) offered.Add(ImportTemplates.OpeningStock);
            var current = (KindList.SelectedItem as ListBoxItem)?.Tag as ImportKind?;
            // The handler is detached while the list is rebuilt, so clearing and refilling the
            // items does not reset the screen once per item. After a change, setting SelectedIndex
            // below, once it is attached again, selects a kind once; an unchanged binding selects
            // the same kind again with it still detached, so the file and an import in flight stay.
            KindList.SelectionChanged -= OnKindChanged;
            KindList.Items.Clear();
            foreach (var kind in offered)
                KindList.Items.Add(new ListBoxItem { Content = kind.Title, Tag = kind.Kind });
            if (changed) KindList.SelectionChanged += OnKindChanged;
            // The note on import order only makes sense when all three kinds are offered, for
            // example a user with both write permissions and a company.
            OrderNote.Visibility = offered.Count == 3 ? Visibility.Visible : Visibility.Collapsed;
            if (offered.Count == 0)
            {
                KindTitle.Text = "Nothing to import with your access";
                SubtitleText.Text = "Importing needs permission to add items and customers or to record "
                    + "stock. Ask your company administrator.";
                SampleButton.IsEnabled = false;
                ChooseButton.IsEnabled = false;
            }
            else
            {
                SampleButton.IsEnabled = true;
                // An import in flight keeps Choose off through an unchanged binding.
                if (changed) ChooseButton.IsEnabled = true;
                // Reselects the kind that was selected before the rebuild. When that kind is no
                // longer offered, or nothing was selected, FindIndex gives -1 and Math.Max picks
                // the first entry.
                KindList.SelectedIndex = Math.Max(0, offered.FindIndex(kind => kind.Kind == current));
            }
            if (!changed) KindList.SelectionChanged += OnKindChanged;
        }

        /// <summary>Opens this screen already on a kind of file.</summary>
        public void Show(ImportKind kind)
        {
            foreach (var entry in KindList.Items.OfType<ListBoxItem>())
                if (entry.Tag is ImportKind chosen && chosen == kind) { KindList.SelectedItem = entry; return; }
        }

        private void OnKindChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nothing to do while the list has no selection, for example while its items are being
            // rebuilt.
            if (KindList.SelectedItem is not ListBoxItem { Tag: ImportKind kind }) return;
            template = ImportTemplates.For(kind);
            // For example, a template titled Items produces the heading "Import items".
            KindTitle.Text = "Import " + template.Title.ToLower(CultureInfo.CurrentCulture);
            // Switching kind throws away the file and its preview, since the rows were checked
            // against the other template's columns.
            Clear();
            // Work in flight stops updating the screen below, so the buttons it took are given back
            // here, as its own end would have.
            Busy(false, null);
            ClearButton.IsEnabled = true;
            ChooseButton.IsEnabled = CanImportCurrent;
            RenderGuide();
            // The ticket is taken here, so this load also supersedes whatever was in flight for
            // the previous kind.
            _ = LoadAllowedAsync(Interlocked.Increment(ref generation));
        }

        /// <summary>
        /// Draws one heading per template column, marked required or optional, with that column's
        /// help text below it.
        /// </summary>
        private void RenderGuide()
        {
            ColumnGuide.Children.Clear();
            foreach (var column in template.Columns)
            {
                var heading = new TextBlock
                    { FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 10, 0, 2),
                        TextWrapping = TextWrapping.Wrap };
                heading.Inlines.Add(column.Heading);
                heading.Inlines.Add(new Run(column.Required ? "  ·  required" : "  ·  optional")
                {
                    FontWeight = FontWeights.Normal,
                    Foreground = (Brush)FindResource(column.Required ? "Accent" : "Muted"),
                });
                ColumnGuide.Children.Add(heading);
                ColumnGuide.Children.Add(new TextBlock
                {
                    Text = column.Help, Style = (Style)FindResource("CardSecondary"), TextWrapping = TextWrapping.Wrap,
                });
            }
        }

        /// <summary>
        /// Fills the side panel with the values this company accepts for the chosen kind: roles for
        /// parties, stores for opening stock, and categories, units and brands for items.
        /// </summary>
        private async Task LoadAllowedAsync(long ticket)
        {
            AllowedValues.Children.Clear();
            AllowedTitle.Text = string.Empty;
            var reader = masters;
            if (reader is null) return;
            var sheets = new List<(string Name, IReadOnlyList<string> Lines)>();
            if (template.Kind == ImportKind.Parties)
                sheets.Add(("Role", new[] { "customer", "supplier", "both" }));
            else if (template.Kind == ImportKind.OpeningStock)
            {
                // Stores come from the company's sites, so opening stock is listed only when a
                // company is bound.
                var targets = await LoadStoresAsync(reader).ConfigureAwait(true);
                sheets.Add(("Stores", targets.Count == 0
                        ? ["No stores yet: add one on the Company screen first."]
                        : targets.Select(store => $"{store.Code}  ·  {store.Name}  ({store.SiteCode})").ToList()));
            }
            else if (template.Kind == ImportKind.Items)
            {
                var categoryList = await reader.ListCategoriesAsync().ConfigureAwait(true);
                var units = await reader.ListUqcCodesAsync().ConfigureAwait(true);
                var brandList = await reader.ListBrandsAsync().ConfigureAwait(true);
                // Checked before the shared fields are written as well as before drawing.
                // Otherwise a late answer for a different reader would leave another company's
                // categories and brands in use for the next preview.
                if (ticket != Interlocked.Read(ref generation) || !ReferenceEquals(reader, masters)) return;
                categories = categoryList.Value ?? [];
                // Only active brands count, both for this list and for the brand check in
                // PreviewMastersAsync.
                brands = (brandList.Value ?? []).Where(brand => brand.State == "active").ToList();
                sheets.Add(("Categories", categories.Select(category => category.Name + "  (" + category.CategoryKey + ")").ToList()));
                var codes = (units.Value ?? []).Select(unit => unit.Code).ToHashSet();
                // Lists only those common units the company actually has, in the CommonUnits
                // order. For example, with 40 distinct codes of which 7 are common, 7 lines are
                // shown followed by "and 33 more GST unit codes".
                var common = CommonUnits.Where(codes.Contains).ToArray();
                sheets.Add(("Common units", [.. common,
                    .. codes.Count > common.Length
                        ? new[] { $"and {codes.Count - common.Length} more GST unit codes" } : []]));
                sheets.Add(("Brands", brands.Count == 0
                    ? ["None yet: leave Brand blank."]
                    : brands.Select(brand => brand.Name + "  (" + brand.BrandCode + ")").ToList()));
            }
            // The parties path never awaits, but the other paths do, so the ticket is checked
            // again before anything is drawn.
            if (ticket != Interlocked.Read(ref generation)) return;
            AllowedTitle.Text = "In this company";
            foreach (var (name, lines) in sheets)
            {
                AllowedValues.Children.Add(new TextBlock
                {
                    Text = name, FontWeight = FontWeights.SemiBold, FontSize = 12.5,
                    Margin = new Thickness(0, 8, 0, 2),
                });
                foreach (var line in lines)
                    AllowedValues.Children.Add(new TextBlock
                    {
                        Text = line, Style = (Style)FindResource("CardSecondary"), TextWrapping = TextWrapping.Wrap,
                    });
            }
        }

        /// <summary>
        /// Writes the template's sample CSV with a UTF-8 byte order mark, so a spreadsheet program
        /// recognises the encoding.
        /// </summary>
        private void OnSampleClicked(object sender, RoutedEventArgs e)
        {
            if (!CanImportCurrent) return;
            var save = new SaveFileDialog
            {
                Filter = "CSV file (*.csv)|*.csv",
                FileName = template.FileName,
                AddExtension = true,
                Title = "Save the sample file",
            };
            if (save.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                File.WriteAllText(save.FileName, ImportTemplates.SampleCsv(template), new UTF8Encoding(true));
                ShowOutcome($"Saved the sample file as {save.FileName}. Open it in Excel, put your rows in place "
                    + "of the examples, save it, then choose it here.", false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ShowOutcome($"The sample file could not be saved there: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Reads and previews a chosen file. The whole screen is reset first, so a file that cannot
        /// be read or checked leaves no rows from an earlier file on screen.
        /// </summary>
        private async void OnChooseClicked(object sender, RoutedEventArgs e)
        {
            if (!CanImportCurrent) return;
            // Taken before the modal dialog. If the binding or kind changes while the dialog is
            // open, the chosen file belongs to a screen that no longer exists and is dropped.
            var access = Interlocked.Read(ref generation);
            var dialog = new OpenFileDialog
            {
                Filter = "CSV or text file (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*",
                Title = "Choose the file to import",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            if (access != Interlocked.Read(ref generation) || !CanImportCurrent) return;
            string text;
            try
            {
                text = ImportTemplates.ReadText(await File.ReadAllBytesAsync(dialog.FileName).ConfigureAwait(true));
                // The read is awaited, so the ticket is checked again; a change during the read
                // discards the text unused.
                if (access != Interlocked.Read(ref generation) || !CanImportCurrent) return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An error that arrives after the screen has moved on is not shown, so it cannot
                // cover the newer screen.
                if (access != Interlocked.Read(ref generation) || !CanImportCurrent) return;
                Clear();
                ShowProblem("The file could not be opened. If it is open in Excel, close it there and choose it "
                    + "again. (" + ex.Message + ")");
                return;
            }
            Clear();
            fileName = Path.GetFileName(dialog.FileName);
            FileText.Text = fileName;
            var read = ImportTemplates.Read(template, text);
            // A problem with the file as a whole (rather than with single rows) is shown and file
            // stays null, so the row-level preview and import are never reached.
            if (read.Problem is { } unreadable) { ShowProblem(unreadable); return; }
            file = read;
            // A fresh ticket for the preview itself. The finally block clears the busy state only
            // while this ticket is current, leaving it to any newer action.
            var ticket = Interlocked.Increment(ref generation);
            Busy(true, "Reading every row…");
            try
            {
                if (template.Kind == ImportKind.OpeningStock) await PreviewOpeningAsync(read, ticket).ConfigureAwait(true);
                else await PreviewMastersAsync(read, ticket).ConfigureAwait(true);
            }
            finally { if (ticket == Interlocked.Read(ref generation)) Busy(false, null); }
        }

        /// <summary>
        /// Checks item or party rows. Example rows and rows whose code repeats in the file are
        /// judged here and never sent; the rest go to the server as one preview batch.
        /// </summary>
        private async Task PreviewMastersAsync(ImportFile read, long ticket)
        {
            var reader = masters;
            if (reader is null) return;
            // Categories are still empty when the side panel's load has not finished, and ForCell
            // needs them to translate each row's cells.
            if (template.Kind == ImportKind.Items && categories.Count == 0)
            {
                categories = (await reader.ListCategoriesAsync().ConfigureAwait(true)).Value ?? [];
                brands = ((await reader.ListBrandsAsync().ConfigureAwait(true)).Value ?? [])
                    .Where(brand => brand.State == "active").ToList();
            }
            // Maps a row number to the reason its code clashes with another row in the file. Those
            // rows are shown as needing a fix instead of going to the server.
            var repeated = ImportTemplates.RepeatedCodes(template, read.Rows);
            var sending = read.Rows.Where(row => !row.IsExample
                && !repeated.ContainsKey(row.RowNo)).ToArray();
            var examples = read.Rows.Where(row => row.IsExample).Select(Skipped).ToList();
            examples.AddRange(read.Rows.Where(row => repeated.ContainsKey(row.RowNo)).Select(row =>
                new ImportRowState(row.RowNo, Summary(row), RowTone.Fix, repeated[row.RowNo])));

            // Worked out from the rows being sent only, so a brand named only on an example row
            // does not prompt the user to create it.
            missingBrands = template.Kind == ImportKind.Items
                ? ImportTemplates.MissingBrands(sending, brands)
                : [];
            if (sending.Length > 0)
            {
                var checkedFile = await reader.PreviewImportAsync(template.WireKind,
                    sending.Select(row => ImportTemplates.ForCell(row, categories, brands)).ToList()).ConfigureAwait(true);
                if (ticket != Interlocked.Read(ref generation)) return;
                // A failed preview shows one sentence for the whole file; preview stays null, so
                // Import cannot be offered for it.
                if (checkedFile.Value is not { } judged)
                {
                    ShowProblem(Sentence(checkedFile.Failure));
                    return;
                }
                preview = judged;
                previewSent = sending;
                examples.AddRange(judged.Rows.Select(outcome => FromCell(outcome, sending, false)));
            }
            // The list also holds the server's results, so rows that were sent are filtered out
            // here, leaving only the locally judged rows to merge back after applying.
            previewLocal = examples.Where(state => !sending.Any(row => row.RowNo == state.RowNo)).ToList();
            Show(examples, false);
            // Runs after Show, so this message and the Add brands button appear alongside the row
            // list rather than in place of it.
            if (missingBrands.Count > 0)
            {
                var names = string.Join(", ", missingBrands);
                ShowProblem($"This file names {(missingBrands.Count == 1 ? "a brand" : "brands")} Dalvodor does not "
                    + $"have yet: {names}. Add {(missingBrands.Count == 1 ? "it" : "them")}, and the rows that "
                    + $"name {(missingBrands.Count == 1 ? "it" : "them")} can be imported.");
                AddBrandsButton.Content = $"Add {(missingBrands.Count == 1 ? "brand" : "brands")} {names}";
                AddBrandsButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Checks opening-stock rows locally against every active item and the company's stores. It
        /// then asks the inventory service whether each line's movement already exists.
        /// </summary>
        private async Task PreviewOpeningAsync(ImportFile read, long ticket)
        {
            var reader = masters;
            var company = entity;
            if (reader is null || company is null) return;
            var items = new List<ItemSummary>();
            string? cursor = null;
            // Items are fetched 200 at a time until the cursor comes back null. One failed page
            // stops the whole preview, since a partial item list would report real items as
            // unknown.
            do
            {
                var page = await reader.ListItemsAsync(new ItemFilter(null, null, "active", 200, cursor))
                    .ConfigureAwait(true);
                if (page.Value is null) { ShowProblem(Sentence(page.Failure)); return; }
                items.AddRange(page.Value.Items);
                cursor = page.Value.NextCursor;
            }
            while (cursor is not null);
            var stores = await LoadStoresAsync(reader).ConfigureAwait(true);
            if (ticket != Interlocked.Read(ref generation)) return;

            // Returns the lines that can be posted and a state for every row, including those that
            // need fixing.
            var (candidates, states) = OpeningStockImport.Check(tenantId, company.LegalEntityId, read.Rows, items, stores);
            var byRow = states.ToDictionary(state => state.RowNo);
            var fresh = new List<OpeningLine>();
            // Whether a line was already recorded is looked up by its MovementId, so each line's
            // MovementId has to match what an earlier import of the same line posted.
            if (inventory is { } stock)
            {
                // A line whose movement already exists came from an earlier
                // import and is not recorded again.
                foreach (var line in candidates)
                    if ((await stock.GetMovementAsync(line.MovementId).ConfigureAwait(true)).Value is not null)
                        byRow[line.RowNo] = byRow[line.RowNo] with { Tone = RowTone.Done, Sentence = AlreadyImported };
                    else fresh.Add(line);
            }
            if (ticket != Interlocked.Read(ref generation)) return;
            // Only lines with no existing movement are kept, so pressing Import cannot post a line
            // a second time.
            openingLines = fresh;
            Show([.. byRow.Values], false);
        }

        /// <summary>Every active warehouse of the company's sites, with its site's own code.</summary>
        private async Task<IReadOnlyList<StockTarget>> LoadStoresAsync(IMastersReader reader)
        {
            // Uses the company bound at call time. With no company, or when the site list fails,
            // there are no stores.
            if (entity is not { } company || (await reader.ListSitesAsync().ConfigureAwait(true)).Value is not { } sites)
                return [];
            var stores = new List<StockTarget>();
            foreach (var site in sites.Where(site => site.LegalEntityId == company.LegalEntityId))
            {
                // A site whose warehouse list fails adds no stores; the remaining sites are still
                // listed.
                var warehouses = (await reader.ListWarehousesAsync(site.SiteId).ConfigureAwait(true)).Value;
                if (warehouses is not null)
                    stores.AddRange(warehouses.Where(store => store.State == "active")
                        .Select(store => new StockTarget(store.WarehouseId, store.WarehouseCode,
                            store.SiteCode, store.Name)));
            }
            return stores;
        }

        /// <summary>
        /// Applies the preview for the current kind. Import is hidden and Clear and Choose are
        /// turned off for the duration, so the file cannot be swapped mid-import.
        /// </summary>
        private async void OnImportClicked(object sender, RoutedEventArgs e)
        {
            if (!CanImportCurrent) return;
            var ticket = Interlocked.Increment(ref generation);
            ImportButton.Visibility = Visibility.Collapsed;
            ClearButton.IsEnabled = false;
            ChooseButton.IsEnabled = false;
            try
            {
                if (template.Kind == ImportKind.OpeningStock) await RecordOpeningAsync(ticket).ConfigureAwait(true);
                else await ApplyMastersAsync(ticket).ConfigureAwait(true);
            }
            finally
            {
                // Controls are handed back only when nothing newer has taken over; a Bind or kind
                // change will already have set them for its own screen.
                if (ticket == Interlocked.Read(ref generation))
                {
                    Busy(false, null);
                    ClearButton.IsEnabled = true;
                    ChooseButton.IsEnabled = CanImportCurrent;
                }
            }
        }

        private async Task ApplyMastersAsync(long ticket)
        {
            // Only a preview the server accepted can be applied, and the batch id refers to the
            // rows the server checked then, not to the file as it is now.
            if (masters is not { } reader || preview is not { } batch || file is null) return;
            Busy(true, "Importing…");
            var applied = await reader.ApplyImportAsync(batch.Kind, batch.BatchId).ConfigureAwait(true);
            if (ticket != Interlocked.Read(ref generation)) return;
            if (applied.Value is not { } result)
            {
                // The preview is kept on failure, so Import is shown again and the same batch can
                // be retried.
                ImportButton.Visibility = Visibility.Visible;
                ShowOutcome("Nothing was imported. " + Sentence(applied.Failure), true);
                return;
            }
            var final = previewLocal.ToList();
            // The server's results are mapped through the rows sent at preview time and marked
            // done, then merged with the rows judged locally.
            final.AddRange(result.Rows.Select(outcome => FromCell(outcome, previewSent, true)));
            preview = null;
            Show(final, true);
        }

        /// <summary>
        /// Posts the checked opening-stock lines one at a time and updates each row's state from
        /// that line's own result.
        /// </summary>
        private async Task RecordOpeningAsync(long ticket)
        {
            if (inventory is not { } reader) return;
            // Starts from the rows on screen, so rows marked fix or already imported keep their
            // state, and only posted lines change.
            var byRow = states.ToDictionary(state => state.RowNo);
            var done = 0;
            // A copy is iterated, so the list can be replaced (for example by Clear) while a post
            // is awaited without disturbing the loop.
            var lines = openingLines.ToArray();
            foreach (var line in lines)
            {
                // Checked before each post as well as after it. A change of ticket, stock
                // permission or inventory reader stops the remaining lines from being posted, and
                // lines posted before the stop stay recorded.
                if (ticket != Interlocked.Read(ref generation) || !canImportStock || !ReferenceEquals(reader, inventory)) return;
                Busy(true, $"Recording line {done + 1} of {openingLines.Count}…");
                // One movement per line, so a line that fails leaves the
                // others recorded and says why on its own row.
                var posted = await reader.PostMovementAsync(new NewMovement(line.MovementId, "opening",
                    line.Store.WarehouseId, line.Item.ItemId, line.Quantity, null,
                    line.UnitCostMinor, line.Lot)).ConfigureAwait(true);
                // After the await, the result is not shown once the screen has moved on.
                if (ticket != Interlocked.Read(ref generation) || !canImportStock || !ReferenceEquals(reader, inventory)) return;
                var state = byRow[line.RowNo];
                // A failed line is shown as needing a fix, with a sentence built from the failure,
                // the item's unit code (empty when it has none) and the store name; a successful
                // line is marked done.
                byRow[line.RowNo] = posted.Value is null
                    ? state with
                    {
                        Tone = RowTone.Fix,
                        Sentence = InventoryWords.Describe(posted.Failure, line.Item.UqcCode ?? "", line.Store.Name),
                    }
                    : state with { Tone = RowTone.Done };
                done++;
            }
            if (ticket == Interlocked.Read(ref generation))
            {
                // Emptied so a second click cannot post these lines again.
                openingLines = [];
                Show([.. byRow.Values.OrderBy(state => state.RowNo)], true);
            }
        }

        /// <summary>
        /// Creates the brands the file named but the company lacked, then checks the same file
        /// again so those rows can become ready.
        /// </summary>
        private async void OnAddBrandsClicked(object sender, RoutedEventArgs e)
        {
            if (!canImportMasters || masters is not { } reader || file is not { } read || missingBrands.Count == 0) return;
            var ticket = Interlocked.Increment(ref generation);
            AddBrandsButton.Visibility = Visibility.Collapsed;
            Busy(true, "Adding the brands…");
            try
            {
                // Brands are created in order, and the loop stops at the first failure; brands
                // created before it stay created.
                foreach (var name in missingBrands.ToArray())
                {
                    // Each brand gets a new time-ordered id, and ImportTemplates.BrandCode derives
                    // its code from its name.
                    var created = await reader.CreateBrandAsync(Guid.CreateVersion7(),
                        ImportTemplates.BrandCode(name), name).ConfigureAwait(true);
                    if (ticket != Interlocked.Read(ref generation) || !canImportMasters || !ReferenceEquals(reader, masters)) return;
                    if (created.Value is null)
                    {
                        ShowOutcome($"The brand {name} could not be added. "
                            + (created.Failure?.IsRefusal == true
                                ? "A brand with that code may already exist; check Master data."
                                : Sentence(created.Failure)), true);
                        return;
                    }
                }
                // The names are captured before Clear, which empties missingBrands.
                var names = string.Join(", ", missingBrands);
                var brandList = await reader.ListBrandsAsync().ConfigureAwait(true);
                if (ticket != Interlocked.Read(ref generation) || !canImportMasters || !ReferenceEquals(reader, masters)) return;
                brands = (brandList.Value ?? []).Where(brand => brand.State == "active").ToList();
                // Clear nulls the file, so it and its name are restored before the same rows are
                // previewed again under this ticket.
                Clear();
                file = read;
                FileText.Text = fileName ?? string.Empty;
                await PreviewMastersAsync(read, ticket).ConfigureAwait(true);
                if (ticket != Interlocked.Read(ref generation)) return;
                // Shown only after the new preview, since that preview's Clear would hide an
                // outcome shown earlier.
                ShowOutcome($"Added {names}. The file has been read again below.", false);
                // Reloads the side panel so the new brands are listed; it uses the same ticket, so
                // a newer action still supersedes it.
                _ = LoadAllowedAsync(ticket);
            }
            finally
            {
                if (ticket == Interlocked.Read(ref generation)) Busy(false, null);
            }
        }

        /// <summary>
        /// Saves the rows that need fixing, each with the reason shown for it, as a CSV the user
        /// can correct and choose again.
        /// </summary>
        private void OnProblemsClicked(object sender, RoutedEventArgs e)
        {
            if (file is null) return;
            var save = new SaveFileDialog
            {
                Filter = "CSV file (*.csv)|*.csv",
                FileName = Path.GetFileNameWithoutExtension(template.FileName).Replace("-sample", "-to-fix", StringComparison.Ordinal) + ".csv",
                AddExtension = true,
                Title = "Save the rows that need fixing",
            };
            if (save.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                File.WriteAllText(save.FileName, ImportTemplates.ProblemsCsv(file, states), new UTF8Encoding(true));
                ShowOutcome($"Saved the rows that need fixing as {save.FileName}, each with a Problem column saying "
                    + "why. Correct them, then choose that file here.", false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ShowOutcome($"The file could not be saved there: {ex.Message}", true);
            }
        }

        private void OnClearClicked(object sender, RoutedEventArgs e)
        {
            // Incrementing the counter makes any preview or import still in flight drop its
            // results instead of redrawing the rows just cleared.
            Interlocked.Increment(ref generation);
            Clear();
        }

        /// <summary>
        /// Resets the file, both previews, the pending lines and every result area, leaving the
        /// kind, its guide and the side panel in place.
        /// </summary>
        private void Clear()
        {
            file = null;
            preview = null;
            previewSent = [];
            previewLocal = [];
            openingLines = [];
            states = [];
            RowList.Items.Clear();
            SummaryText.Text = string.Empty;
            ProblemText.Visibility = Visibility.Collapsed;
            OutcomeCard.Visibility = Visibility.Collapsed;
            OutcomeText.Text = string.Empty;
            ImportButton.Visibility = Visibility.Collapsed;
            AddBrandsButton.Visibility = Visibility.Collapsed;
            missingBrands = [];
            ProblemsButton.Visibility = Visibility.Collapsed;
            ClearButton.Visibility = Visibility.Collapsed;
            FileText.Text = "Nothing is imported until you have seen what will happen to every row.";
        }

        /// <summary>
        /// Replaces the row list with these states sorted by row number, then writes the summary
        /// and sets the buttons. With applied true it reports what was imported; otherwise it
        /// reports what would be.
        /// </summary>
        private void Show(IReadOnlyList<ImportRowState> judged, bool applied)
        {
            var list = new List<ImportRowState>();
            list.AddRange(judged.OrderBy(state => state.RowNo));
            states = list;
            RowList.Items.Clear();
            foreach (var state in states) RowList.Items.Add(Row(state));
            var fit = states.Count(state => state.Tone == RowTone.Ready);
            var clash = states.Count(state => state.Tone == RowTone.Fix);
            var skipped = states.Count(state => state.Tone == RowTone.Skipped);
            var done = states.Count(state => state.Tone == RowTone.Done);
            ClearButton.Visibility = Visibility.Visible;
            ProblemsButton.Visibility = clash > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (applied)
            {
                ImportButton.Visibility = Visibility.Collapsed;
                // Rows an earlier import had already recorded are marked done too, so they are
                // counted apart here. For example, 5 done, 2 of them already there, shows "3 items
                // imported, 2 items already in Dalvodor from before."
                var already = states.Count(state => state.Tone == RowTone.Done && state.Sentence == AlreadyImported);
                done -= already;
                SummaryText.Text = $"{Count(done)} imported" + (already > 0 ? $", {Count(already)} already in Dalvodor from before" : string.Empty) + ".";
                ShowOutcome($"Imported {Count(done)}" + (clash > 0
                    ? $". {Rows(clash)} {(clash == 1 ? "needs" : "need")} fixing and {(clash == 1 ? "was" : "were")} "
                      + $"left out: save {(clash == 1 ? "it" : "them")}, correct and import that file"
                    : string.Empty) + ".", done == 0);
                return;
            }
            SummaryText.Text = (fit == 0 ? "Nothing is ready to import yet" : Count(fit) + " ready to import")
                + (done > 0 ? $", {Count(done)} already imported" : string.Empty)
                + (clash > 0 ? $", {Rows(clash)} {(clash == 1 ? "needs" : "need")} fixing" : string.Empty)
                + (skipped > 0 ? $", {skipped} example {(skipped == 1 ? "row" : "rows")} left out" : string.Empty) + ".";
            ImportButton.Content = $"_Import {Count(fit)}";
            ImportButton.Visibility = fit > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The message is shown only when the file has rows and none of them is ready or done;
            // an empty list gets no message.
            if (fit == 0 && done == 0 && states.Count > 0)
                ShowProblem("Nothing in this file can be imported yet. Each row below says why.");
        }

        /// <summary>
        /// Draws one row as row number, a coloured status badge, and the row's summary with its
        /// sentence. The badge colours are resource references, so they follow theme changes.
        /// </summary>
        private ListBoxItem Row(ImportRowState state)
        {
            var (label, tint, foreground) = state.Tone switch
            {
                RowTone.Ready => ("Ready", "OkSoft", "Ok"),
                RowTone.Done => ("Imported", "AccentSoft", "Accent"),
                RowTone.Skipped => ("Left out", "Surface3", "Muted"),
                _ => ("Needs fixing", "WarnSoft", "Warn"),
            };
            var line = new Grid();
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.Children.Add(new TextBlock
            {
                Text = $"Row {state.RowNo}", Style = (Style)FindResource("CardSecondary"),
                VerticalAlignment = VerticalAlignment.Top,
            });
            var badge = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            };
            badge.SetResourceReference(Border.BackgroundProperty, tint);
            badge.Child = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeights.SemiBold };
            ((TextBlock)badge.Child).SetResourceReference(TextBlock.ForegroundProperty, foreground);
            Grid.SetColumn(badge, 1);
            line.Children.Add(badge);
            var words = new StackPanel();
            words.Children.Add(new TextBlock { Text = state.Summary, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis });
            if (!string.IsNullOrWhiteSpace(state.Sentence))
            {
                var reason = new TextBlock { Text = state.Sentence, Style = (Style)FindResource("CardSecondary"), TextWrapping = TextWrapping.Wrap };
                if (state.Tone == RowTone.Fix) reason.SetResourceReference(TextBlock.ForegroundProperty, "Crit");
                words.Children.Add(reason);
            }
            Grid.SetColumn(words, 2);
            line.Children.Add(words);
            var item = new ListBoxItem { Content = line, Padding = new Thickness(8, 8, 8, 8), Tag = state };
            // Screen readers hear the row number, status, summary and sentence as one name.
            AutomationProperties.SetName(item,
                $"Row {state.RowNo}, {label}: {state.Summary}. {state.Sentence}");
            return item;
        }

        /// <summary>
        /// Turns one server outcome into a row state. The outcome's RowNo is taken as a 1-based
        /// position in the rows sent, so with sent rows 3, 5 and 6, RowNo 2 maps to file row 5.
        /// Clamp keeps the index inside the array.
        /// </summary>
        private ImportRowState FromCell(ImportRowOutcome outcome, ImportRow[] sent, bool applied)
        {
            var row = sent[Math.Clamp(outcome.RowNo - 1, 0, sent.Length - 1)];
            var summary = Summary(row);
            if (!outcome.IsAccepted)
                return new ImportRowState(row.RowNo, summary, RowTone.Fix,
                    outcome.Message ?? "This row cannot be imported as it stands.");
            // A normalised outcome lists only the columns whose saved value is not blank and
            // differs from what the file had, for example "Will be saved as Unit NOS."
            var sentenced = string.Equals(outcome.Outcome, "normalised", StringComparison.Ordinal)
                && outcome.Normalised is { } values
                ? "Will be saved as " + string.Join(", ", template.Columns
                    .Where(column => values.TryGetValue(column.Key, out var value)
                        && !string.IsNullOrWhiteSpace(value)
                        && !string.Equals(value, row.Value(column.Key), StringComparison.Ordinal))
                    .Select(column => column.Heading + " " + values[column.Key])) + "."
                : null;
            return new ImportRowState(row.RowNo, summary, applied ? RowTone.Done : RowTone.Ready,
                sentenced == "Will be saved as ." ? null : sentenced);
        }

        private ImportRowState Skipped(ImportRow row) => new(row.RowNo, Summary(row), RowTone.Skipped,
            "The sample file's example row. Delete it or replace it with your own.");

        /// <summary>
        /// Shows the code column and the template's second column. For example, "A100  ·  Hex bolt"
        /// drops any value that is null, and "(empty row)" is shown when nothing is left.
        /// </summary>
        private string Summary(ImportRow row) =>
            string.Join("  ·  ", new[] { row.Value(template.CodeColumn.Key), row.Value(template.Columns[1].Key) }
                .Where(part => part is not null)) is { Length: > 0 } text ? text : "(empty row)";

        private void Busy(bool busy, string? text)
        {
            Working.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // A null text leaves the summary as it was, which is how Busy(false, null) stops the
            // indicator without wiping the summary.
            if (text is not null) SummaryText.Text = text;
        }

        private void ShowProblem(string sentence)
        {
            // A file with no checkable rows has nothing to import and no way
            // forward, so what stays on screen is the answer to it.
            if (file is not null && states.Count == 0 && preview is null)
            {
                SummaryText.Text = "Preview unavailable";
                ImportButton.Visibility = Visibility.Collapsed;
            }
            ProblemText.Text = sentence;
            ProblemText.Visibility = Visibility.Visible;
            ClearButton.Visibility = Visibility.Visible;
        }

        private void ShowOutcome(string sentence, bool problem)
        {
            OutcomeText.Text = sentence;
            // Set by resource key, so the warning and success colours follow the current theme.
            OutcomeCard.SetResourceReference(Border.BackgroundProperty, problem ? "WarnSoft" : "OkSoft");
            OutcomeCard.SetResourceReference(Border.BorderBrushProperty, problem ? "WarnLine" : "OkLine");
            OutcomeCard.Visibility = Visibility.Visible;
        }

        /// <summary>"1 item" / "2 items" — the template names the kind.</summary>
        private string Count(int count) => $"{count} {(count == 1 ? template.Noun : template.Plural)}";

        /// <summary>
        /// Row counts read the same for every kind, unlike Count, which uses the template's own
        /// noun.
        /// </summary>
        private static string Rows(int count) => $"{count} {(count == 1 ? "row" : "rows")}";

        /// <summary>
        /// No failure means no answer at all. A failure that is not a refusal reads as a connection
        /// problem, and a refusal is blamed on the file's format.
        /// </summary>
        private static string Sentence(CellFailure? failure) => failure switch
        {
            null => "Dalvodor did not answer. Check the connection and try again.",
            { IsRefusal: false } => "Dalvodor could not be reached just now. Nothing was changed; try again in a moment.",
            _ => "Dalvodor could not read the file this way. Start from the sample file and try again.",
        };
    }
}
