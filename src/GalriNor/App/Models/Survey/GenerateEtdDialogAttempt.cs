using GalriNor.App.Services.Survey;

namespace GalriNor.App.Models.Survey;

public enum GenerateEtdProcedureType
{
    Original,
    Tangential
}

public enum GenerateEtdProcessingMode
{
    Automatically,
    Manually
}

public enum GenerateEtdDialogAction
{
    Generate,
    Cancel
}
