/*
 * Defines the row types behind the volume surface picker and the volume result grids. Each surface
 * row has an include flag and a base flag, and the base row always keeps include set to true. When
 * a row becomes the base through its IsBase setter, it calls back the owner with itself. SetBase
 * changes the flag without that callback, so the owner can reset the other rows through it. Result
 * and segment rows hold their values as text set through init accessors, and a result row can also
 * carry a computation object.
 */
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Source row for the volume surface picker. One surface is the base, and the base row is always included.
/// </summary>
public sealed class VolumeSurfaceRow : ViewModelBase
{
    /// <summary>
    /// Called with this row only when the IsBase setter changes the flag from false to true;
    /// SetBase never calls it.
    /// </summary>
    private readonly Action<VolumeSurfaceRow> onBaseChanged;
    private bool include;
    private bool isBase;
    private readonly Guid entityId;
    private readonly string surface = string.Empty;
    private readonly string layer = string.Empty;
    private readonly string objectHandle = string.Empty;
    /// <summary>
    /// Starts as the text of int.MinValue in the current culture. Unlike the other text fields, it
    /// can still be set after construction.
    /// </summary>
    private string colorStyle = int.MinValue.ToString();

    public VolumeSurfaceRow(Action<VolumeSurfaceRow> onBaseChanged, Guid entityId)
    {
        this.onBaseChanged = onBaseChanged;
        this.entityId = entityId;
    }

    public Guid EntityId => entityId;

    public bool Include
    {
        get => include;
        set
        {
            // A base row cannot be excluded: while isBase is true, any assigned value becomes
            // true, so setting Include to false on the base row leaves it true.
            if (isBase)
            {
                value = true;
            }

            SetProperty(ref include, value);
        }
    }

    public bool IsBase
    {
        get => isBase;
        set
        {
            // Clearing the flag on the current base row is refused, so the field stays true. A
            // change notification is still raised so that bound views read IsBase again and show
            // it as set.
            if (!value && isBase)
            {
                OnPropertyChanged();
                return;
            }

            // Only a real change from false to true notifies the owner and forces Include on.
            // Setting true on a row that is already the base does nothing, because SetProperty
            // reports no change.
            if (SetProperty(ref isBase, value) && value)
            {
                onBaseChanged.Invoke(this);
                Include = true;
            }
        }
    }

    /// <summary>
    /// Unlike IsBase, this can clear the flag on the current base row and never invokes the
    /// callback. Setting it to true still forces Include on through the Include setter.
    /// </summary>
    public void SetBase(bool value)
    {
        if (SetProperty(ref isBase, value) && value)
        {
            Include = true;
        }
    }

    public string Surface
    {
        get => surface;
        init => surface = value;
    }

    public string Layer
    {
        get => layer;
        init => layer = value;
    }

    public string ObjectHandle
    {
        get => objectHandle;
        init => objectHandle = value;
    }

    public string ColorStyle
    {
        get => colorStyle;
        set => colorStyle = value;
    }
}

/// <summary>
/// Volume result row. Values are kept as text.
/// </summary>
public sealed class VolumeResultRow
{
    private readonly string overlay = string.Empty;
    private readonly string method = string.Empty;
    private readonly string cut = string.Empty;
    private readonly string fill = string.Empty;
    private readonly string net = string.Empty;

    public string Overlay
    {
        get => overlay;
        init => overlay = value;
    }

    public string Method
    {
        get => method;
        init => method = value;
    }

    public string Cut
    {
        get => cut;
        init => cut = value;
    }

    public string Fill
    {
        get => fill;
        init => fill = value;
    }

    public string Net
    {
        get => net;
        init => net = value;
    }

    /// <summary>
    /// An optional computation object kept alongside the text values; it stays null unless it is
    /// given at initialization.
    /// </summary>
    public VolumeComputation? Computation { get; init; }
}

/// <summary>
/// End-area segment row. Values are kept as text.
/// </summary>
public sealed class VolumeSegmentRow
{
    private readonly string index = string.Empty;
    private readonly string station = string.Empty;
    private readonly string distance = string.Empty;
    private readonly string cutArea = string.Empty;
    private readonly string fillArea = string.Empty;
    private readonly string averageArea = string.Empty;
    private readonly string volume = string.Empty;
    private readonly string remarks = string.Empty;

    public string Index
    {
        get => index;
        init => index = value;
    }

    public string Station
    {
        get => station;
        init => station = value;
    }

    public string Distance
    {
        get => distance;
        init => distance = value;
    }

    public string CutArea
    {
        get => cutArea;
        init => cutArea = value;
    }

    public string FillArea
    {
        get => fillArea;
        init => fillArea = value;
    }

    public string AverageArea
    {
        get => averageArea;
        init => averageArea = value;
    }

    public string Volume
    {
        get => volume;
        init => volume = value;
    }

    public string Remarks
    {
        get => remarks;
        init => remarks = value;
    }
}
