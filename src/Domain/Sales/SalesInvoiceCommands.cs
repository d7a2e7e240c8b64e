/*
 * Input records carry sales order lines, sales invoice lines and the invoice header. Each invoice
 * record has an explicit constructor whose parameters map one to one onto init-only properties,
 * and a matching Deconstruct unpacks them in the same order. Because the properties are init-only,
 * object initializers and `with` expressions can still replace single values. An invoice line
 * works out its own amount from its quantity and rate.
 */
using System;
using System.Collections.Generic;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// Inputs for sales orders and sales invoices: order lines, invoice lines
/// and the invoice header.
/// </summary>
public sealed record SalesOrderLineInput(
    Guid ItemId, decimal Quantity, string UqcCode, decimal RateMinor, int TaxRateBp);

/// <summary>
/// Record equality compares Serials by list reference, not by contents, so two lines with the same
/// serials held in separate lists are unequal.
/// </summary>
public sealed record InvoiceLineInput
{
    public int? OrderLineNo { get; init; }
    public Guid? ItemId { get; init; }
    public decimal Quantity { get; init; }
    public string UqcCode { get; init; }
    /// <summary>
    /// When this is null, LineAmountPaise treats the rate as zero; with a rate set, 2.5 units at
    /// 400 give 1000.
    /// </summary>
    public decimal? RateMinor { get; init; }
    public int? TaxRateBp { get; init; }
    public string ZeroRateReason { get; init; }
    public string LotCode { get; init; }
    public IReadOnlyList<string> Serials { get; init; }
    public string Description { get; init; }
    public string HsnSacCode { get; init; }

    /// <summary>Quantity times rate, in minor units; a line that leaves its rate to its order line
    /// counts as nothing.</summary>
    public decimal LineAmountPaise => Quantity * (RateMinor ?? 0);

    /// <summary>
    /// Description and HsnSacCode default to null, so callers may pass only the first nine values,
    /// but every other nullable argument must be given explicitly.
    /// </summary>
    public InvoiceLineInput(
        int? OrderLineNo, Guid? ItemId, decimal Quantity, string UqcCode,
        decimal? RateMinor, int? TaxRateBp, string ZeroRateReason,
        string LotCode, IReadOnlyList<string> Serials, string Description = null, string HsnSacCode = null)
    {
        this.OrderLineNo = OrderLineNo;
        this.ItemId = ItemId;
        this.Quantity = Quantity;
        this.UqcCode = UqcCode;
        this.RateMinor = RateMinor;
        this.TaxRateBp = TaxRateBp;
        this.ZeroRateReason = ZeroRateReason;
        this.LotCode = LotCode;
        this.Serials = Serials;
        this.Description = Description;
        this.HsnSacCode = HsnSacCode;
    }

    /// <summary>
    /// The out parameters follow constructor order, so a deconstruction must list all eleven values
    /// in that sequence.
    /// </summary>
    public void Deconstruct(
        out int? OrderLineNo, out Guid? ItemId, out decimal Quantity, out string UqcCode,
        out decimal? RateMinor, out int? TaxRateBp, out string ZeroRateReason,
        out string LotCode, out IReadOnlyList<string> Serials, out string Description, out string HsnSacCode)
    {
        OrderLineNo = this.OrderLineNo;
        ItemId = this.ItemId;
        Quantity = this.Quantity;
        UqcCode = this.UqcCode;
        RateMinor = this.RateMinor;
        TaxRateBp = this.TaxRateBp;
        ZeroRateReason = this.ZeroRateReason;
        LotCode = this.LotCode;
        Serials = this.Serials;
        Description = this.Description;
        HsnSacCode = this.HsnSacCode;
    }
}

public sealed record NewSalesInvoice
{
    public Guid InvoiceId { get; init; }
    public Guid LegalEntityId { get; init; }
    public Guid CustomerId { get; init; }
    public Guid? OrderId { get; init; }
    public Guid WarehouseId { get; init; }
    public DateOnly? InvoiceDate { get; init; }
    public string Notes { get; init; }
    /// <summary>
    /// As with line serials, record equality compares this list by reference, so two invoices with
    /// identical lines in different lists are unequal.
    /// </summary>
    public IReadOnlyList<InvoiceLineInput> Lines { get; init; }

    public NewSalesInvoice(
        Guid InvoiceId, Guid LegalEntityId, Guid CustomerId, Guid? OrderId,
        Guid WarehouseId, DateOnly? InvoiceDate, string Notes,
        IReadOnlyList<InvoiceLineInput> Lines)
    {
        this.InvoiceId = InvoiceId;
        this.LegalEntityId = LegalEntityId;
        this.CustomerId = CustomerId;
        this.OrderId = OrderId;
        this.WarehouseId = WarehouseId;
        this.InvoiceDate = InvoiceDate;
        this.Notes = Notes;
        this.Lines = Lines;
    }

    /// <summary>
    /// Yields the eight header values in constructor order, so a caller can unpack an invoice
    /// positionally.
    /// </summary>
    public void Deconstruct(
        out Guid InvoiceId, out Guid LegalEntityId, out Guid CustomerId, out Guid? OrderId,
        out Guid WarehouseId, out DateOnly? InvoiceDate, out string Notes,
        out IReadOnlyList<InvoiceLineInput> Lines)
    {
        InvoiceId = this.InvoiceId;
        LegalEntityId = this.LegalEntityId;
        CustomerId = this.CustomerId;
        OrderId = this.OrderId;
        WarehouseId = this.WarehouseId;
        InvoiceDate = this.InvoiceDate;
        Notes = this.Notes;
        Lines = this.Lines;
    }
}
