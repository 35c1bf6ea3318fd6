/*
 * Backs a dialog that edits a list of CAD text styles: each incoming CadTextStyle becomes a
 * TextStyleDialogItemViewModel, the selected item's values are copied into text-bound fields, and
 * edits to those fields flow back into the item once they parse. Apply reruns validation, turns
 * every item back into a CadTextStyle and hands the list with the current style name to
 * RequestClose, while Cancel hands it null. The suppressSelectionSync flag stops the field setters
 * from writing back while LoadSelectedStyle fills them. Font names go through a FontManager, and a
 * missing family is logged at most once per dialog.
 */
namespace GalriNor.App.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Avalonia.Media;
using CloudSync2;
using Collections;
using Platform;
using FontManager = Platform.FontManager;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

/// <summary>
/// Dialog backing model for CAD TEXTSTYLE management. It keeps the
/// requested style list semantics but materializes a safe output snapshot on
/// Apply so canceled edits cannot leak into the document.
/// </summary>
public sealed class TextStyleDialogViewModel : ViewModelBase
{
    private readonly FontManager fontService;
    /// <summary>
    /// Families already logged as missing, compared case-insensitively; a false result from Add in
    /// ResolveFontFamily is what silences repeat warnings.
    /// </summary>
    private readonly HashSet<string> reportedMissingFontFamilies = new(StringComparer.OrdinalIgnoreCase);
    private TextStyleDialogItemViewModel? selectedStyle;
    /// <summary>
    /// Name Apply reports as current; CommitStyleName keeps it in step when the current style is
    /// renamed.
    /// </summary>
    private string currentStyleName;
    private string styleNameText = string.Empty;
    private string selectedFontFamily = FontManager.FallbackStandardShapeFontFamily;
    private string heightText = "0";
    private string widthFactorText = "1";
    private string selectedFontStyle = FontManager.RegularStyle;
    /// <summary>
    /// True only while LoadSelectedStyle fills the fields, so their setters store and notify but
    /// skip writing back, committing names or validating.
    /// </summary>
    private bool suppressSelectionSync;
    /// <summary>
    /// Last height and width factor that parsed as valid; the preview reads these, so invalid text
    /// such as "abc" leaves the preview at the last good value.
    /// </summary>
    private float confirmedHeight;
    private float confirmedWidthFactor = 1f;
    private string validationMessage = string.Empty;

    public TextStyleDialogViewModel(IEnumerable<CadTextStyle> styles, string currentStyleName, FontManager? fontService = null)
    {
        this.fontService = fontService ?? FontManager.Shared;
        FontFamilies = new ObservableCollection<string>(GetFontFamilies());
        FontStyles = new ObservableCollection<string>
        {
            FontManager.RegularStyle,
            FontManager.BoldStyle,
            FontManager.ItalicStyle,
            FontManager.BoldItalicStyle
        };
        // Each style is cloned here and again inside the item constructor, so items work on copies
        // rather than the objects passed in.
        Styles = new ObservableCollection<TextStyleDialogItemViewModel>(styles.Select(style => new TextStyleDialogItemViewModel(style.Clone())));
        // Ensures at least one style exists so the Styles[0] fallbacks below cannot fail on an
        // empty list.
        if (Styles.Count == 0)
        {
            Styles.Add(new TextStyleDialogItemViewModel(new CadTextStyle(FontManager.FallbackStandardStyle)));
        }

        // Matched case-insensitively and stored with the list's own casing, e.g. "standard"
        // against a list holding "Standard" yields "Standard"; an unknown name falls back to the
        // first style.
        this.currentStyleName = Styles
            .FirstOrDefault(style => style.Name.Equals(currentStyleName, StringComparison.OrdinalIgnoreCase))?.Name
            ?? Styles[0].Name;

        selectedStyle = Styles.FirstOrDefault(style => style.Name.Equals(this.currentStyleName, StringComparison.OrdinalIgnoreCase))
            ?? Styles[0];

        NewCommand = new RelayCommand(_ => CreateStyle());
        DeleteCommand = new RelayCommand(_ => DeleteSelectedStyle(), _ => CanDeleteSelectedStyle);
        SetCurrentCommand = new RelayCommand(_ => SetCurrent(), _ => SelectedStyle is not null);
        ApplyCommand = new RelayCommand(_ => Apply(), _ => CanApply);
        // Closing with null builds no snapshot, so nothing edited here leaves the dialog.
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(null));

