using System;
using System.Collections.Generic;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>Create a purchase order (from user input).</summary>
/// <param name="OrderId">Client-generated order ID.</param>
/// <param name="LegalEntityId">Buying legal entity.</param>
/// <param name="SupplierId">Supplier to purchase from.</param>
/// <param name="OrderedOn">Date ordered, if given.</param>
/// <param name="ExpectedOn">Expected delivery date, if any.</param>
/// <param name="Notes">Free-text notes, if any.</param>
/// <param name="Lines">Line items.</param>
/// <param name="DeliverToWarehouseId">Warehouse to deliver to, if any.</param>
/// <param name="SupplierReference">Supplier's quote/proforma/order number, if any.</param>
public sealed record NewPurchaseOrder(
    Guid OrderId,
    Guid LegalEntityId,
    Guid SupplierId,
    DateOnly? OrderedOn,
    DateOnly? ExpectedOn,
    string Notes,
    IReadOnlyList<OrderLineInput> Lines,
    Guid? DeliverToWarehouseId = null,
    string? SupplierReference = null);

/// <summary>One line of a purchase order's input.</summary>
/// <param name="ItemId">Item being ordered.</param>
/// <param name="Quantity">Quantity to order, in the item's UQC.</param>
/// <param name="UqcCode">Unit of measure.</param>
/// <param name="RateMinor">Rate per unit in minor currency units.</param>
/// <param name="DiscountBp">Discount in basis points, if any.</param>
/// <param name="TaxRateBp">Tax rate in basis points, if any.</param>
public sealed record OrderLineInput(
    Guid ItemId,
    decimal Quantity,
    string UqcCode,
    decimal RateMinor,
    int? DiscountBp = null,
    int? TaxRateBp = null);

/// <summary>Receive stock against a purchase order (from user input).</summary>
/// <param name="ReceiptId">Client-generated receipt ID.</param>
/// <param name="LegalEntityId">Receiving legal entity.</param>
/// <param name="SupplierId">Supplier the stock came from.</param>
/// <param name="OrderId">Purchase order being received against, if any.</param>
/// <param name="WarehouseId">Warehouse the stock is received into.</param>
/// <param name="ChallanNumber">Supplier's delivery-challan number.</param>
/// <param name="ChallanDate">Challan date.</param>
/// <param name="ReceivedOn">Date stock was physically received, if given.</param>
/// <param name="ChargesMinor">Freight/handling charges in minor currency units, if any.</param>
/// <param name="Notes">Free-text notes, if any.</param>
/// <param name="Lines">Received lines.</param>
/// <param name="Transporter">Transporter name, if known.</param>
/// <param name="VehicleNumber">Vehicle registration number, if known.</param>
/// <param name="EwayBillNumber">E-way bill number, if applicable.</param>
public sealed record NewGoodsReceipt(
    Guid ReceiptId,
    Guid LegalEntityId,
    Guid SupplierId,
    Guid? OrderId,
    Guid WarehouseId,
    string ChallanNumber,
    DateOnly ChallanDate,
    DateOnly? ReceivedOn,
    long? ChargesMinor,
    string Notes,
    IReadOnlyList<ReceiptLineInput> Lines,
    string? Transporter = null,
    string? VehicleNumber = null,
    string? EwayBillNumber = null);
