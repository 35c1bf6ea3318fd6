/*
 * Declares the procedure types, processing modes and dialog actions for Etd generation. Each
 * default is the first member: Original, Automatically and Generate.
 */
using GalriNor.App.Services.Survey;

namespace GalriNor.App.Models.Survey;

public enum GenerateEtdProcedureType
{
    Original,
    Tangential,
    Complex,
    Simple,
    Euclid,
    Regular
}

public enum GenerateEtdProcessingMode
{
    Automatically,
    Manually,
    RoadAlleyProcessing,
    BlockProcessing,
    Independent,
    Proposed
}

public enum GenerateEtdDialogAction
{
    Generate,
    Cancel,
    Confirm
}
