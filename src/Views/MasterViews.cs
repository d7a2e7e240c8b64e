/*
 * Turns a category label into an icon glyph for binding, and holds what one master's directory
 * tile shows: name, glyph, brush key, area, optional filters and a count.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Dalvodor.Windows.ClientGate.Domain.Masters;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>Maps a category label to its Segoe Fluent Icons glyph.</summary>
public sealed class MasterGlyphConverter : IValueConverter
{
    private const string Battery = "\uE859";
    private const string Lightning = "\uE945";
    private const string Board = "\uE770";
    private const string Package = "\uE7B8";
    private const string Tag = "\uE8EC";

    /// <summary>
    /// Matching ignores case by upper-casing first, so "cell" becomes "CELL" and yields Battery.
    /// Unknown labels and non-string values, null included, fall back to Tag.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) => value is string category
        ? category.ToUpperInvariant() switch
        {
            "BATTERY" or "CELL" => Battery,
            "ADAPTER" or "CHARGER" => Lightning,
            "PCBA" or "BMS" => Board,
            "CASING" or "ENCLOSURE" => Package,
            _ => Tag,
        }
        : Tag;

    /// <summary>
    /// Only one-way bindings work; a two-way binding throws here.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException("A glyph does not convert back to a category.");
}

/// <summary>A master's tile in the directory, with its presentation.</summary>
public sealed class MasterView(
    string name,
    string glyph,
    string brushKey,
    MastersArea area,
    Func<ItemSummary, bool>? itemFilter = null,
    Func<PartySummary, bool>? partyFilter = null)
{
    public string Name { get; } = name;
    public string Glyph { get; } = glyph;
    public string BrushKey { get; } = brushKey;
    public MastersArea Area { get; } = area;
    /// <summary>
    /// Both filters are null unless passed in.
    /// </summary>
    public Func<ItemSummary, bool>? ItemFilter { get; } = itemFilter;
    public Func<PartySummary, bool>? PartyFilter { get; } = partyFilter;
    public Brush? GlyphBrush { get; set; }
    public int Count { get; set; }
    /// <summary>
    /// Shows group separators and no decimals in the current culture, e.g. 12345 as "12,345" under
    /// en-US.
    /// </summary>
    public string CountLabel => Count.ToString("N0", CultureInfo.CurrentCulture);
}
