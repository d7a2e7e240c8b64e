using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Masters = Dalvodor.Windows.ClientGate.Domain.Masters;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Items, customers, suppliers and stores. The checks an operator must do —
/// HSN on items, GSTIN on parties — are counted in the insight strip and each
/// has its own view in the rail; a write shows its result, and a refusal is
/// shown with the cell's reason.
///
/// Masters are never deleted: Deactivate is the end of an item's lifecycle,
/// and the item stays readable from its documents afterwards.
/// </summary>
public partial class MastersView
{
    private const string ItemsGlyph = "\uE8EC";
    private const string PartiesGlyph = "\uE77B";
    private const string StoresGlyph = "\uE7B8";
    private const string GapGlyph = "\uE7BA";
    private const string RetiredGlyph = "\uE894";

    /// <summary>
    /// Null when the signed-in subject lacks masters.read; every read and write path returns early
    /// on null, and the state card then explains that there is no catalog to read.
    /// </summary>
    private Masters.IMastersReader? reader;
    private Masters.PartySetupWriter? partyWriter;
    private PartySetupWindow? partyWindow;
    private bool canWrite;
    /// <summary>
    /// Bumped whenever the reader, subject or write right changes; an async handler captures it
    /// before awaiting and drops its result if it moved, so a late reply never lands on a different
    /// binding.
    /// </summary>
    private long bindingGeneration;
    private string? subject;
    private MasterView? view;
    private Guid? showParty;
    /// <summary>
    /// Opaque paging cursors from the last page read; null or empty means no further page, which
    /// hides Load more.
    /// </summary>
    private string? itemCursor;
    private string? partyCursor;
    private MastersArea area;
    private MastersForm form;
    private Masters.Item? item;
    private Masters.Party? party;
    private CellFailure? failure;
    private DateTimeOffset? readAt;
    private string? search;
    /// <summary>
    /// One source per full load; a new load or unloading the control cancels the previous one so
    /// its results are never applied.
    /// </summary>
    private CancellationTokenSource? loading;

    /// <summary>
    /// The left-rail views over the lists, including the filtered ones the
    /// insight tiles open.
    /// </summary>
    private List<MasterView> views = [];

    private IReadOnlyList<Masters.ItemCategory> categories = [];
    private IReadOnlyList<UqcCode> units = [];
    private IReadOnlyList<Brand> brands = [];
    private readonly List<ItemSummary> items = [];
    private readonly List<PartySummary> parties = [];
    private IReadOnlyList<Masters.Warehouse> warehouses = [];
    private IReadOnlyList<Site> sites = [];
    private IReadOnlyList<ItemRevision> revisions = [];

    public MastersView() : this(null)
    {
    }

    internal MastersView(ResourceDictionary? resources)
    {
        if (resources is not null)
        {
            Resources = resources;
        }

        InitializeComponent();
        // Attaches the write form's parts to the shared composer before anything renders.
        Composer.Attach(FormCard, WriteResult, FormSubmit, FormCancel, "Setup");
        Theme.Changed += OnThemeChanged;
        // Unhooking from the static Theme.Changed keeps the unloaded view from being held alive
        // and repainted; cancelling the load stops a pending read from rendering into it.
        Unloaded += (_, _) =>
        {
            Theme.Changed -= OnThemeChanged;
            loading?.Cancel();
            loading?.Dispose();
            loading = null;
        };
        // Renders the unbound state: with no reader yet, the state card shows the not-signed-in
        // message.
        RenderAll();
    }
}
