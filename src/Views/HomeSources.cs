using System;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Arap;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Manufacturing;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Dalvodor.Windows.ClientGate.Domain.Sales;
using Dalvodor.Windows.ClientGate.Setup;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>The adapters plus scope a session opens for the Home view.</summary>
/// <param name="CompanyName">Current company name; null when none exists yet.</param>
/// <param name="EntityId">Target scope of the three live reports; null on the local footing.</param>
/// <param name="SettingUp">True while the company is in setup access: the setup steps alone show.</param>
/// <param name="Entities">How many companies the database holds.</param>
/// <param name="Setup">Writer that created the company; null in setup-only mode.</param>
public sealed record HomeSources(
    string? CompanyName,
    Guid? EntityId,
    bool SettingUp,
    int Entities,
    IInventoryReader? Inventory,
    IPurchaseReader? Purchases,
    ISalesReader? Sales,
    IArapReader? Arap,
    IBomReader? Boms,
    IMastersReader? Masters,
    CompanySetupWriter? Setup);
