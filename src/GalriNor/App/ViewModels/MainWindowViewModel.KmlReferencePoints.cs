/*
 * Two dialog view-models live here. The first edits reference points held by
 * KmlReferencePointStore: it keeps the loaded records plus a name list sorted without regard to
 * case, copies the selected record into editable text fields, and reloads everything from the
 * store after each successful save or removal. The second gathers area-label options through mode
 * radio properties and text fields. It parses and validates them only when a result command runs,
 * then passes a LabelAreaDialogResult, or null on cancel, to whoever handles RequestClose. It can
 * also read a label angle off a selected line or polyline.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using CadImport;
using Geometry;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Services.Survey.Kml;
using TiePoints;

namespace GalriNor.App.ViewModels;

/// <summary>
/// View-model for the KML reference-point editor dialog.
/// </summary>
public sealed class KmlReferencePointDialogViewModel : ViewModelBase
{
    /// <summary>
    /// All reads and writes go through this store; the view-model keeps no data of its own between
    /// reloads.
    /// </summary>
    private readonly KmlReferencePointStore service = new();
    /// <summary>
    /// Holds only names, in case-insensitive sorted order, for the picker; the full records stay in
    /// referencePoints in the order the store returned them.
    /// </summary>
    private readonly ObservableCollection<string> referencePointOptions = new();
    private readonly List<KmlReferencePointRecord> referencePoints = new();
    private string selectedReferencePoint = string.Empty;
    private string name = string.Empty;
    private string northing = string.Empty;
    private string easting = string.Empty;
    private string latitude = string.Empty;
    private string longitude = string.Empty;
    private string statusText = "Select a reference point and click Create, Update, or Delete to edit KML/KMZ source data.";
    /// <summary>
    /// Set only after a successful save or removal and never cleared, so it tells the dialog's
    /// owner whether stored data changed during the session.
    /// </summary>
    private bool hasChanges;

    public KmlReferencePointDialogViewModel()
    {
        // Calls ReloadReferencePoints below, which loads the stored points and selects the
        // first name alphabetically; it raises no property notification by itself.
        ReloadReferencePoints();
    }

    public ObservableCollection<string> ReferencePointOptions => referencePointOptions;

    /// <summary>
    /// The private setter raises no property notification, so bindings will not see updates; read
    /// it after the dialog closes.
    /// </summary>
    public bool HasChanges
    {
        get => hasChanges;
        private set => hasChanges = value;
    }

    public string SelectedReferencePoint
    {
        get => selectedReferencePoint;
        set
        {
            // Null is stored as an empty string. The fields are only refilled when the name
            // actually changes, so selecting the same name again does nothing.
            if (SetProperty(ref selectedReferencePoint, value ?? string.Empty))
            {
                ApplySelectedToFields();
            }
        }
    }

    public string Name
    {
        get => name;
        set => SetProperty(ref name, value ?? string.Empty);
    }

    public string Northing
    {
        get => northing;
        set => SetProperty(ref northing, value ?? string.Empty);
    }

    public string Easting
    {
        get => easting;
        set => SetProperty(ref easting, value ?? string.Empty);
    }

    public string Latitude
    {
        get => latitude;
        set => SetProperty(ref latitude, value ?? string.Empty);
    }

    public string Longitude
    {
        get => longitude;
        set => SetProperty(ref longitude, value ?? string.Empty);
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value ?? string.Empty);
    }

    private List<KmlReferencePointRecord> ReferencePoints => referencePoints;

    /// <summary>
    /// Reloads the list from the store and reselects, rather than raising a change event. With no
    /// argument it falls back to the first option.
    /// </summary>
    public void ReloadReferencePoints(string? selectedName = null)
    {
        // The record list is emptied and refilled before the names are rebuilt, because
        // ApplySelectedToFields searches this list.
        ReferencePoints.Clear();
        ReferencePoints.AddRange(service.LoadReferencePoints());
        ReferencePointOptions.Clear();

        foreach (KmlReferencePointRecord record in ReferencePoints.OrderBy(record => record.ReferenceName, StringComparer.OrdinalIgnoreCase))
        {
            ReferencePointOptions.Add(record.ReferenceName);
        }

        // ObservableCollection.Contains uses default string equality, which is case-sensitive. A
        // requested name survives only if its casing matches exactly; otherwise selection falls
        // back to the first sorted name, or to empty when there are none.
        string nextSelection = selectedName is not null && ReferencePointOptions.Contains(selectedName)
            ? selectedName
            : ReferencePointOptions.FirstOrDefault() ?? string.Empty;
        // When the reloaded selection equals the previous one, the setter skips
        // ApplySelectedToFields. The explicit call below is what refreshes the fields with the
        // reloaded values.
        SelectedReferencePoint = nextSelection;

        // An empty store leaves no selection, so the fields are blanked instead of keeping the
        // last shown record.
        if (string.IsNullOrWhiteSpace(nextSelection))
        {
            ClearFields();
            return;
        }

        ApplySelectedToFields();
    }

    public bool SaveReferencePoint()
    {
        // The record is built from the trimmed field text, so stray spaces around a name or
        // coordinate are never passed to the store.
        KmlReferencePointRecord record = new()
        {
            ReferenceName = Name.Trim(),
            Northing = Northing.Trim(),
            Easting = Easting.Trim(),
            Latitude = Latitude.Trim(),
            Longitude = Longitude.Trim()
        };
        KmlReferencePointSaveResult result = service.AddReferencePoint(record);
        // The store's message is shown on both success and failure, so the user sees why a save
        // was refused.
        StatusText = result.Message;
        if (!result.Success)
        {
            return false;
        }

        HasChanges = true;
        // Reselects the saved name so the edited record stays in view after the list is rebuilt.
        ReloadReferencePoints(record.ReferenceName);
        return true;
    }

    public bool RemoveReferencePoint()
    {
        // Removal is by the selected name, not by the edited Name field, so renaming in the text
        // box does not change what is removed.
        KmlReferencePointSaveResult result = service.RemoveReferencePoint(SelectedReferencePoint);
        StatusText = result.Message;
        if (!result.Success)
        {
            return false;
        }

        HasChanges = true;
        // With no name passed, the selection moves to the first remaining name alphabetically.
        ReloadReferencePoints();
        return true;
    }

    private void ApplySelectedToFields()
    {
        // Matches names without regard to case and takes the first match. If nothing matches, the
        // fields keep their current text.
        KmlReferencePointRecord? record = ReferencePoints.FirstOrDefault(item => item.ReferenceName.Equals(SelectedReferencePoint, StringComparison.OrdinalIgnoreCase));
        if (record is null)
        {
            return;
        }

        Name = record.ReferenceName;
        Northing = record.Northing;
        Easting = record.Easting;
        Latitude = record.Latitude;
        Longitude = record.Longitude;
    }

    private void ClearFields()
    {
        Name = string.Empty;
        Northing = string.Empty;
        Easting = string.Empty;
        Latitude = string.Empty;
        Longitude = string.Empty;
    }
}

/// <summary>
/// View-model backing the label area dialog.
/// </summary>
public sealed class LabelAreaDialogViewModel : ViewModelBase
{
    /// <summary>
    /// The drawing is only read, to find the current selection for angle alignment.
    /// </summary>
    private readonly CadDrawing document;
    /// <summary>
    /// Read once from settings in the constructor and passed unchanged into every LabelAreaOptions.
    /// </summary>
    private readonly int precision;
    /// <summary>
    /// Also read once. It sets the default offset for non-manual modes and appears in SummaryText
    /// and the result options.
    /// </summary>
    private readonly double unitScale;
    private readonly ICommand applyCommand;
    private readonly ICommand selectPolylinesCommand;
    private readonly ICommand pickCornersCommand;
    private readonly ICommand alignToSelectedCommand;
    private readonly ICommand cancelCommand;

    private string prefix = "P";
    private string units = "Has.";
    private bool includePrefix = true;
    private bool includeUnits = true;
    private string angleText = "0";
    private bool flip;
    private string offsetText = "0";
    private LabelAreaMode mode = LabelAreaMode.Manual;
    private bool alignWithParcelNo;
    private string statusText = string.Empty;
    /// <summary>
    /// Private backing delegate for RequestClose. Because of the custom event accessors, it is this
    /// field that the commands invoke.
    /// </summary>
    private Action<LabelAreaDialogResult?>? requestClose;

    public LabelAreaDialogViewModel(CadDrawing document, IReadOnlyDictionary<string, string> settings)
    {
        this.document = document;
        precision = AreaLabelService.ReadDecimalPlaces(settings);
        unitScale = AreaLabelService.ReadDrawingScale(settings);
        offsetText = "0";
        // The apply, select-polylines and pick-corners commands all validate the inputs first and
        // close the dialog only if parsing succeeds. Cancel closes immediately with null and skips
        // validation.
        applyCommand = new RelayCommand(param => ExecuteEntryAction(LabelAreaDialogAction.Apply));
        selectPolylinesCommand = new RelayCommand(param => ExecuteEntryAction(LabelAreaDialogAction.SelectPolylines));
        pickCornersCommand = new RelayCommand(param => ExecuteEntryAction(LabelAreaDialogAction.PickCorners));
        alignToSelectedCommand = new RelayCommand(param => AlignToSelected());
        cancelCommand = new RelayCommand(param => requestClose?.Invoke(null));
    }

    public event Action<LabelAreaDialogResult?>? RequestClose
    {
        add => requestClose += value;
        remove => requestClose -= value;
    }

    public ICommand ApplyCommand => applyCommand;

    public ICommand SelectPolylinesCommand => selectPolylinesCommand;

    public ICommand PickCornersCommand => pickCornersCommand;

    public ICommand AlignToSelectedCommand => alignToSelectedCommand;

    public ICommand CancelCommand => cancelCommand;

    public bool IsManual
    {
        get => mode == LabelAreaMode.Manual;
        set
        {
            // Radio buttons also set false on the button being unchecked. Ignoring false leaves
            // switching modes to the newly checked button alone.
            if (value)
            {
                SetRadioMode(LabelAreaMode.Manual);
            }
        }
    }

    public bool IsResultantLots
    {
        get => mode == LabelAreaMode.ResultantLots;
        set
        {
            if (value)
            {
                SetRadioMode(LabelAreaMode.ResultantLots);
            }
        }
    }

    public bool IsMotherLots
    {
        get => mode == LabelAreaMode.MotherLots;
        set
        {
            if (value)
            {
                SetRadioMode(LabelAreaMode.MotherLots);
            }
        }
    }

    public bool IsRoadsAlleys
    {
        get => mode == LabelAreaMode.RoadsAlleys;
        set
        {
            if (value)
            {
                SetRadioMode(LabelAreaMode.RoadsAlleys);
            }
        }
    }

    /// <summary>
    /// In manual mode the offset is not used: TryGetResult passes 0 and ignores OffsetText.
    /// </summary>
    public bool IsOffsetEnabled => mode != LabelAreaMode.Manual;

    /// <summary>
    /// The leading constant text of the labels (e.g. "P").
    /// </summary>
    public string Prefix
    {
        get => prefix;
        set => SetProperty(ref prefix, value);
    }

    /// <summary>
    /// The trailing unit text of the labels (e.g. "Has.").
    /// </summary>
    public string Units
    {
        get => units;
        set => SetProperty(ref units, value);
    }

    /// <summary>
    /// Whether the constant <see cref="Prefix"/> is included in labels; otherwise just the number is placed.
    /// </summary>
    public bool IncludePrefix
    {
        get => includePrefix;
        set => SetProperty(ref includePrefix, value);
    }

    /// <summary>
    /// Whether the <see cref="Units"/> text is included in labels; otherwise just the number is placed.
    /// </summary>
    public bool IncludeUnits
    {
        get => includeUnits;
        set => SetProperty(ref includeUnits, value);
    }

    /// <summary>
    /// Gets or sets the user-entered label angle in degrees.
    /// </summary>
    public string AngleText
    {
        get => angleText;
        set
        {
            if (SetProperty(ref angleText, value))
            {
                NotifyActionAvailability();
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the final angle should be reflected by adding 180 degrees.
    /// </summary>
    public bool Flip
    {
        get => flip;
        set
        {
            if (SetProperty(ref flip, value))
            {
                NotifyActionAvailability();
            }
        }
    }

    /// <summary>
    /// Gets or sets the perpendicular offset in drawing units.
    /// </summary>
    public string OffsetText
    {
        get => offsetText;
        set
        {
            if (SetProperty(ref offsetText, value))
            {
                NotifyActionAvailability();
            }
        }
    }

    /// <summary>
    /// Whether labels are aligned with the parcel number. Not used in manual mode.
    /// </summary>
    public bool AlignWithParcelNo
    {
        get => alignWithParcelNo;
        set => SetProperty(ref alignWithParcelNo, value);
    }

    /// <summary>
    /// Gets the status text.
    /// </summary>
    public string StatusText
    {
        get => statusText;
        set
        {
            if (SetProperty(ref statusText, value))
            {
                OnPropertyChanged(nameof(HasStatusText));
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether status text is available to display.
    /// </summary>
    public bool HasStatusText => !string.IsNullOrWhiteSpace(StatusText);

    /// <summary>
    /// Gets the scope summary.
    /// </summary>
    public string SummaryText => $"Lot boundary segments #D {unitScale:0.############}, next label: {precision}";

    private void SetRadioMode(LabelAreaMode value)
    {
        // The early return keeps a user-edited offset from being reset when the current mode is
        // selected again.
        if (mode == value)
        {
            return;
        }

        mode = value;
        if (mode != LabelAreaMode.Manual)
        {
            // Each change into a non-manual mode overwrites the offset with -1.5 drawing units
            // scaled by unitScale, for example unitScale 2 gives "-3" and 0.5 gives "-0.75",
            // formatted invariantly with at most three decimals.
            OffsetText = (-1.5 * unitScale).ToString("0.###", CultureInfo.InvariantCulture);
        }
        else
        {
            // Manual mode has no explicit offset, so align-with-lot-line is not valid there.
            AlignWithParcelNo = false;
        }

        // All four radio properties are derived from one mode field, so each is notified, along
        // with IsOffsetEnabled and command availability.
        OnPropertyChanged(nameof(IsManual));
        OnPropertyChanged(nameof(IsResultantLots));
        OnPropertyChanged(nameof(IsMotherLots));
        OnPropertyChanged(nameof(IsRoadsAlleys));
        OnPropertyChanged(nameof(IsOffsetEnabled));
        NotifyActionAvailability();
    }

    private void AlignToSelected()
    {
        // Only the first selected line or polyline is considered; other selected entities are
        // skipped.
        ScEntity? selected = document.Selection.SelectedEntities.FirstOrDefault(entity => entity is ScLine or ScPolyline);
        if (selected is null)
        {
            // With nothing suitable selected, the dialog closes with the align action, provided
            // the current inputs pass validation, so the caller can let the user pick a boundary.
            // Otherwise the angle is set in place and the dialog stays open.
            ExecuteEntryAction(LabelAreaDialogAction.AlignWithSelectedBoundaryLine);
            return;
        }

        TryUseEntity(selected);
    }

    /// <summary>
    /// Computes the label angle (degrees, 0..360) from <paramref name="entity"/> — a 2-point line, or the polyline's
    /// first segment — and writes it to <see cref="AngleText"/>; <see cref="Flip"/> is applied later, to the final angle.
    /// Returns whether the angle was set; otherwise sets <see cref="StatusText"/> explaining the problem.
    /// </summary>
    public bool TryUseEntity(ScEntity? entity)
    {
        if (entity is ScLine line)
        {
            // Stored as text rounded to 4 decimals.
            AngleText = AngleBetween(line.Start, line.End).ToString("0.####", CultureInfo.InvariantCulture);

            StatusText = "Label angle aligned with the selected boundary line.";
            return true;
        }

        // A polyline whose first segment cannot be obtained falls through to the same error
        // message as a null or unsupported entity.
        if (entity is ScPolyline polyline && polyline.TryGetSegment(0, out ScPoint start, out ScPoint end))
        {
            AngleText = AngleBetween(start, end).ToString("0.####", CultureInfo.InvariantCulture);

            StatusText = "Label angle aligned with the selected boundary polyline.";
            return true;
        }

        StatusText = "Select a 2-point line or polyline boundary first.";
        return false;
    }

    private static double AngleBetween(ScPoint start, ScPoint end)
    {
        // Atan2 gives -180..180 degrees measured counter-clockwise from the +X axis. For example,
        // (0,0) to (0,-1) gives -90, which the step below turns into 270.
        double degrees = Math.Atan2(end.PreciseY - start.PreciseY, end.PreciseX - start.PreciseX) * 180 / Math.PI;
        if (degrees < 0)
        {
            degrees += 360;
        }

        return degrees;
    }

    private void ExecuteEntryAction(LabelAreaDialogAction action)
    {
        // On a parse failure, TryGetResult has already set StatusText, so the dialog stays open
        // showing the reason.
        if (!TryGetResult(out LabelAreaOptions? options))
        {
            return;
        }

        requestClose?.Invoke(new LabelAreaDialogResult(action, options));
    }

    private bool TryGetResult(out LabelAreaOptions? options)
    {
        options = null;
        // Parsing uses the invariant culture, so a comma decimal separator such as "12,5" is
        // rejected whatever the system locale.
        if (!double.TryParse(AngleText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double angle))
        {
            StatusText = "Angle must be a number.";
            return false;
        }

        if (Flip)
        {
            // Flip is added before normalising. For example, 270 plus 180 gives 450, which
            // NormalizeAngle turns into 90.
            angle += 180;
        }

        double offset = 0;
        // The offset is parsed only outside manual mode; in manual mode it stays 0 whatever the
        // text says.
        if (mode != LabelAreaMode.Manual && !double.TryParse(OffsetText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out offset))
        {
            StatusText = "Offset must be a number.";
            return false;
        }

        // Unchecked prefix or units are sent as empty strings, and align-with-parcel-number is
        // forced off in manual mode even if the flag is still set.
        options = new LabelAreaOptions(
            mode,
            includePrefix ? Prefix.Trim() : string.Empty,
            includeUnits ? Units.Trim() : string.Empty,
            precision,
            unitScale,
            NormalizeAngle(angle),
            offset,
            mode != LabelAreaMode.Manual && alignWithParcelNo);
        return true;
    }

    private static double NormalizeAngle(double angle)
    {
        // C#'s % keeps the sign of the dividend, so -30 stays -30 and is then shifted to 330,
        // giving a result in [0, 360).
        double result = angle % 360;
        return result < 0 ? result + 360 : result;
    }

    /// <summary>
    /// Re-queries can-execute on the three commands that produce a result. The align and cancel
    /// commands are not refreshed here.
    /// </summary>
    private void NotifyActionAvailability()
    {
        (applyCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (selectPolylinesCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (pickCornersCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