        // The selection was assigned through the field, bypassing the property setter, so the edit
        // fields must be filled explicitly here.
        LoadSelectedStyle();
    }

    public event Action<TextStyleDialogResult?>? RequestClose;

    public ObservableCollection<TextStyleDialogItemViewModel> Styles { get; }
    public ObservableCollection<string> FontFamilies { get; }
    public ObservableCollection<string> FontStyles { get; }
    public ICommand NewCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand SetCurrentCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand CancelCommand { get; }

    public TextStyleDialogItemViewModel? SelectedStyle
    {
        get => selectedStyle;
        set
        {
            // Reassigning the same item does nothing; a new item refills the edit fields and
            // refreshes Delete and Set Current, whose enablement depends on the selection.
            if (!SetProperty(ref selectedStyle, value))
            {
                return;
            }

            LoadSelectedStyle();
            RaiseSelectionCommandState();
        }
    }

    public string CurrentStyleName
    {
        get => currentStyleName;
        private set => SetProperty(ref currentStyleName, value);
    }

    public string StyleNameText
    {
        get => styleNameText;
        set
        {
            if (!SetProperty(ref styleNameText, value ?? string.Empty) || suppressSelectionSync)
            {
                return;
            }

            // Each edit renames the selected item at once, and the name may come back altered to
            // stay unique.
            CommitStyleName();
            ValidateInline();
        }
    }

    public string SelectedFontFamily
    {
        get => selectedFontFamily;
        set
        {
            if (!SetProperty(ref selectedFontFamily, value ?? string.Empty) || suppressSelectionSync)
            {
                return;
            }

            // The resolved name can differ from the input (trimmed, mapped by the font service, or
            // the default for blank input); the field is corrected directly so this setter is not
            // re-entered.
            var resolvedFontFamily = ResolveFontFamily(selectedFontFamily);
            if (!resolvedFontFamily.Equals(selectedFontFamily, StringComparison.Ordinal))
            {
                selectedFontFamily = resolvedFontFamily;
                OnPropertyChanged();
            }

            if (SelectedStyle is not null)
            {
                SelectedStyle.FontName = resolvedFontFamily;
            }

            RaisePreviewState();
        }
    }

    public string HeightText
    {
        get => heightText;
        set
        {
            if (!SetProperty(ref heightText, value ?? string.Empty) || suppressSelectionSync)
            {
                return;
            }

            // Text that fails to parse or is negative stays in the box but is not copied to the
            // item, which keeps its last valid height while ValidateInline reports the error.
            if (TryParseFiniteNonNegative(HeightText, out var parsedHeight))
            {
                confirmedHeight = parsedHeight;
                if (SelectedStyle is not null)
                {
                    SelectedStyle.Height = parsedHeight;
                }
            }

            ValidateInline();
            RaisePreviewState();
        }
    }

    public string WidthFactorText
    {
        get => widthFactorText;
        set
        {
            if (!SetProperty(ref widthFactorText, value ?? string.Empty) || suppressSelectionSync)
            {
                return;
            }

            // Zero is rejected as well as negatives, so typing "0" leaves the item at its previous
            // width factor.
            if (TryParseFinitePositive(WidthFactorText, out var parsedWidthFactor))
            {
                confirmedWidthFactor = parsedWidthFactor;
                if (SelectedStyle is not null)
                {
                    SelectedStyle.WidthFactor = parsedWidthFactor;
                }
            }

            ValidateInline();
            RaisePreviewState();
        }
    }

    public string SelectedFontStyle
    {
        get => selectedFontStyle;
        set
        {
            // Blank or null input becomes the regular style, so the item never receives an empty
            // style from this setter.
            if (!SetProperty(ref selectedFontStyle, string.IsNullOrWhiteSpace(value) ? FontManager.RegularStyle : value)
                || suppressSelectionSync)
            {
                return;
            }

            if (SelectedStyle is not null)
            {
                SelectedStyle.FontStyle = selectedFontStyle;
            }

            RaisePreviewState();
        }
    }

    public string ValidationMessage
    {
        get => validationMessage;
        private set
        {
            if (SetProperty(ref validationMessage, value))
            {
                OnPropertyChanged(nameof(HasValidationMessage));
            }
        }
    }

    public bool HasValidationMessage => !string.IsNullOrWhiteSpace(ValidationMessage);

    /// <summary>
    /// Apply is enabled exactly when the last validation left no message.
    /// </summary>
    public bool CanApply => !HasValidationMessage;

    /// <summary>
    /// STANDARD and the current style cannot be deleted, both compared case-insensitively, so the
    /// result can never name a style that was removed.
    /// </summary>
    public bool CanDeleteSelectedStyle =>
        SelectedStyle is not null
        && !SelectedStyle.Name.Equals("STANDARD", StringComparison.OrdinalIgnoreCase)
        && !SelectedStyle.Name.Equals(CurrentStyleName, StringComparison.OrdinalIgnoreCase);

    public string PreviewFontFamily => ResolveFontFamily(SelectedFontFamily);

    public FontWeight PreviewFontWeight => SelectedFontStyle.Contains("Bold", StringComparison.OrdinalIgnoreCase)
        ? FontWeight.Bold
        : FontWeight.Normal;

    public FontStyle PreviewFontStyle => SelectedFontStyle.Contains("Italic", StringComparison.OrdinalIgnoreCase)
        ? FontStyle.Italic
        : FontStyle.Normal;

    /// <summary>
    /// A height of zero or less shows at 22; otherwise twice the height is held between 14 and 42,
    /// e.g. 2.5 gives 5 raised to 14, 10 gives 20, and 30 gives 60 capped at 42.
    /// </summary>
    public double PreviewFontSize => confirmedHeight <= 0
        ? 22
        : Math.Clamp(confirmedHeight * 2d, 14, 42);

    /// <summary>
    /// Non-positive factors count as 1 and the rest are held between 0.2 and 4, e.g. 0.1 previews
    /// as 0.2.
    /// </summary>
    public double PreviewWidthScale => Math.Clamp(confirmedWidthFactor <= 0 ? 1d : confirmedWidthFactor, 0.2, 4);

    private IEnumerable<string> GetFontFamilies()
    {
        // The sorted set drops case-insensitive duplicates, and the default family is added so it
        // is offered even when the service does not list it.
        var fontFamilies = new SortedSet<string>(
            fontService.AvailableFontFamilies,
            StringComparer.OrdinalIgnoreCase)
        {
            FontManager.DefaultFontFamily
        };

        return fontFamilies;
    }

    /// <summary>
    /// Order matters: the flag goes up before the setters run so they only store and notify, the
    /// confirmed values are then set directly because those setters skipped that step, and
    /// validation and preview refresh run after the flag drops. A negative stored height previews
    /// as zero, and a non-positive width factor as 1.
    /// </summary>
    private void LoadSelectedStyle()
    {
        suppressSelectionSync = true;
        if (SelectedStyle is not null)
        {
            StyleNameText = SelectedStyle.Name;
            SelectedFontFamily = GetAvailableFontFamily(SelectedStyle.FontName);
            HeightText = SelectedStyle.Height.ToString(CultureInfo.InvariantCulture);
            WidthFactorText = SelectedStyle.WidthFactor.ToString(CultureInfo.InvariantCulture);
            SelectedFontStyle = string.IsNullOrWhiteSpace(SelectedStyle.FontStyle)
                ? FontManager.RegularStyle
                : SelectedStyle.FontStyle;
            confirmedHeight = Math.Max(SelectedStyle.Height, 0f);
            confirmedWidthFactor = SelectedStyle.WidthFactor > 0f ? SelectedStyle.WidthFactor : 1f;
        }

        suppressSelectionSync = false;
        ValidateInline();
        RaisePreviewState();
    }

    /// <summary>
    /// Adds the resolved name to the dropdown when absent, so a style using an unlisted font still
    /// shows its name, and returns the list's own casing for a case-insensitive match.
    /// </summary>
    private string GetAvailableFontFamily(string fontName)
    {
        var resolvedFontName = ResolveFontFamily(fontName);
        if (!FontFamilies.Any(family => family.Equals(resolvedFontName, StringComparison.OrdinalIgnoreCase)))
        {
            FontFamilies.Add(resolvedFontName);
        }

        return FontFamilies.FirstOrDefault(family => family.Equals(resolvedFontName, StringComparison.OrdinalIgnoreCase))
            ?? resolvedFontName;
    }

    /// <summary>
    /// Blank requests become the default family and others are trimmed before the font service maps
    /// them; the returned name is the service's result, or the default when that is blank, whether
    /// or not a warning is written.
    /// </summary>
    private string ResolveFontFamily(string? requestedFamily)
    {
        var normalizedRequest = string.IsNullOrWhiteSpace(requestedFamily)
            ? FontManager.DefaultFontFamily
            : requestedFamily.Trim();
        var resolvedFamily = fontService.ResolveFamilyName(normalizedRequest);

        // Add is evaluated last, so a family is recorded only when the service lacks it and it is
        // not a known alias; a false Add means it was already reported.
        if (fontService.HasFontFamily(resolvedFamily)
            || IsFallbackAlias(resolvedFamily)
            || !reportedMissingFontFamilies.Add(resolvedFamily))
        {
            return string.IsNullOrWhiteSpace(resolvedFamily) ? FontManager.DefaultFontFamily : resolvedFamily;
        }

        AppLogger.WriteLog($"TEXTSTYLE selected unavailable font family '{normalizedRequest}'. "
            + $"Falling back to '{FontManager.DefaultFontFamily}'.");
        return string.IsNullOrWhiteSpace(resolvedFamily) ? FontManager.DefaultFontFamily : resolvedFamily;
    }

    /// <summary>
    /// Blank names are not committed, so the item keeps its old name while ValidateInline flags the
    /// empty box. A clashing name gets a numeric suffix, e.g. typing "Notes" beside an existing
    /// "notes" gives "Notes1", and the box is rewritten through the field to avoid re-entering the
    /// setter. If the renamed style was current, the current name follows it.
    /// </summary>
    private void CommitStyleName()
    {
        if (SelectedStyle is null)
        {
            return;
        }

        var previousName = SelectedStyle.Name;
        var trimmedName = StyleNameText.Trim();
        if (string.IsNullOrWhiteSpace(trimmedName))
        {
            return;
        }

        SelectedStyle.Name = MakeUniqueStyleName(trimmedName, SelectedStyle);
        if (!SelectedStyle.Name.Equals(StyleNameText, StringComparison.Ordinal))
        {
            styleNameText = SelectedStyle.Name;
            OnPropertyChanged(nameof(StyleNameText));
        }

        if (previousName.Equals(CurrentStyleName, StringComparison.OrdinalIgnoreCase))
        {
            CurrentStyleName = SelectedStyle.Name;
        }
    }

    private void CreateStyle()
    {
        // The new style copies the selected one's font, style, height and width factor, or starts
        // from a style named Style when nothing is selected.
        var source = SelectedStyle?.Clone() ?? new TextStyleDialogItemViewModel(new CadTextStyle("Style"));
        // Always gets a fresh name such as Style, Style1 or Style2; selecting it through the
        // property then loads it into the edit fields.
        source.Name = MakeUniqueStyleName("Style", null);
        Styles.Add(source);
        SelectedStyle = source;
    }

    private void DeleteSelectedStyle()
    {
        if (!CanDeleteSelectedStyle || SelectedStyle is null)
        {
            return;
        }

        // Selection moves to the item before the removed one, e.g. removing index 3 of 5 selects
        // index 2, while removing index 0 selects the new first item.
        var previousIndex = Math.Max(0, Styles.IndexOf(SelectedStyle) - 1);
        Styles.Remove(SelectedStyle);
        SelectedStyle = Styles.Count > 0 ? Styles[Math.Min(previousIndex, Styles.Count - 1)] : null;
        RaiseSelectionCommandState();
    }

    private void SetCurrent()
    {
        if (SelectedStyle is null)
        {
            return;
        }

        // Commits the typed name first so the current name matches what the box shows.
        CommitStyleName();
        CurrentStyleName = SelectedStyle.Name;
        RaiseSelectionCommandState();
    }

    private void Apply()
    {
        // Validation is rerun because Apply can be invoked without any prior edit.
        ValidateInline();
        if (!CanApply)
        {
            return;
        }

        var request = RequestClose;
        if (request is null)
        {
            return;
        }

        // Snapshot edited styles and return them with the current style name.
        var styles = new List<CadTextStyle>();
        // Every item is converted, including ones never selected, and the list is wrapped
        // read-only before it is handed out.
        styles.AddRange(Styles.Select(style => style.ToCadTextStyle()));
        request(new TextStyleDialogResult(new ListReadOnlyWrapper<CadTextStyle>(styles), CurrentStyleName));
    }

    /// <summary>
    /// Checks the name, then height, then width factor and reports only the first failure; every
    /// exit refreshes Apply so its enablement tracks the message.
    /// </summary>
    private void ValidateInline()
    {
        if (string.IsNullOrWhiteSpace(StyleNameText))
        {
            ValidationMessage = "Style name cannot be empty.";
            RaiseApplyCommandState();
            return;
        }

        if (!TryParseFiniteNonNegative(HeightText, out _))
        {
            ValidationMessage = "Height must be a non-negative finite number.";
            RaiseApplyCommandState();
            return;
        }

        if (!TryParseFinitePositive(WidthFactorText, out _))
        {
            ValidationMessage = "Width factor must be a positive finite number.";
            RaiseApplyCommandState();
            return;
        }

        ValidationMessage = string.Empty;
        RaiseApplyCommandState();
    }

    /// <summary>
    /// The item being renamed is excluded from the clash check, so keeping its own name is no
    /// conflict; suffixes start at 1 and climb until free, e.g. with Style and Style1 taken the
    /// result is Style2.
    /// </summary>
    private string MakeUniqueStyleName(string requestedName, TextStyleDialogItemViewModel? currentStyle)
    {
        var normalized = string.IsNullOrWhiteSpace(requestedName) ? "Style" : requestedName.Trim();
        if (!Styles.Any(style => !ReferenceEquals(style, currentStyle) && style.Name.Equals(normalized, StringComparison.OrdinalIgnoreCase)))
        {
            return normalized;
        }

        var suffix = 1;
        string candidate;
        do
        {
            candidate = $"{normalized}{suffix}";
            suffix++;
        } while (Styles.Any(style => !ReferenceEquals(style, currentStyle)
            && style.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)));

        return candidate;
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Float means a comma is not accepted, so "1,5" fails, and
    /// parsed infinities or NaN are rejected by the finiteness check.
    /// </summary>
    private static bool TryParseFiniteNonNegative(string value, out float parsed)
    {
        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
            && float.IsFinite(parsed)
            && parsed >= 0f;
    }

    /// <summary>
    /// Same parsing rules, but zero also fails, so a width factor must be strictly greater than
    /// zero.
    /// </summary>
    private static bool TryParseFinitePositive(string value, out float parsed)
    {
        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
            && float.IsFinite(parsed)
            && parsed > 0f;
    }

    // Recognize known fallback aliases so we only warn for real
    // missing-font requests, not for service-defined portable fallbacks.
    private static bool IsFallbackAlias(string fontName)
    {
        return fontName.Equals(FontManager.DefaultFontFamily, StringComparison.OrdinalIgnoreCase)
            || fontName.Equals(FontManager.ArialFontFamily, StringComparison.OrdinalIgnoreCase)
            || fontName.Equals(FontManager.CalibriFontFamily, StringComparison.OrdinalIgnoreCase)
            || fontName.Equals(FontManager.IsocpFontFamily, StringComparison.OrdinalIgnoreCase)
            || fontName.Equals(FontManager.Isocpeur1FontFamily, StringComparison.OrdinalIgnoreCase)
            || fontName.Equals(FontManager.Isocp1FontFamily, StringComparison.OrdinalIgnoreCase)
            || fontName.Equals(FontManager.FallbackStandardShapeFontFamily, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The preview values are computed properties, so they are notified by hand after any input
    /// that feeds them.
    /// </summary>
    private void RaisePreviewState()
    {
        OnPropertyChanged(nameof(PreviewFontFamily));
        OnPropertyChanged(nameof(PreviewFontSize));
        OnPropertyChanged(nameof(PreviewFontStyle));
        OnPropertyChanged(nameof(PreviewFontWeight));
        OnPropertyChanged(nameof(PreviewWidthScale));
    }

    /// <summary>
    /// Refreshes the command's own enablement and the bound CanApply flag together so the two never
    /// disagree.
    /// </summary>
    private void RaiseApplyCommandState()
    {
        if (ApplyCommand is RelayCommand applyCommand)
        {
            applyCommand.RaiseCanExecuteChanged();
        }

        OnPropertyChanged(nameof(CanApply));
    }

    private void RaiseSelectionCommandState()
    {
        if (DeleteCommand is RelayCommand deleteCommand)
        {
            deleteCommand.RaiseCanExecuteChanged();
        }

        if (SetCurrentCommand is RelayCommand setCurrentCommand)
        {
            setCurrentCommand.RaiseCanExecuteChanged();
        }

        OnPropertyChanged(nameof(CanDeleteSelectedStyle));
    }
}

/// <summary>
/// Editable copy of one CadTextStyle: five values are exposed for binding, while the held model
/// supplies everything else when ToCadTextStyle builds the output.
/// </summary>
public sealed class TextStyleDialogItemViewModel : ViewModelBase
{
    private readonly CadTextStyle model;
    private string name;
    private string fontName;
    private string fontStyle;
    private float height;
    private float widthFactor;

    public TextStyleDialogItemViewModel(CadTextStyle source)
    {
        // Works on a clone of the source, and the five bound values start from that clone.
        model = source.Clone();
        name = model.Name;
        fontName = model.FontName;
        fontStyle = model.FontStyle;
        height = model.Height;
        widthFactor = model.WidthFactor;
    }

    public string Name
    {
        get => name;
        set => SetProperty(ref name, value);
    }

    public string FontName
    {
        get => fontName;
        set => SetProperty(ref fontName, value);
    }

    public string FontStyle
    {
        get => fontStyle;
        set => SetProperty(ref fontStyle, value);
    }

    public float Height
    {
        get => height;
        set => SetProperty(ref height, value);
    }

    public float WidthFactor
    {
        get => widthFactor;
        set => SetProperty(ref widthFactor, value);
    }

    /// <summary>
    /// Goes through ToCadTextStyle, so the copy starts from the edited values, not the values first
    /// loaded.
    /// </summary>
    public TextStyleDialogItemViewModel Clone()
    {
        return new TextStyleDialogItemViewModel(ToCadTextStyle());
    }

    public CadTextStyle ToCadTextStyle()
    {
        // Starts from a clone of the held model so whatever the item does not edit comes from the
        // model, then overwrites the five edited values.
        var output = model.Clone();
        output.Name = Name;
        output.FontName = FontName;
        output.FontStyle = FontStyle;
        output.Height = Height;
        output.WidthFactor = WidthFactor;
        return output;
    }
}
