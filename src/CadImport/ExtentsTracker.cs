using System;
using GalriNor.App.CAD.Models;

namespace CadImport;

/// <summary>
/// Holds the imported-points extents overlay and raises Changed with a new version whenever
/// the overlay is set or cleared.
/// </summary>
public sealed class ExtentsTracker
{
    /// <summary>
    /// The version increments on every raised change, letting readers spot updates without
    /// subscribing.
    /// </summary>
    private long _version;
    public event Action? Changed;

    public long Version
    {
        get { return _version; }
    }

    public ImportedPointsExtentsOverlay? ImportedPointsExtents { get; private set; }

    public void SetExtents(ImportedPointsExtentsOverlay overlay)
    {
        // An invalid overlay is stored as null, but the change is still raised and the version
        // still increments.
        ImportedPointsExtents = overlay.IsValid ? overlay : null;
        RaiseChanged();
    }

    public void ClearExtents()
    {
        // Clearing when nothing is set raises no change and leaves the version as it is.
        if (ImportedPointsExtents == null)
        {
            return;
        }

        ImportedPointsExtents = null;
        RaiseChanged();
    }

    public void ResetExtents()
    {
        if (ImportedPointsExtents == null)
        {
            return;
        }

        ImportedPointsExtents = null;
        RaiseChanged();
    }

    private void RaiseChanged()
    {
        _version++;
        Changed?.Invoke();
    }
}
