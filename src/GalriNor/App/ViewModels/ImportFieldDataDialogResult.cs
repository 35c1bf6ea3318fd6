/*
 * Wraps one field-data import execution result as the dialog's returned value.
 */
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed record ImportFieldDataDialogResult(ImportFieldDataExecutionResult ExecutionResult);
