/*
 * Saves a chosen set of entities as a new project and opens it, and starts a contour-color dialog
 * and an add-spaces-to-text command. The save runs in a fixed order: document and selection
 * checks, the create-project dialog, the project storage save, the entity save, then opening the
 * file. If any step fails or is cancelled, the method logs, raises commandCompleted and returns
 * before the next step.
 */
using Collections;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Commands;
using GalriNor.App.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private async Task SaveSelectedEntitiesAsProjectAsync(IReadOnlyList<ScEntity> entities)
    {
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FfQ());
            commandCompleted?.Invoke();
            return;
        }
        if (entities.Count == 0)
        {
            CommandLineService.Record(StringTable.eDy());
            commandCompleted?.Invoke();
            return;
        }
        // 显示新建项目对话框
        var createResult = await ShowCreateProjectDialogAsync(GetActiveDocumentName());
        if (createResult == null)
        {
            CommandLineService.Record(StringTable.Ffq());
            commandCompleted?.Invoke();
            return;
        }

        // SaveProjectAsync receives createResult as returned, while the entity save and the later
        // open use this extension-adjusted path.
        var projectFilePath = EnsureNativeExtension(createResult.ProjectFilePath);
        try
        {
            // 执行文件操作
            await projectStorage.SaveProjectAsync(createResult, default);
        }
        catch (Exception E)
        {
            // A failure at this point stops before any entities are written, and the status
            // carries the exception message.
            StatusText = StringTable.FfR() + E.Message;
            CommandLineService.Record(StatusText);
            await ShowMessageAsync(StringTable.Ffr(), StringTable.FfS() + E.Message);
            commandCompleted?.Invoke();
            return;
        }

        // The stem is passed to the entity save as a name and reused in the final status text.
        var fileStem = Path.GetFileNameWithoutExtension(projectFilePath);
        int objectCount;
        try
        {
            var document = documentService.ActiveDocument;
            // 保存部分CAD（仅属于该项目的实体）
            var saveResult = await projectRecords.SaveEntitiesAsProjectAsync(entities, document.Engine, projectFilePath, fileStem, document.AppMetadata, document.NodSidecarData, document.RegisteredApplications);
            // objectCount is only set here. Every catch path returns, so it is definitely assigned
            // after the try.
            objectCount = saveResult.ObjectCount;
        }
        catch (Exception E)
        {
            // The status prefix matches the storage failure, but the message box uses a different
            // text for this step.
            StatusText = StringTable.FfR() + E.Message;
            CommandLineService.Record(StatusText);
            await ShowMessageAsync(StringTable.Ffr(), StringTable.Ffs() + E.Message);
            commandCompleted?.Invoke();
            return;
        }

        // The status is written only after the new file has been opened, combining the saved
        // object count with the file stem.
        await OpenDrawingFileAsync(projectFilePath);
        StatusText = StringTable.FfT() + objectCount + StringTable.Fft() + fileStem + StringTable.aRH();
        CommandLineService.Record(StatusText);
        commandCompleted?.Invoke();
    }

    private async Task<short?> SelectContourColorAsync(short contourColor)
    {
        var dialogViewModel = new ContourColorDialogViewModel(contourColor);
        // The nullable short from the dialog is returned unchanged.
        return await ShowContourColorDialogAsync(dialogViewModel);
    }

    private async Task ExecuteAddSpacesToTextWorkflowAsync()
    {
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FfU());
            commandCompleted?.Invoke();
            return;
        }

        var dialogViewModel = new AddSpacesToTextDialogViewModel();
        var result = await ShowAddSpacesToTextDialogAsync(dialogViewModel);
        // When the result is null, no command is started.
        if (result == null)
        {
            CommandLineService.Record(StringTable.Ffu());
            commandCompleted?.Invoke();
            return;
        }

        // The chosen NumberOfSpaces is passed into the command, which is started through
        // cadInputController with the Insert tool kind.
        cadInputController.StartCommand(new AddSpacesToTextCommand(Engine, CommandLineService, result.NumberOfSpaces), CadToolKind.Insert, false);
        RefreshViewState();
        commandCompleted?.Invoke();
    }
}
