/*
 * Tracks which method a dialog uses to generate setting points. It exposes that choice as two
 * radio-button flags derived from one enum field, and packs it with the closing action into a
 * result.
 */
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class GenerateSettingPointsDialogViewModel:ViewModelBase
{
    private GenerateSettingPointsMethod _method;
    public bool IsNearestFromTraverseStation
    {
        get=>_method==GenerateSettingPointsMethod.NearestFromTraverseStation;
        // Setting false is ignored, so only the newly checked button changes Method; the Method
        // setter then notifies both flags.
        set { if(value) Method=GenerateSettingPointsMethod.NearestFromTraverseStation; }
    }

    public bool IsManualSelection
    {
        get=>_method==GenerateSettingPointsMethod.ManualSelection;
        set { if(value) Method=GenerateSettingPointsMethod.ManualSelection; }
    }

    public GenerateSettingPointsMethod Method
    {
        get=>_method;
        set { if(SetProperty(ref _method,value)) { OnPropertyChanged(nameof(IsNearestFromTraverseStation)); OnPropertyChanged(nameof(IsManualSelection)); } }
    }

    public GenerateSettingPointsDialogResult CreateResult(GenerateSettingPointsDialogAction action)=>new GenerateSettingPointsDialogResult(action,Method);
}
