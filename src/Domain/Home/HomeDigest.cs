using System;
using System.Collections.Generic;
using System.Linq;
using Dalvodor.Windows.ClientGate.Domain.Arap;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Manufacturing;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Domain.Home;

/// <summary>How urgent a line on the home page is.</summary>
public enum AttentionTone
{
    /// <summary>Worth knowing, nothing is wrong</summary>
    Info,

    /// <summary>Something to look at before long</summary>
    Warning,

    /// <summary>Something overdue or over a limit</summary>
    Critical,
}

/// <summary>A place the home page can take the operator to.</summary>
public enum HomeTarget
{
    /// <summary>The shared master data, not a place of its own</summary>
    None,

    /// <summary>The company's own details and its sites</summary>
    Company,

    /// <summary>Companies and sites, where an ERP rehearsal is set up</summary>
    Environments,

    /// <summary>The item catalogue</summary>
    Masters,

    /// <summary>Material lists</summary>
    Boms,

    /// <summary>Production batches</summary>
    Production,

    /// <summary>Visual defects found at final assembly</summary>
    Issues,

    /// <summary>Customer orders</summary>
    Sales,

    /// <summary>Supplier orders and goods received</summary>
    Purchases,

    /// <summary>What we owe and what is owed to us</summary>
    Money,

    /// <summary>On-hand stock</summary>
    Stock,

    /// <summary>The month's figures</summary>
    Reports,
}

/// <summary>One quiet line on the home page: something the business should look at.</summary>
/// <param name="Text">What needs noticing, in the user's words</param>
/// <param name="Detail">Why it matters, when the line is not self-explanatory</param>
/// <param name="Target">Where to go to look at it</param>
/// <param name="Tone">How urgent it is, from a matter-of-fact note to a matter of money owed</param>
public sealed record AttentionItem(string Text, string? Detail, HomeTarget Target, AttentionTone Tone);

/// <summary>One chore in the first-run list, done or still to do, with the page to do it on.</summary>
public sealed record SetupStep(string Title, string Detail, bool Done, HomeTarget Target);

/// <summary>What the reads found, distilled for the digest without dragging the backend in.</summary>
/// <param name="Stock">On-hand stock</param>
/// <param name="Purchases">Supplier orders and goods received</param>
/// <param name="Money">What we owe and what is owed, where small business accounts is built in</param>
/// <param name="Boms">Material lists and who needs to act on them</param>
public sealed record HomeFacts(
    StockSummary? Stock,
    PurchaseSummary? Purchases,
    SalesSummary? Sales,
    ArapSummary? Money,
    IReadOnlyList<BomSummary>? Boms);

/// <summary>How much of the first-run list is already done.</summary>
/// <param name="Companies">How many companies are registered</param>
/// <param name="Sites">How many assembly sites those companies have between them</param>
/// <param name="Warehouses">How many stores are set up at those sites</param>
/// <param name="Items">How many items the company can use, catalogue rows included</param>
/// <param name="Boms">How many material lists exist</param>
/// <param name="MoreItems">Whether the item count is the fetched page, with more on the server the way the other counts are not</param>
public sealed record SetupFacts(
    int Companies, int Sites, int Warehouses, int Items, int Boms, bool MoreItems = false);

