using GalriNor.App.Services.Survey;

namespace GalriNor.App.Models.Survey;

public enum GenerateEtdProcedureType
{
    Original,
    Tangential,
    Complex,
    Simple
}

public enum GenerateEtdProcessingMode
{
    Automatically,
    Manually,
    RoadAlleyProcessing,
    BlockProcessing
}

public enum GenerateEtdDialogAction
{
    Generate,
    Cancel,
    Confirm
}
