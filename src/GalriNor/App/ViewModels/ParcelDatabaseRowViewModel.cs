/*
 * Wraps one extracted parcel row so its parcel number and claimant can be edited, and turns it
 * back into a ParcelEntry. FromExtracted copies the row and records its parcel number and claimant
 * as a baseline. The ParcelNo and Claimant setters raise change notices for IsDirty, which
 * compares against that baseline. ToModel builds the output entry, and CommitEdits moves the
 * baseline to the current values so the row reads as unchanged.
 */
using ParcelImport;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.ViewModels;

public sealed class ParcelDatabaseRowViewModel : ViewModelBase
{
    private string parcelNo = string.Empty;
    private string claimant = string.Empty;
    private string area = string.Empty;
    private string layer = string.Empty;
    /// <summary>
    /// Baseline for IsDirty, set by FromExtracted and replaced only by CommitEdits.
    /// </summary>
    private string originalParcelNo = string.Empty;
    private string originalClaimant = string.Empty;

    public ScPolyline SourceEntity { get; private init; } = null!;
    public string EntityId { get; private init; } = string.Empty;
    public string Handle { get; private init; } = string.Empty;
    public double AreaValue { get; private init; }
    public int PriorityNumber { get; private init; }
    public int ObjectCount { get; private init; }
    public string BlockNumber { get; private init; } = string.Empty;
    public bool WasConcatenated { get; private init; }

    public string ParcelNo
    {
        get => parcelNo;
        set
        {
            // Null is stored as empty, and IsDirty is re-announced only when SetProperty returns
            // true.
            if (SetProperty(ref parcelNo, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(IsDirty));
            }
        }
    }

    public string Claimant
    {
        get => claimant;
        set
        {
            if (SetProperty(ref claimant, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(IsDirty));
            }
        }
    }

    public string Area
    {
        get => area;
        set => SetProperty(ref area, value ?? string.Empty);
    }

    public string Layer
    {
        get => layer;
        set => SetProperty(ref layer, value ?? string.Empty);
    }

    /// <summary>
    /// Comparison is ordinal and untrimmed, so changing "A1" to "A1 " marks the row dirty although
    /// ToModel would trim it back to "A1".
    /// </summary>
    public bool IsDirty =>
        !string.Equals(ParcelNo, originalParcelNo, StringComparison.Ordinal) ||
        !string.Equals(Claimant, originalClaimant, StringComparison.Ordinal);

    public static ParcelDatabaseRowViewModel FromExtracted(ParcelRow item)
    {
        // The initializer writes the private fields directly, so no change notices fire and the
        // new row starts clean. Area text has three decimals in invariant culture, so 12.3456
        // becomes "12.346".
        return new ParcelDatabaseRowViewModel
        {
            SourceEntity = item.Entity,
            EntityId = item.EntityId,
            Handle = item.Handle,
            AreaValue = item.Area,
            PriorityNumber = item.PriorityNumber,
            ObjectCount = item.ObjectCount,
            BlockNumber = item.BlockNumber,
            WasConcatenated = item.WasConcatenated,
            parcelNo = item.ParcelNo,
            claimant = item.Claimant,
            area = item.Area.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
            layer = item.Layer,
            originalParcelNo = item.ParcelNo,
            originalClaimant = item.Claimant
        };
    }

    public ParcelEntry ToModel()
    {
        // Area comes from AreaValue, so text set on Area does not reach the entry.
        return new ParcelEntry(
            SourceEntity,
            EntityId,
            Handle,
            ParcelNo.Trim(),
            Claimant.Trim(),
            AreaValue,
            Layer,
            PriorityNumber,
            ObjectCount,
            BlockNumber,
            WasConcatenated);
    }

    public void CommitEdits()
    {
        // After this, IsDirty is false until ParcelNo or Claimant change again.
        originalParcelNo = ParcelNo;
        originalClaimant = Claimant;
        OnPropertyChanged(nameof(IsDirty));
    }
}
