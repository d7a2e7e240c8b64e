using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Dalvodor.Windows.ClientGate.Domain;

namespace Dalvodor.Windows.ClientGate.ViewModels;

/// <summary>
/// A folder in the files tab's left tree.
///
/// A folder is a saved view, not storage: it filters on a property the
/// document already carries. A document never moves, never needs naming
/// twice, and leaves the folder when its kind or account changes - which is
/// the whole point, since the alternative is a folder of copies that does not
/// know about the newer certificate.
/// </summary>
public sealed class FolderNode : INotifyPropertyChanged
{
    private bool isSelected;
    /// <summary>
    /// Folders start expanded.
    /// </summary>
    private bool isExpanded = true;

    public FolderNode(string name, string glyph, string brushKey,
        Func<TenantDocument, bool> match, FolderNode? parent = null)
    {
        Name = name;
        Glyph = glyph;
        BrushKey = brushKey;
        Match = match;
        // Setting Parent does not add this node to the parent's Children; the caller has to do
        // both.
        Parent = parent;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; }

    public string Glyph { get; }

    /// <summary>The theme acts on this resource; the tree never hard-codes colour.</summary>
    public string BrushKey { get; }

    /// <summary>
    /// Resolved on every read, falling back to gray when the key is missing from the resources.
    /// </summary>
    public Brush GlyphBrush =>
        Application.Current.TryFindResource(BrushKey) as Brush ?? Brushes.Gray;

    public Func<TenantDocument, bool> Match { get; }

    public FolderNode? Parent { get; }

    public List<FolderNode> Children { get; } = new();

    /// <summary>
    /// Count raises no PropertyChanged, so neither it nor CountLabel notifies a bound view when it
    /// changes.
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// A zero count shows as blank, so empty folders carry no badge.
    /// </summary>
    public string CountLabel => Count == 0 ? string.Empty : Count.ToString("N0", CultureInfo.CurrentCulture);

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Raises only on a real change, so a two-way binding writing back the same value does
            // not loop.
            if (isSelected != value)
            {
                isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }

    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            if (isExpanded != value)
            {
                isExpanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }
    }

    /// <summary>from the root down, for the breadcrumb.</summary>
    public IReadOnlyList<FolderNode> Path
    {
        get
        {
            var path = new List<FolderNode>();
            // Inserting at the front yields root first, for example root, child, this node for a
            // node two levels down.
            for (var node = this; node != null; node = node.Parent)
            {
                path.Insert(0, node);
            }

            return path;
        }
    }

    /// <summary>This folder and every folder under it - a parent is its children's union.</summary>
    public IEnumerable<FolderNode> Descendants()
    {
        // Pre-order: each folder comes before everything beneath it.
        yield return this;
        foreach (var child in Children)
        {
            foreach (var node in child.Descendants())
            {
                yield return node;
            }
        }
    }
}