/// <summary>The arithmetic behind the home page, kept apart from the page so a facts-to-lines
/// mapping is a unit test and the wording is decided once. HomePageViewModel wanted a
/// presentation project to test it in.</summary>
public static class HomeDigest
{
    /// <summary>The overdue money, the stock below its reorder level, the bills falling due,
    /// the late purchase orders, the deliveries never billed and the stock on quarantine, most
    /// urgent first.</summary>
    /// <param name="facts">What the reads found</param>
    public static IReadOnlyList<AttentionItem> Attention(HomeFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // Lines are added in display order and never sorted afterwards, so a new line must be
        // inserted at its rank: Critical money first, then the Warnings, then the Info notes. An
        // empty list, never null, means nothing needs attention.
        var items = new List<AttentionItem>();

        // With no money summary, none of the three money lines can appear, however overdue
        // anything is.
        ArapSummary? money = facts.Money;
        // Only a positive overdue amount raises a line. Zero and negative amounts stay silent.
        if (money is not null && money.ReceivableOverdueMinor > 0)
        {
            items.Add(new AttentionItem(
                Text:   $"{LedgerJson.Rupees(money.ReceivableOverdueMinor)} from customers is overdue",
                Detail: money.CustomersToChase == 1
                    ? "One customer to follow up."
                    : Count(money.CustomersToChase, "customer", "customers") + " to follow up.",
                Target: HomeTarget.Money,
                Tone:   AttentionTone.Critical));
        }

        // This line follows the receivables line, so money owed to us shows above money we owe
        // when both are overdue.
        if (money is not null && money.PayableOverdueMinor > 0)
        {
            items.Add(new AttentionItem(
                Text:   $"{LedgerJson.Rupees(money.PayableOverdueMinor)} of supplier bills is overdue",
                Detail: "Pay or agree new dates before suppliers chase you.",
                Target: HomeTarget.Money,
                Tone:   AttentionTone.Critical));
        }

        // Below the level kept, before more is ordered nor stock run out.
        if (facts.Stock is { BelowReorder: > 0 } stock)
        {
            items.Add(new AttentionItem(
                Text:   stock.BelowReorder == 1
                    ? "One item is below its reorder level"
                    : Count(stock.BelowReorder, "item", "items") + " are below their reorder level",
                Detail: "Order more before the line runs short.",
                Target: HomeTarget.Stock,
                Tone:   AttentionTone.Warning));
        }

        // Bills falling due are only a Warning and sit below low stock. Bills already overdue are
        // raised above as Critical.
        if (money is not null && money.PayableDueSoonMinor > 0)
        {
            items.Add(new AttentionItem(
                Text:   $"{LedgerJson.Rupees(money.PayableDueSoonMinor)} "
                        + "of supplier bills falls due this week",
                Detail: "Plan the payments.",
                Target: HomeTarget.Money,
                Tone:   AttentionTone.Warning));
        }

        // The property pattern skips a missing purchase summary and any count that is zero or
        // less.
        if (facts.Purchases is { OrdersPastDue: > 0 } purchases)
        {
            items.Add(new AttentionItem(
                Text:   purchases.OrdersPastDue == 1
                    ? "One purchase order is past its delivery date"
                    : Count(purchases.OrdersPastDue, "purchase order", "purchase orders")
                      + " are past their delivery date",
                Detail: "Check with the supplier.",
                Target: HomeTarget.Purchases,
                Tone:   AttentionTone.Warning));
        }

        // The invoices the ERP refuses until the customer pays.
        if (facts.Sales is { CustomersOverLimit: > 0 } sales)
        {
            // Sales is the page to open because this is the customer's limit, even though the
            // refusal shows up when invoicing.
            items.Add(new AttentionItem(
                Text:   sales.CustomersOverLimit == 1
                    ? "One customer is over their credit limit"
                    : Count(sales.CustomersOverLimit, "customer", "customers")
                      + " are over their credit limit",
                Detail: "New invoices to them will be refused until they pay.",
                Target: HomeTarget.Sales,
                Tone:   AttentionTone.Warning));
        }

        // A receipt can wait a week, or may never come, for its supplier bill. Missing money
        // in the wrong direction, so said quietly and below everything that is overdue.
        if (facts.Purchases is { UnbilledReceipts: > 0 } unbilled)
        {
            // This checks the same purchase summary again so the late-orders Warning and this Info
            // line can appear independently, each at its own rank.
            items.Add(new AttentionItem(
                Text:   unbilled.UnbilledReceipts == 1
                    ? "One delivery is waiting for its supplier bill"
                    : Count(unbilled.UnbilledReceipts, "delivery", "deliveries")
                      + " are waiting for their supplier bill",
                Detail: "Record the bill when it arrives so what you owe is right.",
                Target: HomeTarget.Purchases,
                Tone:   AttentionTone.Info));
        }

        // Received stock waits in quarantine until it is inspected, and cannot be issued before.
        if (facts.Stock is { WithQuarantine: > 0 } onQuarantine)
        {
            items.Add(new AttentionItem(
                Text:   onQuarantine.WithQuarantine == 1
                    ? "One item has stock waiting for inspection"
                    : Count(onQuarantine.WithQuarantine, "item", "items")
                      + " have stock waiting for inspection",
                Detail: "Release or reject it so it can be used.",
                Target: HomeTarget.Stock,
                Tone:   AttentionTone.Info));
        }

        // Only an exact, case-sensitive "submitted" state counts toward review. A missing list of
        // material lists counts as none.
        int submitted = facts.Boms?.Count(b => b.State == "submitted") ?? 0;
        // Zero is the common case, so no line is added unless a list is actually waiting.
        if (submitted > 0)
        {
            items.Add(new AttentionItem(
                Text:   submitted == 1
                    ? "One material list is waiting for review"
                    : Count(submitted, "material list", "material lists") + " are waiting for review",
                Detail: "Someone other than the author approves it.",
                Target: HomeTarget.Boms,
                Tone:   AttentionTone.Info));
        }

        return items;
    }

