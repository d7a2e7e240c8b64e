namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>Everything a new item is created with; an alias text, when given, is recorded as its
/// OEM model.</summary>
public sealed record NewItem(
    string ItemCode,
    string CategoryKey,
    string TrackingMode,
    string Name,
    string UqcCode,
    string? HsnSacCode,
    Guid? BrandId,
    DateOnly ValidFrom,
    string? AliasText,
    BatteryAttributes? Battery);

/// <summary>A new revision of an item, in force from ValidFrom.</summary>
public sealed record NewRevision(
    string Name,
    string UqcCode,
    string? HsnSacCode,
    Guid? BrandId,
    DateOnly ValidFrom,
    string? Reason,
    BatteryAttributes? Battery);
