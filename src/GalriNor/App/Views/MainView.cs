/*
 * Links a main view model to this view by syncing the stored mainViewModel field with the current
 * ViewModel property. If the instance has changed, the previous view model is detached: its events
 * are unsubscribed, three of its callbacks are reset to do-nothing defaults, and the tray
 * coordinator is released. The new instance then gets its delegate properties pointed at this
 * view's dialog, file-picker, clipboard and canvas methods, and its events are subscribed. The
 * view model asks for UI through these delegates and events, and this view reacts to the events.
 * The order matters: the old instance is detached before the field is overwritten, and the new
 * one's events are hooked only after its delegates are set.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using GalriNor.App.Services.Licensing;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Repeated calls with the same ViewModel do nothing. A new instance replaces the old one.
        /// A null ViewModel detaches the old one and leaves the field null, so that nothing is
        /// attached until a later call sees a non-null ViewModel.
        /// </summary>
        private void ApplyViewModel()
        {
            // ReferenceEquals compares identity, so an overridden Equals on the view model cannot
            // make a different instance look like the attached one. The early return also keeps
            // the += subscriptions below from being added a second time, which would make each
            // event run its handler twice.
            if (ReferenceEquals(mainViewModel, ViewModel))
            {
                return;
            }

            // On the first call the field is still null, so this block is skipped and there is
            // nothing to detach.
            if (mainViewModel is not null)
            {
                // Each -= must name the same method group as the matching += at the end of the
                // method. If a pair goes out of step, the old view model keeps a reference to this
                // view and keeps raising events into it after a new view model is attached.
                mainViewModel.CanvasInvalidationRequested -= InvalidateCanvasVisual;
                mainViewModel.CommandInputFocusRequested -= ScheduleCommandBoxFocus;
                mainViewModel.RequestApplicationClose -= CloseHostWindow;
                mainViewModel.RequestObjectPropertiesWindow -= ShowObjectProperties;
                mainViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                mainViewModel.CommandLine.PropertyChanged -= OnCommandLinePropertyChanged;
                // This callback and the next two are replaced with inert defaults instead of being
                // left pointing at this view. Calls made through the old instance then no longer
                // reach this view's methods. The other delegate properties set below are not reset
                // here.
                mainViewModel.ClearEscapeTransientInputState = () => { };
                // With this default, the detached instance reports that exit is never blocked,
                // instead of consulting this view's survey-info dialog check.
                mainViewModel.IsApplicationExitBlocked = () => false;
                // The default completes at once with default(LicenseStartupReminderResult), so
                // awaiting it on the old instance shows no reminder from this view.
                mainViewModel.ShowLicenseStartupReminderAsync = _ =>
                    Task.FromResult(default(LicenseStartupReminderResult));
                // This is the counterpart of the AttachTrayCoordinator call at the end of the
                // method. It runs while the field still refers to the old instance.
                DetachTrayCoordinator();
            }

            // The field is updated even when ViewModel is null. The next call then compares
            // against null and attaches the first non-null instance it finds.
            mainViewModel = ViewModel;
            if (mainViewModel is null)
            {
                // With no view model, the method stops here. The old instance stays detached, and
                // no delegates, events, keypad state or tray coordinator are set up.
                return;
            }

            // Each assignment replaces whatever delegate the view model held, so values set
            // earlier by other code are overwritten. The view model only sees the delegate. The
            // property name and the view method name need not match, and this pairing alone
            // decides which dialog or picker runs.
            mainViewModel.PickDxfFileAsync = PickSingleFileTypeAsync;
            mainViewModel.PickImportDxfFileAsync = PickImportPathAsync;
            mainViewModel.PickExportDxfFileAsync = PickPdfSavePathAsync;
            mainViewModel.PickImportDwgDxfFileAsync = PickDwgDxfPathAsync;
            mainViewModel.PickExportDwgDxfFileAsync = PickExportPathAsync;
            mainViewModel.ShowDrawingDirectoryBrowserAsync =
                ShowDrawingDirectoryBrowserAsync;
            mainViewModel.OpenDrawingDirectoryExternalFileAsync =
                OpenLocalFileAsync;
            mainViewModel.ShowCreateProjectDialogAsync =
                ShowCreateProjectDialogAsync;
            mainViewModel.PickSupportFilesFolderAsync = PromptProjectPickerPathAsync;
            mainViewModel.PickSaveDrawingFileAsync = ShowSaveAsDialogAsync;
            mainViewModel.ShowCloudSyncDialogAsync = ShowCloudSyncDialogAsync;
            mainViewModel.PickCloudSyncRootFolderAsync =
                PromptPathAsync;
            mainViewModel.ShowProjectNotInSyncFolderDialogAsync =
                ShowProjectNotInSyncFolderDialog;
            mainViewModel.ShowCloudProjectsDialogAsync =
                ShowCloudProjectsDialogAsync;
            mainViewModel.ShowCloudSyncConflictDialogAsync =
                ShowCloudSyncConflictDialogAsync;
            // Two separate prompts are bound: one for unsaved changes on the open document, and
            // one for unsaved changes at exit.
            mainViewModel.ConfirmSaveChangesAsync = PromptSaveForOpenDocument;
            mainViewModel.ConfirmExitUnsavedAsync = PromptSaveChanges;
            // This lambda fixes the title and message passed to ConfirmAsync.
            // ShowConfirmationAsync, further down, binds ConfirmAsync directly so that callers
            // supply their own text.
            mainViewModel.ConfirmExitApplicationAsync = () => ConfirmAsync("Exit", "Exit the application?");
            // This replaces the () => false default. Whether exit is blocked now depends on
            // TryReactivateSurveyInfoDialog's result.
            mainViewModel.IsApplicationExitBlocked = TryReactivateSurveyInfoDialog;
            mainViewModel.ShowSettingsDialogAsync = EditAppSettingsAsync;
            mainViewModel.ShowLayerPropertiesDialogAsync = RunLayerPropertiesDialogAsync;
            mainViewModel.ShowConvertLayerDialogAsync = ShowConvertLayerDialogAsync;
            mainViewModel.ShowLayerThawDialogAsync = ShowLayerThawDialogAsync;
            mainViewModel.ShowEditTextDialogAsync = ShowMTextEditorAsync;
            mainViewModel.ShowMTextEditorDialogAsync = ShowMTextEditorInBoundsAsync;
            mainViewModel.ShowOptionSelectorDialogAsync = ShowChoiceDialogAsync;
            mainViewModel.CopyTextToClipboardAsync = CopyTextToClipboardAsync;
            mainViewModel.ShowLineWeightSettingsDialogAsync = ShowLineWeightSettingsDialogAsync;
            mainViewModel.ShowObjectSnapSettingsDialogAsync =
                ShowOsnapSettingsDialogAsync;
            mainViewModel.ShowDrawingUnitsDialogAsync = ShowDrawingUnitsDialogAsync;
            mainViewModel.ShowCenterParcelLabelDialogAsync =
                ShowCenterParcelLabelDialog;
            mainViewModel.ShowLabelParcelNoDialogAsync = ShowLabelParcelNoDialog;
            mainViewModel.ShowLabelCornerNosDialogAsync = ShowLabelCornerNosDialog;
            mainViewModel.ShowUpdateCornerNoLabelsDialogAsync =
                ShowUpdateCornerNoLabelsDialog;
            mainViewModel.ShowUpdateTextHeightDialogAsync = ShowUpdateTextHeightDialog;
            mainViewModel.ShowChangeTextWidthFactorDialogAsync =
                ShowChangeTextWidthFactorDialog;
            mainViewModel.ShowLabelAreaDialogAsync = ShowLabelAreaDialogAsync;
            mainViewModel.ShowPolyDirStartMethodDialogAsync =
                ShowPolyDirStartMethodDialogAsync;
            mainViewModel.ShowPolyDirCoordinatesDialogAsync =
                ShowPolyDirCoordinatesDialogAsync;
            mainViewModel.ShowLabelBlockParcelDialogAsync =
                ShowLabelBlockParcelDialog;
            mainViewModel.ShowAddSpacesToTextDialogAsync =
                ShowAddSpacesToTextDialog;
            mainViewModel.ShowConformanceReportDialogAsync =
                ShowConformanceReportDialog;
            mainViewModel.ShowConformityDialogAsync = ShowConformityDialog;
            mainViewModel.ShowLabelDistanceOnlyDialogAsync =
                ShowLabelDistanceOnlyDialog;
            mainViewModel.ShowSegmentLabelerDialogAsync = ShowSegmentLabelerDialog;
            mainViewModel.ShowCalloutLabelDialogAsync = ShowCalloutLabelDialog;
            mainViewModel.ShowClaimantLabelDialogAsync = ShowClaimantLabelDialog;
            mainViewModel.ShowTableClaimantDialogAsync = ShowTableClaimantDialog;
            mainViewModel.ShowGeoLabelDialogAsync = ShowGeoLabelDialog;
            mainViewModel.ShowGridConvergenceDialogAsync = ShowGridConvergenceDialog;
            mainViewModel.ShowLabelPointCoordinatesDialogAsync =
                ShowLabelPointCoordinatesDialog;
            mainViewModel.ShowArcToSegmentsDialogAsync = ShowArcToSegmentsDialog;
            mainViewModel.ShowCornerTreatmentDialogAsync =
                ShowCornerTreatmentDialog;
            mainViewModel.ShowCreatePointsDialogAsync = ShowCreatePointsDialog;
            mainViewModel.ShowCreateSurveyPointDialogAsync =
                ShowCreateSurveyPointDialog;
            mainViewModel.ShowTextToPointsDialogAsync = ShowTextToPointsDialog;
            mainViewModel.ShowGnssNetworkDialogAsync = ShowGnssNetworkDialogAsync;
            mainViewModel.ShowRinexConverterDialogAsync = ShowRinexConverterDialogAsync;
            mainViewModel.ShowModifyBoundaryVertexModeDialogAsync =
                ShowModifyBoundaryVertexModeDialog;
            mainViewModel.ShowBlockSelectionModeDialogAsync =
                ShowBlockSelectionModeDialog;
            mainViewModel.ShowVolumeManagerDialogAsync = ShowVolumeManagerDialog;
            mainViewModel.ShowPartitionDialogAsync = ShowPartitionDialog;
            // The view model's lot-info and edit-lot-info properties are bound to the methods
            // suffixed 2, not to unsuffixed names.
            mainViewModel.ShowLotInfoDialogAsync = ShowLotInfoDialogAsync2;
            mainViewModel.ShowEditLotInfoDialogAsync = ShowEditLotInfoDialogAsync2;
            mainViewModel.ShowPlanCertificationDialogAsync =
                ShowPlanCertificationDialog;
            mainViewModel.ShowTitleTechDescDialogAsync = ShowTitleTechDescDialog;
            mainViewModel.ShowBdryEncoderDialogAsync = ShowBdryEncoderDialogAsync;
            mainViewModel.ShowSideshotEncoderDialogAsync = ShowSideshotEncoderDialogAsync;
            mainViewModel.ShowExport2CadDialogAsync = ShowExport2CadDialogAsync;
            mainViewModel.ShowImportDwgDxfDialogAsync = ShowImportDwgDxfDialogAsync;
            mainViewModel.ShowTechDescBoundaryDialogAsync =
                ShowTechDescBoundaryDialogAsync;
            mainViewModel.ShowLotDescriptionDialogAsync = ShowLotDescriptionDialogAsync;
            mainViewModel.ShowTabularTechDescDialogAsync =
                ShowTabularTechDescDialogAsync;
            mainViewModel.ShowGenerateEtdDialogAsync = ShowGenerateEtdDialogAsync;
            mainViewModel.ShowExportCompletionDialogAsync =
                ShowExportCompletionDialogAsync;
            mainViewModel.ShowReportCompletionDialogAsync =
                ShowReportCompletionDialogAsync;
            mainViewModel.ShowNarrativeTechnicalDescriptionDialogAsync =
                ShowNarrativeTdDialogAsync;
            mainViewModel.ShowNarrativeTdComplexConformanceDialogAsync =
                ShowNarrativeTdComplexDialogAsync;
            mainViewModel.ShowLdcReconstructionDialogAsync =
                ShowLdcReconstructionDialogAsync;
            mainViewModel.ShowTextStyleDialogAsync = ShowTextStyleDialogAsync;
            mainViewModel.ShowTextViewerDialogAsync = ShowTextViewerDialogAsync;
            mainViewModel.ShowXDataListDialogAsync = ShowXDataListDialog;
            mainViewModel.ShowSurveyInfoDialogAsync = ShowSurveyInfoRecordDialogAsync;
            mainViewModel.ShowGeographicLocationDialogAsync =
                SelectSurveyLocationAsync;
            mainViewModel.ShowGeodeticEngineerInfoDialogAsync =
                ShowGeodeticEngineerInfoDialog;
            mainViewModel.ShowApprovingSignatoryDialogAsync =
                ShowApprovingSignatoryDialog;
            mainViewModel.ShowDarSignatoryDialogAsync = ShowDarSignatoryDialog;
            mainViewModel.ShowTiePointDatabaseDialogAsync =
                ShowTiePointDatabaseDialog;
            mainViewModel.ShowSolarObservationDialogAsync = ShowSolarObservationDialog;
            mainViewModel.ShowScaleBlocksDialogAsync = ShowScaleBlocksDialog;
            mainViewModel.ShowRescaleDiagramDialogAsync =
                ShowRescaleDiagramDialog;
            mainViewModel.ShowMappingFileDialogAsync = ShowMappingFileDialog;
            mainViewModel.ShowPasteSurfaceDialogAsync = ShowPasteSurfaceDialog;
            mainViewModel.ShowScMultiBPolyDialogAsync = ShowScMultiBPolyDialog;
            mainViewModel.ShowTrackElevationDialogAsync = ShowTrackElevationDialogAsync;
            mainViewModel.ShowAdjoiningParcelInfoDialogAsync =
                ShowAdjoiningParcelInfoDialogAsync;
            mainViewModel.ShowAdjoiningParcelLinesDialogAsync =
                ShowAdjoiningParcelLinesDialogAsync;
            mainViewModel.ShowRiverWaterBodyDialogAsync = ShowRiverWaterBodyDialogAsync;
            mainViewModel.ShowDmsDecimalConverterDialogAsync =
                ShowDmsDecimalConverterDialog;
            mainViewModel.ShowMoreSettingsLauncherDialogAsync =
                ShowMoreSettingsLauncherDialog;
            mainViewModel.ShowStandardTitleBlocksDialogAsync =
                ShowStandardTitleBlocksDialog;
            mainViewModel.ShowFieldNotesCoverDialogAsync =
                ShowFieldNotesCoverDialog;
            mainViewModel.ShowSketchPlanCertificationDialogAsync =
                ShowSketchPlanCertificationDialog;
            mainViewModel.ShowConformityCertificationDialogAsync =
                ShowConformityCertificationDialog;
            mainViewModel.ShowAuthorityToPrintDialogAsync =
                ShowAuthorityToPrintDialog;
            mainViewModel.ShowCustomSketchPlanDialogAsync =
                ShowCustomSketchPlanDialog;
            mainViewModel.ShowOrthophotoImportDialogAsync =
                ShowOrthophotoImportDialog;
            mainViewModel.ShowSeltaNoDataDialogAsync = ShowSeltaNoDataDialog;
            mainViewModel.ShowPreferencesDialogAsync = ShowPreferencesDialog;
            mainViewModel.ShowUserDefinedPlotScaleDialogAsync =
                ShowUserDefinedPlotScaleDialog;
            mainViewModel.ShowSectionGuideInputDialogAsync =
                ShowSectionGuideInputDialog;
            mainViewModel.ShowSimpleSketchDialogAsync = ShowSimpleSketchDialog;
            mainViewModel.ShowCreateCornerMonDialogAsync = ShowCreateCornerMonDialog;
            mainViewModel.ShowMigrateToSeltaNoDialogAsync = ShowMigrateToSeltaNoDialog;

            // This group binds the traverse editor and report dialogs together with their read and
            // write file pickers, and the DLSD XML picker.
            mainViewModel.ShowConvertTraverseDialogAsync = ShowConvertTraverseDialog;
            mainViewModel.ShowTraverseEditorDialogAsync = ShowTraverseEditorDialog;
            mainViewModel.PickTraverseEditorReadFileAsync =
                PickDataFileAsync;
            mainViewModel.PickTraverseEditorWriteFileAsync =
                PickDefaultSavePathAsync;
            mainViewModel.ShowTraverseReportDialogAsync =
                ShowTraverseReportDialogAsync;
            mainViewModel.PickTraverseReportFileAsync =
                PickOutputPathAsync;
            mainViewModel.PickDlsdXmlFileAsync = PickDlsdExportOptionsAsync;

            // This group binds the setting-out report, the LDC report and technical-description
            // files, and the one-process workflow's save path and OCR image sources. The OCR
            // images can come either from a picker or from the system clipboard.
            mainViewModel.ShowSettingOutReportDialogAsync =
                ShowSettingOutReportDialogAsync;
            mainViewModel.PickSettingOutReportFileAsync =
                PickDataFilePathAsync;
            mainViewModel.PickSettingOutFieldNotesFileAsync =
                PickPdfPathAsync;
            mainViewModel.PickLdcReportFileAsync = PickReportSavePathAsync;
            mainViewModel.PickLdcTdOpenFileAsync = PickDocumentFileAsync;
            mainViewModel.PickLdcTdSaveFileAsync = PickDxfSavePathAsync;
            mainViewModel.PickLdcCoordinatesSaveFileAsync =
                PromptSaveFileAsync;
            mainViewModel.PickOneProcessWorkflowTitleTdSaveFileAsync =
                PickFilePathAsync;
            mainViewModel.PickOneProcessWorkflowTitleOcrImagesAsync =
                PickFilesAsync;
            mainViewModel.PasteOneProcessWorkflowTitleOcrImagesAsync =
                PasteOneProcessWorkflowTitleOcrSourceFromSystemClipboardAsync;
            // This group binds the set-out point export flow: creating and exporting points,
            // choosing the save target, the post-export dialog, and opening the file or folder
            // afterward. Bluetooth sending is bound after it.
            mainViewModel.ShowGenerateSettingPointsDialogAsync =
                ShowGenerateSettingPointsDialogAsync;
            mainViewModel.ShowCreateSetoutPointsDialogAsync =
                ShowCreateSetoutPointsDialogAsync;
            mainViewModel.ShowExportSetoutPointsDialogAsync =
                ShowExportSetoutPointsDialogAsync2;
            mainViewModel.PickExportSetoutPointsFileAsync =
                PickAjaSavePathAsync;
            mainViewModel.PickExportPolyJsonFileAsync =
                PromptForScalcAndroidFolderChoiceAsync;
            mainViewModel.ShowExportSetoutPointsCompleteDialogAsync =
                ShowExportSetoutPostExportAsync;
            mainViewModel.OpenExportSetoutPointsFolderAsync =
                OpenFileInExplorerAsync;
            mainViewModel.OpenExportSetoutPointsFileLocationAsync =
                OpenFolderInExplorerAsync;
            // The only target here that is not a member of this view; it is the send method of a
            // Bluetooth sender made for this view.
            mainViewModel.SendExportSetoutPointsBluetoothAsync =
                new global::App.LotAdjustment.BluetoothSender().SendSetoutFileAsync;
            // This group binds the surface, TIN and contour tools, along with map data download
            // and KML export.
            mainViewModel.ShowImportFileDialogAsync = ShowImportFileDialogAsync;
            mainViewModel.ShowGenerateTinSurfaceDialogAsync =
                ShowGenerateTinSurfaceDialogAsync;
            mainViewModel.ShowCreateBreakLineDialogAsync =
                ShowCreateBreakLineDialogAsync;
            mainViewModel.ShowDaylightingDialogAsync = ShowDaylightingDialogAsync;
            mainViewModel.ShowParcelCsvDialogAsync = ShowParcelCsvDialogAsync;
            mainViewModel.ShowParcelDatabaseDialogAsync = ShowParcelDatabaseDialogAsync;
            // Parcel database CSV export is bound to a general method that writes text to a picked
            // file, not to a dialog.
            mainViewModel.ExportParcelDatabaseCsvAsync =
                WriteTextToPickedFileAsync;
            mainViewModel.ShowTinSectionDialogAsync = ShowTinSectionDialogAsync2;
            mainViewModel.ShowTinMeshSelectorDialogAsync = ShowTinMeshSelectorDialogAsync;
            mainViewModel.ShowTinEditorDialogAsync = ShowTinEditorDialogAsync;
            mainViewModel.ShowCreate3DPointGridDialogAsync =
                ShowCreate3DPointGridDialogAsync;
            mainViewModel.ShowImportFieldDataDialogAsync =
                ShowImportFieldDataDialogAsync;
            mainViewModel.ShowContourOptionsDialogAsync = ShowContourOptionsDialogAsync;
            mainViewModel.ShowContourColorDialogAsync = ShowContourColorDialogAsync;
            mainViewModel.ShowMapDataDownloadDialogAsync =
                ShowMapDataDownloadDialogAsync;
            mainViewModel.ShowExportToKmlDialogAsync = ShowExportToKmlDialogAsync;
            mainViewModel.ShowImportTopoPointsDialogAsync =
                ShowImportTopoPointsDialogAsync;
            mainViewModel.ShowPointGroupSelectorDialogAsync =
                ShowPointGroupSelectorDialogAsync;
            mainViewModel.ShowViewTin3dDialogAsync = ShowViewTin3dDialogAsync;
            // Unlike its neighbours, this is a plain value, not a delegate. It is set to false on
            // each attach and is not reset on detach.
            mainViewModel.ShowTinViewOptionsWhenNoTin = false;
            mainViewModel.ShowViewTin3dViewerAsync = ShowViewTin3dSceneAsync;
            mainViewModel.ShowRaindropDialogAsync =
                ShowRaindropDialogAsync;
            // This group binds the licensing dialogs. ShowLicenseStartupReminderAsync gets its
            // real handler here, replacing the completed-task default used on detach.
            mainViewModel.ShowStandaloneLicenseDialogAsync =
                ShowStandaloneLicenseDialog;
            mainViewModel.ShowLicenseDashboardDialogAsync =
                ShowLicenseDashboard;
            mainViewModel.ShowStandaloneLicenseStatusDialogAsync =
                ShowStandaloneLicenseStatusDialog;
            // This is the counterpart of the completed-task default assigned during detach.
            mainViewModel.ShowLicenseStartupReminderAsync = ShowLicenseStartupReminder;
            mainViewModel.ShowEditPointLabelsDialogAsync =
                ShowEditPointLabelsDialogAsync;
            mainViewModel.ShowPointListDialogAsync = ShowPointListDialogAsync;
            mainViewModel.ShowBuildingPadDialogAsync = ShowBuildingPadDialogAsync;
            mainViewModel.ShowAdjoiningParcelDialogAsync = ShowAdjoiningParcelDialogAsync;
            mainViewModel.ShowAlignParcelToMonumentsDialogAsync =
                ShowAlignParcelToMonumentsDialogAsync;
            mainViewModel.ShowAdjustParcelDialogAsync = ShowAdjustParcelDialogAsync;
            mainViewModel.ShowLotReportComplexResultantDialogAsync =
                ShowLotReportViewerDialogAsync;
            mainViewModel.ShowLotReportComplexDialogAsync = ShowLotReportDialogAsync;
            mainViewModel.ShowCreateTdTableComplexDialogAsync =
                ShowTdTableDialogAsync;
            mainViewModel.ShowSurveyReturnsDialogAsync = ShowSurveyReturnsDialogAsync;
            mainViewModel.ShowOneProcessWorkflowDialogAsync =
                ShowOneProcessWorkflowDialogAsync;
            mainViewModel.ShowSubdivisionComplianceDialogAsync =
                ShowSubdivisionComplianceDialogAsync;
            mainViewModel.ShowAuditReportDrawingDialogAsync =
                ShowAuditReportDrawingDialogAsync;
            mainViewModel.ShowSeltaNoCustomAttributesDialogAsync =
                ShowCustomAttributesDialog;
            mainViewModel.ShowBlockAttributeEditorDialogAsync =
                ShowBlockAttributeEditor;
            mainViewModel.ShowFindTextDialogAsync = ShowFindText;
            mainViewModel.ShowNodJsonImportDialogAsync = ShowNodJsonImportDialog;
            mainViewModel.ShowImportStakePointsDialogAsync =
                ShowImportStakePointsDialog;
            mainViewModel.ShowMultiSketchPlanDialogAsync =
                ShowMultiSketchPlanDialog;
            mainViewModel.ShowGeographicCalculatorDialogAsync =
                ShowGeoCalcDialog;
            // One picker method serves three properties: parcel CSV, geographic-calculator batch
            // and topo point files. Changing PickImportFileAsync changes all three.
            mainViewModel.PickParcelCsvFileAsync = PickImportFileAsync;
            mainViewModel.PickGeoCalcBatchFileAsync = PickImportFileAsync;
            mainViewModel.PickTopoPointFileAsync = PickImportFileAsync;
            mainViewModel.PickFieldDataFileAsync = PromptSetoutPathAsync;
            mainViewModel.PickSurveyReturnsOutputFolderAsync =
                PickProjectFolderAsync;
            mainViewModel.PickTinDrapeImageFileAsync = PickSavedPathAsync;
            mainViewModel.PickNodJsonFileAsync = PickWorkingFileAsync;
            mainViewModel.PickGedFileAsync = PickExportFileAsync;
            mainViewModel.PickSaveSolarObservationFileAsync =
                PickSolarObservationSessionSavePathAsync;
            mainViewModel.PickImportSolarObservationFileAsync =
                PickSolarObservationSessionAsync;
            mainViewModel.PickOrthophotoFilesAsync = PickMultipleFilesAsync;
            // These general-purpose message, confirmation and help callbacks are bound after the
            // feature-specific ones. The view model can use them for prompts that have no
            // dedicated dialog.
            mainViewModel.ShowMessageAsync = ShowMessageAsync;
            mainViewModel.ShowLogFolderDialogAsync = ShowLocalFileSavedAsync;
            mainViewModel.ShowConfirmationAsync = ConfirmAsync;
            mainViewModel.ShowCommandHelpDialogAsync = ShowCommandHelpAsync;
            mainViewModel.ShowPlotDialogAsync = ShowPlotDialogAsync;
            mainViewModel.ShowPlotStyleWizardDialogAsync =
                ShowPlotStyleWizardAsync;
            mainViewModel.ShowPlotStyleEditorDialogAsync =
                ShowPlotStyleEditorAsync;
            mainViewModel.ShowPlotStyleManagerDialogAsync =
                ShowPlotStyleManagerAsync;
            // The screenshot and canvas-size callbacks give the view model access to the drawing
            // surface without holding a reference to the view.
            mainViewModel.SaveCanvasScreenshotAsync = SaveViewAsImageAsync;
            mainViewModel.GetCanvasSize = GetCanvasSize;

            // These six subscriptions mirror the six removals in the detach block. Any handler
            // added here must also be removed there, or a replaced view model keeps calling into
            // this view.
            mainViewModel.CanvasInvalidationRequested += InvalidateCanvasVisual;
            mainViewModel.CommandInputFocusRequested += ScheduleCommandBoxFocus;
            mainViewModel.RequestApplicationClose += CloseHostWindow;
            mainViewModel.RequestObjectPropertiesWindow += ShowObjectProperties;
            // There are two separate PropertyChanged subscriptions. One listens to the view model
            // itself and the other to its CommandLine object, so a change on either reaches this
            // view.
            mainViewModel.PropertyChanged += OnViewModelPropertyChanged;
            mainViewModel.CommandLine.PropertyChanged += OnCommandLinePropertyChanged;
            // This replaces the do-nothing default that is set on detach, so the view model's
            // request to clear transient input state now redraws the canvas.
            mainViewModel.ClearEscapeTransientInputState = RedrawCanvas;
            // The keypad's letter case is brought in line with the new view model's uppercase flag
            // on attach, instead of keeping whatever the previous instance left.
            ApplyKeypadLetterCase(mainViewModel.TabletKeypadAlphaUppercase, false, false);
            // virtualKeypad.Mode is set from the view model here, before the toggle is refreshed,
            // so UpdateKeypadToggle sees the new mode.
            virtualKeypad.Mode = mainViewModel.VirtualKeypadMode;
            UpdateKeypadToggle();
            // The tray coordinator is attached to the new instance once everything else is wired,
            // and it is released again by DetachTrayCoordinator on the next change.
            AttachTrayCoordinator(mainViewModel);
            // Scrolling is scheduled as the last step, after the delegates, events, keypad and
            // tray coordinator are set up.
            ScheduleScrollToBottom();
        }
    }
}
