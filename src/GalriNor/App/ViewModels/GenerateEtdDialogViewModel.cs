/*
 * Holds the options of a dialog that builds a GenerateEtdRequest: plan number and date, a
 * simple-or-complex procedure, a block-or-road-alley processing mode, and a
 * conformance-corrections flag. Each pair of flags acts like a radio group, where setting one true
 * sets its partner false. The dictionary constructor preloads these from string values. OK and
 * Close both raise RequestClose with a result holding ToRequest's snapshot, and the two results
 * differ only in the action.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class GenerateEtdDialogViewModel:ViewModelBase
{
    private string _approvedSurveyPlanNo=string.Empty;
    /// <summary>
    /// Defaults to the moment of construction; a missing or unparsable date in the preloaded values
    /// keeps this default.
    /// </summary>
    private DateTimeOffset _approvedSurveyPlanDate=DateTimeOffset.Now;
    private bool _isSimple=true;
    private bool _isComplex;
    private bool _isBlockProcessing=true;
    private bool _isRoadAlleyProcessing;
    private bool _useConformanceCorrections=true;

    private Action<GenerateEtdDialogResult>? _requestClose;
    private readonly ICommand _okCommand;
    private readonly ICommand _closeCommand;

    public GenerateEtdDialogViewModel()
    {
        // Both commands send the current values, so a caller telling them apart must check the
        // action.
        _okCommand=new RelayCommand(_=>_requestClose?.Invoke(new GenerateEtdDialogResult(GenerateEtdDialogAction.Confirm,ToRequest())));
        _closeCommand=new RelayCommand(_=>_requestClose?.Invoke(new GenerateEtdDialogResult(GenerateEtdDialogAction.Cancel,ToRequest())));
    }

    public GenerateEtdDialogViewModel(IReadOnlyDictionary<string,string> selectedPoints) : this()
    {
        ApplySelectedPoints(selectedPoints);
    }

    public event Action<GenerateEtdDialogResult>? RequestClose
    {
        add=>_requestClose=(Action<GenerateEtdDialogResult>?)Delegate.Combine(_requestClose,value);
        remove=>_requestClose=(Action<GenerateEtdDialogResult>?)Delegate.Remove(_requestClose,value);
    }

    public ICommand OkCommand=>_okCommand;
    public ICommand CloseCommand=>_closeCommand;

    public string ApprovedSurveyPlanNo { get=>_approvedSurveyPlanNo; set=>SetProperty(ref _approvedSurveyPlanNo,value??string.Empty); }
    public DateTimeOffset ApprovedSurveyPlanDate { get=>_approvedSurveyPlanDate; set=>SetProperty(ref _approvedSurveyPlanDate,value); }
    public bool IsSimple
    {
        get=>_isSimple;
        set
        {
            // SetProperty returns false on an unchanged value, which stops the partner setters
            // from bouncing back and forth. Setting a flag false never sets its partner true.
            if(!SetProperty(ref _isSimple,value))
                return;
            if(value)
                IsComplex=false;
        }
    }

    public bool IsComplex
    {
        get=>_isComplex;
        set
        {
            // Choosing complex also forces block processing, so the mode starts from block
            // whenever it becomes editable. IsProcessingModeEnabled is raised on every real change
            // of this flag, including when IsSimple=true clears it.
            if(!SetProperty(ref _isComplex,value))
                return;
            if(value)
            {
                IsSimple=false;
                IsBlockProcessing=true;
            }
            OnPropertyChanged(nameof(IsProcessingModeEnabled));
        }
    }
    public bool IsProcessingModeEnabled=>IsComplex;
    public bool IsBlockProcessing
    {
        get=>_isBlockProcessing;
        set
        {
            if(!SetProperty(ref _isBlockProcessing,value))
                return;
            if(value)
                IsRoadAlleyProcessing=false;
        }
    }
    public bool IsRoadAlleyProcessing
    {
        get=>_isRoadAlleyProcessing;
        set
        {
            if(!SetProperty(ref _isRoadAlleyProcessing,value))
                return;
            if(value)
                IsBlockProcessing=false;
        }
    }
    public bool UseConformanceCorrections { get=>_useConformanceCorrections; set=>SetProperty(ref _useConformanceCorrections,value); }

    private void ApplySelectedPoints(IReadOnlyDictionary<string,string> selectedPoints)
    {
        if(selectedPoints.TryGetValue("ApprovedSurveyPlanNo",out string? planNo))
            ApprovedSurveyPlanNo=planNo;
        // The date is parsed with the current culture, and a value without an offset is taken as
        // local time.
        if(selectedPoints.TryGetValue("ApprovedSurveyPlanDate",out string? planDate)
           &&DateTimeOffset.TryParse(planDate,System.Globalization.CultureInfo.CurrentCulture,System.Globalization.DateTimeStyles.AssumeLocal,out DateTimeOffset parsedDate))
            ApprovedSurveyPlanDate=parsedDate;
        // The name is compared case-insensitively with the Complex member; any other value, or a
        // missing one, selects simple.
        if(selectedPoints.TryGetValue("ProcedureType",out string? procedureType)
           &&string.Equals(procedureType,GenerateEtdProcedureType.Complex.ToString(),StringComparison.OrdinalIgnoreCase))
            IsComplex=true;
        else
            IsSimple=true;
        // Block is reset first, so road-alley mode is chosen only when the stored value names it,
        // whatever the procedure type.
        IsBlockProcessing=true;
        if(selectedPoints.TryGetValue("ProcessingMode",out string? processingMode)
           &&string.Equals(processingMode,GenerateEtdProcessingMode.RoadAlleyProcessing.ToString(),StringComparison.OrdinalIgnoreCase))
            IsRoadAlleyProcessing=true;
        // bool.TryParse accepts true or false in any letter case; any other text keeps the default
        // of true.
        if(selectedPoints.TryGetValue("UseConformanceCorrections",out string? useCorrections)&&bool.TryParse(useCorrections,out bool parsedUseCorrections))
            UseConformanceCorrections=parsedUseCorrections;
    }

    /// <summary>
    /// The plan number is trimmed. ProcessingMode follows IsRoadAlleyProcessing alone, so it is set
    /// even when the procedure is simple.
    /// </summary>
    private GenerateEtdRequest ToRequest()
    {
        return new GenerateEtdRequest
        {
            ApprovedSurveyPlanNo=ApprovedSurveyPlanNo.Trim(),
            ApprovedSurveyPlanDate=ApprovedSurveyPlanDate,
            ProcedureType=IsComplex?GenerateEtdProcedureType.Complex:GenerateEtdProcedureType.Simple,
            ProcessingMode=IsRoadAlleyProcessing?GenerateEtdProcessingMode.RoadAlleyProcessing:GenerateEtdProcessingMode.BlockProcessing,
            UseConformanceCorrections=UseConformanceCorrections
        };
    }
}
