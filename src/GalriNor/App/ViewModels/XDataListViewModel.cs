/*
 * Backs a window that shows the extended data of one picked CAD object as a fixed-width text
 * report. The host supplies two delegates: one picks an entity asynchronously and one lists
 * registered application names. PickAndShowAsync runs the picker and then ShowEntityData, which
 * reads the entity through XDataReader and builds the report. When nothing is picked, the default
 * message comes back. IsPickingObject keeps picks from overlapping, and CloseCommand raises
 * RequestClose for the view to close the window.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Survey;
using TiePoints;

namespace GalriNor.App.ViewModels;

public sealed class XDataListViewModel : ViewModelBase
{
    public const string DefaultMessage = "Select one object to view XData.";
    public const string NoXDataMessage = "No XData found for selected object.";

    private readonly XDataReader xdataService;
    private bool shouldPickObjectOnOpen;
    private bool isPickingObject;
    private readonly ICommand closeCommand;
    private string displayText = DefaultMessage;
    /// <summary>
    /// By default this completes at once with no entity, so PickAndShowAsync only resets the
    /// display until a host assigns a real picker.
    /// </summary>
    private Func<System.Threading.Tasks.Task<CAD.Entities.ScEntity?>> pickObjectAsync = () => System.Threading.Tasks.Task.FromResult<CAD.Entities.ScEntity?>(null);
    /// <summary>
    /// By default this returns an empty list, so every application is reported as not registered
    /// until a host replaces it.
    /// </summary>
    private Func<IReadOnlyCollection<string>?> getRegisteredApplications = () => Array.Empty<string>();

    public XDataListViewModel(XDataReader? xdataService = null)
    {
        this.xdataService = xdataService ?? new XDataReader();
        // The command ignores its parameter and only raises RequestClose; with no subscriber,
        // nothing happens.
        closeCommand = new RelayCommand(_ => RequestClose?.Invoke());
    }

    public event Action? RequestClose;

    public ICommand CloseCommand => closeCommand;

    public Func<System.Threading.Tasks.Task<CAD.Entities.ScEntity?>> PickObjectAsync
    {
        get => pickObjectAsync;
        set => pickObjectAsync = value;
    }

    public Func<IReadOnlyCollection<string>?> GetRegisteredApplications
    {
        get => getRegisteredApplications;
        set => getRegisteredApplications = value;
    }

    public string Title => "Xdata";

    public string DisplayText
    {
        get => displayText;
        private set => SetProperty(ref displayText, value);
    }

    public bool ShouldPickObjectOnOpen
    {
        get => shouldPickObjectOnOpen;
        set => SetProperty(ref shouldPickObjectOnOpen, value);
    }

    public bool IsPickingObject
    {
        get => isPickingObject;
        private set => SetProperty(ref isPickingObject, value);
    }

    public void ResetDisplay() => DisplayText = DefaultMessage;

    /// <summary>
    /// Reads the registered application names at the time of the call, then clears
    /// ShouldPickObjectOnOpen once the data has been shown.
    /// </summary>
    public void ShowEntityData(CAD.Entities.ScEntity entity)
    {
        DisplayText = BuildReport(entity, GetRegisteredApplications());
        ShouldPickObjectOnOpen = false;
    }

    public async System.Threading.Tasks.Task PickAndShowAsync()
    {
        // A call made while a pick is still pending returns at once instead of starting a second
        // picker.
        if (IsPickingObject)
        {
            return;
        }

        IsPickingObject = true;
        try
        {
            var entity = await PickObjectAsync();
            // An empty pick restores DefaultMessage rather than keeping the previous report on
            // screen.
            if (entity is null)
            {
                ResetDisplay();
                return;
            }

            ShowEntityData(entity);
        }
        finally
        {
            // This is in finally so that an exception from the picker or the reader does not leave
            // IsPickingObject stuck at true.
            IsPickingObject = false;
        }
    }

    /// <summary>
    /// Returns NoXDataMessage when the reader finds no values. Otherwise it returns a header with
    /// the type name, layer, handle and registration status, then one padded line per entry.
    /// </summary>
    public string BuildReport(CAD.Entities.ScEntity entity, IReadOnlyCollection<string>? registeredApplications)
    {
        var result = xdataService.Read(entity);
        if (!result.HasValues)
        {
            return NoXDataMessage;
        }

        var applicationName = string.IsNullOrWhiteSpace(result.ApplicationName) ? "<none>" : result.ApplicationName;
        // Matching ignores case. A null list counts as not registered, because the
        // null-conditional gives null, which is not equal to true.
        var objectMatchesApplication = registeredApplications?.Contains(applicationName, StringComparer.OrdinalIgnoreCase) == true;
        var builder = new StringBuilder();
        builder.AppendLine($"Selected object: {GetEntityTypeName(entity)}");
        builder.AppendLine($"Layer: {entity.LayerName}");
        builder.AppendLine($"Handle: {entity.EnsureHandle()}");
        builder.AppendLine($"Application: {applicationName}{(objectMatchesApplication ? " (registered)" : " (not registered)")}");
        builder.AppendLine();
        builder.AppendLine("Entries:");
        builder.AppendLine("Type         Description          Value");

        foreach (var entry in result.Values)
        {
            // Left-aligns the type code to 12 characters and the description to 19 so the columns
            // line up under the header; longer text is not cut and pushes the columns right. For
            // example, code 1000 gives "1000" plus eight spaces, then "| ".
            builder.Append(CultureInfo.InvariantCulture, $"{entry.TypeCode,-12}| {entry.Description,-19}| ");
            builder.AppendLine(FormatValue(entry.Value));
        }

        // TrimEnd drops the line break left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    private static string GetEntityTypeName(CAD.Entities.ScEntity entity)
    {
        var name = entity.GetType().Name;
        // Removes a leading "Sc" only when more characters follow. For example, a type named
        // ScLine shows as Line, while a type named exactly Sc keeps its name.
        return name.StartsWith("Sc", StringComparison.Ordinal) && name.Length > 2 ? name[2..] : name;
    }

    private static string FormatValue(object? value)
    {
        // Uses the invariant culture. Doubles, floats and point coordinates keep up to three
        // decimals with no trailing zeros, so 2.5 stays 2.5 and 1.23456 becomes 1.235. Null gives
        // an empty string, and other types fall back to ToString.
        return value switch
        {
            null => string.Empty,
            double number => number.ToString("0.###", CultureInfo.InvariantCulture),
            float number => number.ToString("0.###", CultureInfo.InvariantCulture),
            int number => number.ToString(CultureInfo.InvariantCulture),
            long number => number.ToString(CultureInfo.InvariantCulture),
            CAD.Entities.ScPoint point => string.Create(CultureInfo.InvariantCulture, $"{point.PreciseX:0.###}, {point.PreciseY:0.###}, {point.PreciseZ:0.###}"),
            _ => value.ToString() ?? string.Empty
        };
    }
}