    /// <summary>The first-run chores with what is true now: each step says where to go and
    /// how much of it has been done.</summary>
    public static IReadOnlyList<SetupStep> Setup(SetupFacts facts)
    {
        // A null facts record throws at once rather than marking every setup step as not done.
        ArgumentNullException.ThrowIfNull(facts);

        // The steps keep this order, and each is done once its count is above zero. With more
        // items on the server than were fetched, 200 items read "200+ items in your catalogue.",
        // because the space after the number becomes "+ ".
        return
        [
            new SetupStep(
                Title:  "Register your company",
                Detail: facts.Companies > 0
                    ? Named(facts.Companies, "company", "companies") + " registered."
                    : "The legal name on your registration documents.",
                Done:   facts.Companies > 0,
                Target: HomeTarget.Company),

            new SetupStep(
                Title:  "Add your assembly site",
                Detail: facts.Sites > 0
                    ? Named(facts.Sites, "site", "sites") + " added."
                    : "Where your packs are put together, with its address.",
                Done:   facts.Sites > 0,
                Target: HomeTarget.Company),

            new SetupStep(
                Title:  "Add your stores",
                Detail: facts.Warehouses > 0
                    ? Named(facts.Warehouses, "store", "stores") + " ready to hold stock."
                    : "The places stock is kept at each site.",
                Done:   facts.Warehouses > 0,
                Target: HomeTarget.Company),

            new SetupStep(
                Title:  "Add materials and products",
                Detail: facts.Items > 0
                    ? (facts.MoreItems
                        ? Count(facts.Items, "item", "items").Replace(" ", "+ ", StringComparison.Ordinal)
                        : Named(facts.Items, "item", "items"))
                      + " in your catalogue."
                    : "Cells, components and battery packs — typed in or pasted from Excel.",
                Done:   facts.Items > 0,
                Target: HomeTarget.Masters),

            new SetupStep(
                Title:  "Write your first bill of materials",
                Detail: facts.Boms > 0
                    ? Named(facts.Boms, "material list", "material lists") + " started."
                    : "What goes into one battery pack.",
                Done:   facts.Boms > 0,
                Target: HomeTarget.Boms),
        ];
    }

    /// <summary>Good morning and the like are the page's, so the hour boundaries live here
    /// rather than in a converter.</summary>
    public static string Greeting(DateTime local) => local.Hour switch
    {
        < 12 => "Good morning",
        < 17 => "Good afternoon",
        _    => "Good evening",
    };

    /// <summary>
    /// N0 formats with the current culture's group separator, so 1234 reads "1,234 items" on an
    /// English machine. One uses the singular word, and every other count, zero included, uses the
    /// plural.
    /// </summary>
    private static string Count(int count, string one, string many) =>
        $"{count:N0} {(count == 1 ? one : many)}";

    /// <summary>
    /// One reads "1 company". Any other count goes through Count and gets the same grouping, so
    /// 2500 reads "2,500 companies".
    /// </summary>
    private static string Named(int count, string one, string many) =>
        count == 1 ? "1 " + one : Count(count, one, many);
}
