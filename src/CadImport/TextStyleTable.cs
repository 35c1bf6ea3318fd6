/*
 * Keeps an ordered list of text styles plus the name of the current one, with names matched
 * case-insensitively everywhere through FindStyle. The table starts with a fixed set of catalog
 * styles and Standard7 as current. AddStyle copies the current style under a name made unique by a
 * numeric suffix. MergeStyles updates matching styles in place and clones unknown ones in, while
 * ReplaceStyles discards the list and loads clones. The many short methods near the end forward to
 * these same operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;

namespace CadImport;

/// <summary>
/// Named text style collection with a current style.
/// </summary>
public sealed class TextStyleTable
{
    private readonly List<CadTextStyle> _styles;
    private string _currentStyleName;

    public TextStyleTable()
    {
        _styles =
        [
            new CadTextStyle(ScTextStyleCatalog.DefaultName) { FontName = ScTextStyleCatalog.RendabexStandardShxFont },
            new CadTextStyle(ScTextStyleCatalog.Arial) { FontName = ScTextStyleCatalog.ArialFont },
            new CadTextStyle(ScTextStyleCatalog.Simplex) { FontName = ScTextStyleCatalog.SimplexFont },
            new CadTextStyle(ScTextStyleCatalog.CountourSimplex) { FontName = ScTextStyleCatalog.CountourSimplexFont },
            new CadTextStyle(ScTextStyleCatalog.Geotech) { FontName = ScTextStyleCatalog.GeotechFont },
            new CadTextStyle(ScTextStyleCatalog.GeotechCountour) { FontName = ScTextStyleCatalog.GeotechCountourFont },
            new CadTextStyle(ScTextStyleCatalog.Romanc) { FontName = ScTextStyleCatalog.RomancFont },
            new CadTextStyle(ScTextStyleCatalog.Standard) { FontName = ScTextStyleCatalog.SimplexFont },
            new CadTextStyle(ScTextStyleCatalog.Standard7) { FontName = ScTextStyleCatalog.Standard7Font }
        ];
        // Standard7 is in the list just built, so CurrentStyle resolves to a real entry from the
        // start.
        _currentStyleName = ScTextStyleCatalog.Standard7;
    }

    public IReadOnlyList<CadTextStyle> Styles => _styles;
    public string CurrentStyleName => _currentStyleName;
    /// <summary>
    /// Falls back to the first style when the stored name no longer matches any entry, for example
    /// after MergeStyles or ReplaceStyles change the list.
    /// </summary>
    public CadTextStyle CurrentStyle => FindStyle(_currentStyleName) ?? _styles[0];

    public CadTextStyle? FindStyle(string name)
    {
        return _styles.FirstOrDefault(style => style.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public bool TrySetCurrentStyle(string name)
    {
        CadTextStyle? style = FindStyle(name);
        if (style == null)
        {
            return false;
        }

        _currentStyleName = style.Name;
        return true;
    }

    public CadTextStyle AddStyle(string name)
    {
        string baseName = string.IsNullOrWhiteSpace(name) ? ScTextStyleCatalog.Default : name.Trim();
        string uniqueName = MakeUniqueName(baseName);
        // The new style starts as a copy of the current style's settings, not the defaults, and
        // the current style stays unchanged.
        CadTextStyle style = CurrentStyle.Clone();
        style.Name = uniqueName;
        _styles.Add(style);
        return style;
    }

    public bool RemoveStyle(CadTextStyle style)
    {
        // Styles named Standard and the current style cannot be removed; otherwise List.Remove
        // decides, returning false when the style is not in the list.
        if (style.Name.Equals(ScTextStyleCatalog.Standard, StringComparison.OrdinalIgnoreCase) ||
            style.Name.Equals(_currentStyleName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return _styles.Remove(style);
    }

    public void MergeStyles(IEnumerable<CadTextStyle> styles)
    {
        foreach (CadTextStyle style in styles)
        {
            if (string.IsNullOrWhiteSpace(style.Name))
            {
                continue;
            }

            // A matching style keeps its own object and name, so references to it stay valid; only
            // the listed settings are copied over. Incoming styles with blank names are skipped.
            CadTextStyle? existing = FindStyle(style.Name);
            if (existing == null)
            {
                // A clone is stored so later edits to the caller's object do not reach the table.
                // If the input repeats a name, the later one updates this clone.
                _styles.Add(style.Clone());
            }
            else
            {
                existing.FontName = style.FontName;
                existing.FontFileName = style.FontFileName;
                existing.FontStyle = style.FontStyle;
                existing.Height = style.Height;
                existing.WidthFactor = style.WidthFactor;
                existing.ObliqueAngle = style.ObliqueAngle;
                existing.IsUpsideDown = style.IsUpsideDown;
                existing.IsBackwards = style.IsBackwards;
                existing.IsVertical = style.IsVertical;
            }
        }
    }

    public void ReplaceStyles(IEnumerable<CadTextStyle> styles, string currentName)
    {
        _styles.Clear();
        _styles.AddRange(styles.Select(style => style.Clone()));
        if (_styles.Count == 0)
        {
            // The table is never left empty, so CurrentStyle and the _styles[0] fallbacks always
            // have an entry.
            _styles.Add(new CadTextStyle(ScTextStyleCatalog.Standard));
        }

        // Stores the name as spelled in the table, not as passed in; an unknown name makes the
        // first style current.
        _currentStyleName = FindStyle(currentName)?.Name ?? _styles[0].Name;
    }

    // The names below are the ones callers use for the same lookups, inserts and loads as above.

    public CadTextStyle? A(string name) => FindStyle(name);

    public void A(IEnumerable<CadTextStyle> styles, string currentName) => ReplaceStyles(styles, currentName);

    public CadTextStyle B(string name) => AddStyle(name);

    public CadTextStyle Add(string name) => AddStyle(name);

    public CadTextStyle? Find(string name) => FindStyle(name);

    public CadTextStyle? FindByName(string name) => FindStyle(name);

    public CadTextStyle? Get(string name) => FindStyle(name);

    public CadTextStyle? TryGetByName(string name) => FindStyle(name);

    /// <summary>
    /// The style of that name, added with the current style's settings when it is missing.
    /// </summary>
    public CadTextStyle GetOrCreate(string name) => FindStyle(name) ?? AddStyle(name);

    /// <summary>
    /// Like GetOrCreate, a missing name gets a new style copied from the current style.
    /// </summary>
    public CadTextStyle GetModelTextStyle(string name) => GetOrCreate(name);

    public void Load(IEnumerable<CadTextStyle> styles, string currentName) => ReplaceStyles(styles, currentName);

    /// <summary>
    /// Keeps the current name when the new list still has it; otherwise the first loaded style
    /// becomes current.
    /// </summary>
    public void ReplaceAll(IEnumerable<CadTextStyle> styles) => ReplaceStyles(styles, _currentStyleName);

    public bool TrySetCurrent(string name) => TrySetCurrentStyle(name);

    private string MakeUniqueName(string baseName)
    {
        if (FindStyle(baseName) == null)
        {
            return baseName;
        }

        // Example: with "Arial" and "Arial1" taken, "arial" is tried, then "arial1", and "arial2"
        // is returned, keeping the caller's spelling.
        int serial = 1;
        string candidate;
        do
        {
            candidate = $"{baseName}{serial}";
            serial++;
        }
        while (FindStyle(candidate) != null);

        return candidate;
    }
}
