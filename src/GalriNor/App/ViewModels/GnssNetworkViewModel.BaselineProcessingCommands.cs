/*
 * Two async commands that process GNSS baselines: one handles a single baseline, the other every
 * completed baseline in a fixed order. Both save the project, push view state into Project,
 * validate and ask for confirmation, and then set IsProcessing. They create the shared
 * cancellationSource field and run each baseline through either the deterministic mock processor
 * or the RTKLIB solver, depending on project settings. Results are written back to the baselines
 * and views, and then ProcessNetworkAsync runs. A finally block always disposes and clears
 * cancellationSource and resets IsProcessing, even when processing is cancelled.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    private async Task ProcessSelectedBaselineAsync()
    {
        // Saving comes first; if it fails or is declined, nothing is pushed, validated or
        // processed.
        if (!await TrySaveProjectAsync()) return;

        EnsureSelectedBaseline();
        // This runs before validation and processing, because both of them read Project rather
        // than the view collections.
        PushStateToProject(false);
        AppendLog(StringTable.ezt() + Project.Baselines.Count);
        AppendLog(StringTable.ezU() + Project.Baselines.Count);

        // The current selection is used only when IsBaselineSuccessful accepts it. Otherwise the
        // first entry in Baselines that passes HasCompletedStatus is used, and null means there is
        // nothing to process.
        GnssBaseline? fallbackSelection = SelectedBaseline != null && IsBaselineSuccessful(SelectedBaseline)
            ? SelectedBaseline
            : Baselines.FirstOrDefault(HasCompletedStatus);
        if (fallbackSelection == null)
        {
            AppendLog(StringTable.ezu());
            await ShowMessageAsync(StringTable.ezn(), StringTable.ezu());
            return;
        }

        var validation = gnssValidator.Validate(Project);
        LogValidationResult(validation);
        if (!validation.IsValid)
        {
            SummaryText = StringTable.ezV();
            // If validation fails but lists no errors, a generic message is shown instead of an
            // empty join.
            string message = validation.Errors.Count == 0 ? StringTable.ezv() : string.Join(Environment.NewLine, validation.Errors);
            await ShowMessageAsync(StringTable.ezn(), message);
            return;
        }

        if (!await ConfirmValidationAsync(validation)) { SummaryText = StringTable.ezW(); return; }

        IsProcessing = true;
        ProcessingProgressValue = 10;

        ProcessingProgressText = StringTable.ezw()
                                 + fallbackSelection.FromStationName
                                 + StringTable.BBk()
                                 + fallbackSelection.ToStationName
                                 + StringTable.aRH();
        // The token reaches only the RTKLIB path; the mock processor runs synchronously and cannot
        // be cancelled.
        cancellationSource = new CancellationTokenSource();
        try
        {
            fallbackSelection.Status = StringTable.cIV();
            ProcessingProgressValue = 35;
            ProcessingProgressText = StringTable.ezX();
            // The mock processor is given index 0 here, while the batch command passes each
            // baseline's position in the sorted list.
            GnssBaselineResult result = Project.ProcessingSettings.UseDeterministicMockProcessing
                ? baselineProcessor.ProcessBaseline(Project, fallbackSelection, 0)
                : await rtklibBaselineSolver.SolveAsync(Project, fallbackSelection, new Progress<string>(AppendLog), cancellationSource.Token);
            ProcessingProgressValue = 85;
            ProcessingProgressText = result.Success ? StringTable.ezx() : StringTable.DBm();
            // Details are written before Result and Status are assigned, and AddBaselineResult and
            // ApplyReferenceComparison then see the finished baseline.
            WriteBaselineDetails(fallbackSelection, result);
            fallbackSelection.Result = result;
            fallbackSelection.Status = result.Success ? result.SolutionStatus : StringTable.cwA();
            AddBaselineResult(fallbackSelection, result, result.Success);
            ApplyReferenceComparison(result);
            AppendLog(StringTable.ezY() + Project.Baselines.Count);
            AppendLog(!result.Success ? StringTable.ezy() + result.ErrorMessage : StringTable.ezZ() + fallbackSelection.FromStationName + StringTable.BBk() + fallbackSelection.ToStationName + StringTable.bDQ() + result.SolutionStatus + StringTable.aRH());
            // Network processing runs inside the try block, so a cancellation raised there is also
            // handled by the catch below.
            await ProcessNetworkAsync(false);
            AppendLog(StringTable.ezz() + Project.Baselines.Count);
            ProcessingProgressValue = 100;
            ProcessingProgressText = result.Success ? StringTable.ezR() : StringTable.FAA();
            // When the run fails and there is no usable error text, the generic failure string is
            // shown instead.
            await ShowMessageAsync(StringTable.ezn(), result.Success ? StringTable.FAa() : string.IsNullOrWhiteSpace(result.ErrorMessage) ? StringTable.DBm() : result.ErrorMessage);
        }
        catch (OperationCanceledException)
        {
            AppendLog(StringTable.FAB());
            ProcessingProgressText = StringTable.ezs();
        }
        finally
        {
            cancellationSource.Dispose();
            cancellationSource = null;
            IsProcessing = false;
        }
    }

    private async Task ProcessBaselinesAsync()
    {
        if (!await TrySaveProjectAsync()) return;

        // This count is only logged; the loop works on the sorted list built from
        // Project.Baselines after the push.
        var readyBaselines = Baselines.Where(HasCompletedStatus).ToList();
        AppendLog(StringTable.ezL() + readyBaselines.Count);

        PushStateToProject(false);
        var projectBaselines = Project.Baselines;

        // The list is sorted by ProcessingOrder and then by station names, ignoring case, so
        // baselines that share an order value are still processed in a stable sequence.
        var referencedBaselines = projectBaselines
            .Where(HasCompletedStatus)
            .OrderBy(static b => b.ProcessingOrder)
            .ThenBy(static b => b.FromStationName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static b => b.ToStationName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        AppendLog(StringTable.ezl() + referencedBaselines.Count);

        if (referencedBaselines.Count == 0)
        {
            ProcessingProgressValue = 0;
            ProcessingProgressText = StringTable.ezM();
            AppendLog(StringTable.ezm());
            return;
        }

        var validation = gnssValidator.Validate(Project);
        LogValidationResult(validation);
        if (!validation.IsValid)
        {
            SummaryText = StringTable.ezN();
            await ShowMessageAsync(StringTable.ezn(), SummarizeValidationErrors(validation));
            return;
        }

        if (!await ConfirmValidationAsync(validation))
        {
            SummaryText = StringTable.ezO();
            return;
        }

        IsProcessing = true;
        ProcessingProgressValue = 5;
        ProcessingProgressText = StringTable.ezo();

        cancellationSource = new CancellationTokenSource();
        try
        {
            CollectBaselineObservations(referencedBaselines);
            var progress = new Progress<string>(AppendLog);
            GnssBaseline? focusedBaseline = null;
            int totalBaselines = referencedBaselines.Count;
            int completedBaselines = 0;

            for (int index = 0; index < referencedBaselines.Count; index++)
            {
                // Cancellation is checked once per baseline; the solver receives the same token
                // and can stop mid-run.
                cancellationSource.Token.ThrowIfCancellationRequested();

                // The matching instance in Project.Baselines is preferred, so updates land on the
                // object the project holds.
                GnssBaseline workingBaseline = FindMatchingBaseline(projectBaselines, referencedBaselines[index]) ?? referencedBaselines[index];

                // The status is checked again because the matched instance may differ from the
                // sorted copy.
                if (!HasCompletedStatus(workingBaseline))
                    continue;

                // The counter follows list position, so skipped baselines still advance the
                // progress count.
                completedBaselines = index + 1;
                // Pending baselines are reset, published to the list and views, and skipped
                // without being solved.
                if (IsBaselinePending(workingBaseline))
                {
                    ResetBaseline(workingBaseline);
                    UpsertBaselineInList(projectBaselines, workingBaseline);
                    InsertOrReplaceBaselineInView(workingBaseline);
                    RefreshNetworkViews(focusedBaseline, projectBaselines, false);
                    AppendLog(StringTable.ezP() + workingBaseline.FromStationName + StringTable.BBk() + workingBaseline.ToStationName + StringTable.ezp());
                    continue;
                }

                workingBaseline.Status = StringTable.cIV();
                // Progress runs from 10 to 95. With 4 baselines, the second one starts at 10 +
                // 1*85/4 = 31.25 and ends at 10 + 2*85/4 = 52.5 (see the later update). Math.Max
                // guards against division by zero.
                ProcessingProgressValue = Math.Min(95, 10 + ((completedBaselines - 1) * 85.0 / Math.Max(1, totalBaselines)));
                ProcessingProgressText = StringTable.dXh() + completedBaselines + StringTable.Dwm() + totalBaselines;
                UpsertBaselineInList(projectBaselines, workingBaseline);
                InsertOrReplaceBaselineInView(workingBaseline);
                NotifyBaselineCommands();
                AppendLog(StringTable.dXh() + completedBaselines + StringTable.Dwm() + totalBaselines + StringTable.bIz() + workingBaseline.FromStationName + StringTable.BBk() + workingBaseline.ToStationName + StringTable.aRH());

                GnssBaselineResult result;
                try
                {
                    result = Project.ProcessingSettings.UseDeterministicMockProcessing
                        ? baselineProcessor.ProcessBaseline(Project, workingBaseline, index)
                        : await rtklibBaselineSolver.SolveAsync(Project, workingBaseline, progress, cancellationSource.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    result = WriteBaselineLog(Project, workingBaseline, ex.Message);
                }

                WriteBaselineDetails(workingBaseline, result);
                workingBaseline.Result = result;
                workingBaseline.Status = result.Success ? result.SolutionStatus : StringTable.cwA();
                ApplyReferenceComparison(result);
                UpdateStationStatus(workingBaseline, result);

                // After a failure, baselines that depend on this one's ToStationName are reset and
                // published again.
                if (!result.Success)
                {
                    ResetDependentBaselines(projectBaselines, workingBaseline.ToStationName);
                    UpsertBaselines(projectBaselines);
                }

                GnssBaseline focusCandidate = MergeBaselineResult(workingBaseline, result, projectBaselines);
                RefreshNetworkViews(focusCandidate, projectBaselines, false);
                // The first focus candidate is kept as the fallback focus for the end of the run.
                focusedBaseline ??= focusCandidate;

                ProcessingProgressValue = Math.Min(95, 10 + (completedBaselines * 85.0 / Math.Max(1, totalBaselines)));
                ProcessingProgressText = StringTable.dXh() + completedBaselines + StringTable.Dwm() + totalBaselines;
                AppendLog(!result.Success
                    ? StringTable.ezQ() + workingBaseline.FromStationName + StringTable.BBk() + workingBaseline.ToStationName + StringTable.bIz() + result.ErrorMessage
                    : StringTable.ezq() + workingBaseline.FromStationName + StringTable.BBk() + workingBaseline.ToStationName + StringTable.bIz() + result.SolutionStatus + StringTable.aRH());
            }

            PrintBaselineReport(projectBaselines);
            // The candidate from SelectBaselineCandidate is preferred, and the first focus from
            // the loop is used only when it returns null.
            GnssBaseline? finalFocus = SelectBaselineCandidate(projectBaselines) ?? focusedBaseline;
            // The last argument is true only when at least one baseline in the project holds a
            // result.
            RefreshNetworkViews(finalFocus, projectBaselines, Project.Baselines.Any(static b => b.Result != null));
            BuildBaselineReport();

            AppendLog(StringTable.ezR());
            await ProcessNetworkAsync(false);
            ProcessingProgressValue = 100;
            // The reported total is the size of the sorted list, which includes pending or skipped
            // baselines.
            ProcessingProgressText = StringTable.ezr() + referencedBaselines.Count + StringTable.ezS();
        }
        catch (OperationCanceledException)
        {
            AppendLog(StringTable.ezs());
            ProcessingProgressText = StringTable.ezT();
        }
        finally
        {
            // This block runs on success, cancellation or a propagating exception, leaving no
            // stale token source and no stuck busy flag.
            cancellationSource.Dispose();
            cancellationSource = null;
            IsProcessing = false;
        }
    }

}
