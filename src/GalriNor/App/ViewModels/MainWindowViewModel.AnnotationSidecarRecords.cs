/*
 * Saves the options of the drawing's survey, labelling and table commands into the open document's
 * sidecar data, and reads a few values back from the drawing. Most writers copy dialog or request
 * values into a case-insensitive string dictionary and add stamps such as the saving command name
 * and a UTC round-trip timestamp. Every writer then stores its dictionary under one record name
 * with SidecarStore.StoreValueSet, flags the engine dirty and refreshes the active document, in
 * that order. RunAnnotationOperationAsync shows how the pieces meet: it seeds a dialog from a
 * stored record, writes the chosen options back to that same record, and only then starts the
 * command. The remaining helpers parse numeric settings, merge preferences, and gather layer
 * counts and lot labels from the engine's polylines.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Rendering;
using GalriNor.App.Services;
using GalriNor.App.Services.Licensing;
using GalriNor.App.Views;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Alignment;
using Collections;
using Localization;
using Subdivision;
using App.LotAdjustment;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Returns the fallback when the key is missing or its text is not a number under the invariant
    /// culture. NumberStyles.Float allows a sign, a decimal point and an exponent but no group
    /// separators, so "2.5" gives 2.5f while "2,5" gives the fallback. Whether the key lookup
    /// ignores case depends on the dictionary passed in; the one from BuildSidecarDictionary does.
    /// </summary>
    private static float ReadFloatSetting(IReadOnlyDictionary<string, string> properties, string name, float fallback)
    {
        return properties.TryGetValue(name, out var value) && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Double counterpart of ReadFloatSetting with the same parsing rules: a missing key or
    /// unparsable text returns the fallback, and "1e3" parses to 1000.
    /// </summary>
    private static double ReadDoubleSetting2(IReadOnlyDictionary<string, string> properties, string name, double fallback)
    {
        return properties.TryGetValue(name, out var value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Builds one case-insensitive settings view of a document: merged preferences form the base,
    /// and the document-property record is laid over it. Because the comparer ignores case, keys
    /// that differ only in letter case share one slot, so the source must not hold two such keys or
    /// the copying constructor throws.
    /// </summary>
    private static Dictionary<string, string> BuildSidecarDictionary(CadOpenDocument document)
    {
        var merged = new Dictionary<string, string>(
            PreferencesSidecar.LoadMergedPreferences(document.NodSidecarData, null),
            StringComparer.OrdinalIgnoreCase);
        // A document property replaces a preference with the same key in any letter case, so
        // values stored in the drawing win over preference defaults.
        foreach (var pair in SidecarStore.CollectStringValues(document.NodSidecarData, NodDocSidecarRegistry.DocumentProperties))
        {
            merged[pair.Key] = pair.Value;
        }

        return merged;
    }

    /// <summary>
    /// Writes the caller's properties to the document-property record together with four stamp
    /// keys: schema version, table role, saving command and save time. The stamps are set in the
    /// initializer after the copy, so they overwrite any caller value under the same keys.
    /// </summary>
    private void WriteStampedSidecar(
        CadOpenDocument document,
        IReadOnlyDictionary<string, string> properties)
    {
        var values = new Dictionary<string, string>(properties, StringComparer.OrdinalIgnoreCase)
        {
            [CadXDataAppIds.NodDocSchemaVersion] = NodDocSchema.StampedSidecarSchemaVersion,
            [CadXDataAppIds.LotDescriptionTableRole] = NodDocSchema.StampedSidecarRole,
            [CadXDataAppIds.NodDocSavedByCommand] = CadCommandNames.StampedSidecar,
            [CadXDataAppIds.NodDocSavedUtc] = DateTimeOffset.UtcNow.ToString("O"),
        };

        // Store first, then flag the engine dirty, then refresh the active document; every writer
        // in this part ends with these three calls.
        SidecarStore.StoreValueSet(document.NodSidecarData, NodDocSidecarRegistry.DocumentProperties, values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// Like WriteStampedSidecar but adds only the saving command and time stamps, with no schema
    /// version or role, and stores under the record named by
    /// CadXDataAppIds.MultiSketchLabelParcelNo.
    /// </summary>
    private void WriteSidecarHeader(
        CadOpenDocument document,
        IReadOnlyDictionary<string, string> properties)
    {
        var values = new Dictionary<string, string>(properties, StringComparer.OrdinalIgnoreCase)
        {
            [CadXDataAppIds.NodDocSavedByCommand] = CadCommandNames.SidecarHeader,
            [CadXDataAppIds.NodDocSavedUtc] = DateTimeOffset.UtcNow.ToString("O"),
        };

        SidecarStore.StoreValueSet(document.NodSidecarData, CadXDataAppIds.MultiSketchLabelParcelNo, values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// Same two stamps as WriteSidecarHeader, stored under the
    /// NodDocSidecarRegistry.SidecarRevision record; caller keys other than the two stamps pass
    /// through unchanged.
    /// </summary>
    private void WriteSidecarRevision(
        CadOpenDocument document,
        IReadOnlyDictionary<string, string> properties)
    {
        var values = new Dictionary<string, string>(properties, StringComparer.OrdinalIgnoreCase)
        {
            [CadXDataAppIds.NodDocSavedByCommand] = CadCommandNames.SidecarRevision,
            [CadXDataAppIds.NodDocSavedUtc] = DateTimeOffset.UtcNow.ToString("O"),
        };

        SidecarStore.StoreValueSet(document.NodSidecarData, NodDocSidecarRegistry.SidecarRevision, values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// Runs the center-parcel-label command: the dialog opens on the options stored with the
    /// drawing, the chosen options are stored again, and the labelling command is started.
    /// </summary>
    private async Task RunAnnotationOperationAsync()
    {
        // With no open document the command ends at once, before ActiveDocument is read;
        // commandCompleted is raised on each of the three exits so whoever waits on the command is
        // released.
        if (documentService.OpenDocuments.Count == 0)
        {
            commandCompleted?.Invoke();
            return;
        }

        // The document is captured before the dialog is awaited, so the options are written to
        // this document even if the active one changes while the dialog is open.
        CadOpenDocument document = documentService.ActiveDocument;
        // The dialog starts from the values saved in the CenterParcelLabel record, the same record
        // WriteCenterParcelLabels fills, so it reopens on the last options used in this drawing.
        var dialog = new CenterParcelLabelDialogViewModel(
            Engine,
            SidecarStore.CollectStringValues(document.NodSidecarData, CadXDataAppIds.CenterParcelLabel));
        // When no dialog handler is attached the result is null and the command ends as if it were
        // cancelled.
        CenterParcelLabelDialogResult? result = ShowCenterParcelLabelDialogAsync is null
            ? null
            : await ShowCenterParcelLabelDialogAsync(dialog);
        // Only the Label action goes on; closing the dialog or any other action leaves the stored
        // options untouched.
        if (result is null || result.Action != CenterParcelLabelDialogAction.Label)
        {
            commandCompleted?.Invoke();
            return;
        }

        // The chosen options are persisted before the labelling command is started, then the view
        // state is refreshed.
        WriteCenterParcelLabels(document, result.Options);
        cadInputController.StartCommand(new global::GalriNor.App.CAD.Commands.CenterParcelLabelCommand(Engine, CommandLineService), CadToolKind.Ungroup, false);
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Stores the center-parcel label options in the CenterParcelLabel record, the record the
    /// dialog reads back. Text height, rotation and offsets are stored as the option strings they
    /// already are; flags use bool.ToString, giving "True" or "False".
    /// </summary>
    private void WriteCenterParcelLabels(
        CadOpenDocument document,
        CenterParcelLabelOptions options)
    {
        var xdata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadXDataAppIds.CenterParcelLabelLayers] = string.Join("|", options.BoundaryLayers),
            [CenterLayers.MotherLot] = options.BoundaryLayers.Contains(CenterLayers.MotherLot).ToString(),
            [CenterLayers.ResultantLot] = options.BoundaryLayers.Contains(CenterLayers.ResultantLot).ToString(),
            [CenterLayers.ConsolidationBoundary] = options.BoundaryLayers.Contains(CenterLayers.ConsolidationBoundary).ToString(),
            [CenterLayers.BlockLot] = options.BoundaryLayers.Contains(CenterLayers.BlockLot).ToString(),
            [CenterLayers.RoadLot] = options.BoundaryLayers.Contains(CenterLayers.RoadLot).ToString(),
            [CenterLayers.Alley] = options.BoundaryLayers.Contains(CenterLayers.Alley).ToString(),
            [CadXDataAppIds.CenterParcelLabelTextLayer] = options.TextLayer,
            [CadXDataAppIds.CenterParcelLabelTextStyle] = options.TextStyle,
            [CadXDataAppIds.CenterParcelLabelTextHeight] = options.TextHeight,
            [CadXDataAppIds.CenterParcelLabelUseXDataParcelNo] = options.UseXDataParcelNo.ToString(),
            [CadXDataAppIds.CenterParcelLabelStripLotPrefix] = options.StripLotPrefix.ToString(),
            [CadXDataAppIds.CenterParcelLabelStripCommaSuffix] = options.StripCommaSuffix.ToString(),
            [CadXDataAppIds.CenterParcelLabelAllowBaseNumberMatch] = options.AllowBaseNumberMatch.ToString(),
            [CadXDataAppIds.CenterParcelLabelUseCentroid] = options.UseCentroid.ToString(),
            [CadXDataAppIds.CenterParcelLabelUseInteriorGridFallback] = options.UseInteriorGridFallback.ToString(),
            [CadXDataAppIds.CenterParcelLabelUseBoundingBoxFallback] = options.UseBoundingBoxFallback.ToString(),
            [CadXDataAppIds.CenterParcelLabelCenterHorizontal] = options.CenterHorizontal.ToString(),
            [CadXDataAppIds.CenterParcelLabelMiddleVertical] = options.MiddleVertical.ToString(),
            [CadXDataAppIds.CenterParcelLabelPreserveRotation] = options.PreserveRotation.ToString(),
            [CadXDataAppIds.CenterParcelLabelRotationDegrees] = options.RotationDegrees,
            [CadXDataAppIds.CenterParcelLabelOffsetX] = options.OffsetX,
            [CadXDataAppIds.CenterParcelLabelOffsetY] = options.OffsetY,
            [CadXDataAppIds.NodDocSchemaVersion] = NodDocSchema.DefaultSchemaVersion,
            [CadXDataAppIds.LotDescriptionTableRole] = NodDocSchema.CenterParcelLabelRole,
            [CadXDataAppIds.NodDocSavedByCommand] = CadCommandNames.CtLabel,
            [CadXDataAppIds.NodDocSettingsKey] = NodDocSidecarRegistry.WriteCenterParcelReference,
            [CadXDataAppIds.NodDocSavedUtc] = DateTimeOffset.UtcNow.ToString("O"),
        };

        SidecarStore.StoreValueSet(document.NodSidecarData, CadXDataAppIds.CenterParcelLabel, xdata, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// Stores the corner-number label options. Enum options are stored by member name through
    /// ToString, and the six layer flags come from separate booleans rather than a layer list.
    /// </summary>
    private void WriteCornerNoLabels(
        CadOpenDocument document,
        UpdateCornerNoLabelsOptions options)
    {
        var xdata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadXDataAppIds.UpdateCornerNoLabelsMode] = options.Mode.ToString(),
            [CadXDataAppIds.UpdateCornerNoLabelsSelectionMode] = options.SelectionMode.ToString(),
            [CenterLayers.MotherLot] = options.MotherLot.ToString(),
            [CenterLayers.ResultantLot] = options.ResultantLot.ToString(),
            [CenterLayers.ConsolidationBoundary] = options.ConsolidationBoundary.ToString(),
            [CenterLayers.BlockLot] = options.BlockLot.ToString(),
            [CenterLayers.RoadLot] = options.RoadLot.ToString(),
            [CenterLayers.Alley] = options.Alley.ToString(),
            [CadXDataAppIds.UpdateCornerNoLabelsUsePrefix] = options.UsePrefix.ToString(),
            [CadXDataAppIds.UpdateCornerNoLabelsPrefix] = options.Prefix,
            [CadXDataAppIds.UpdateCornerNoLabelsUseSuffix] = options.UseSuffix.ToString(),
            [CadXDataAppIds.UpdateCornerNoLabelsSuffix] = options.Suffix,
            [CadXDataAppIds.UpdateCornerNoLabelsUseCustomTextHeight] = options.UseCustomTextHeight.ToString(),
            [CadXDataAppIds.CenterParcelLabelTextHeight] = options.TextHeight.ToString(CultureInfo.InvariantCulture),
            [CadXDataAppIds.UpdateCornerNoLabelsLabelLayer] = options.LabelLayer,
            [CadXDataAppIds.CenterParcelLabelTextStyle] = options.TextStyle,
            [CadXDataAppIds.NodDocSavedByCommand] = CadCommandNames.UpdateCornerNo,
            [CadXDataAppIds.NodDocSavedUtc] = DateTimeOffset.UtcNow.ToString("O"),
        };

        // The record name is whatever StringTable.GetString16737 returns.
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.GetString16737(), xdata, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// Stores the boundary encoder inputs and closure results under the BdryEncoderSpec record;
    /// that same id is also written as the saving-command stamp.
    /// </summary>
    private void WriteBoundaryEncoderRecord(
        CadOpenDocument document,
        Models.Survey.BdryEncoderRequest request)
    {
        var xdata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadXDataAppIds.BdryEncoderTiePointNorthing] = request.TiePointNorthing,
            [CadXDataAppIds.BdryEncoderTiePointEasting] = request.TiePointEasting,
            [CadXDataAppIds.BdryEncoderTiePointDescription] = request.TiePointDescription,
            [CadXDataAppIds.BdryEncoderUseCoordinates] = request.UseCoordinates ? CadXDataAppIds.BdryUseCoordinatesYes : CadXDataAppIds.BdryUseCoordinatesNo,
            [CadXDataAppIds.BdryEncoderDrawTieLine] = request.DrawTieLine.ToString().ToLowerInvariant(),
            [CadXDataAppIds.BdryEncoderArea] = request.Area,
            [CadXDataAppIds.BdryEncoderErrorNorthing] = request.ErrorNorthing,
            [CadXDataAppIds.BdryEncoderErrorEasting] = request.ErrorEasting,
            [CadXDataAppIds.BdryEncoderLinearError] = request.LinearError,
            [CadXDataAppIds.NodDocSavedByCommand] = CadXDataAppIds.BdryEncoderSpec,
            [CadXDataAppIds.NodDocSavedUtc] = DateTimeOffset.UtcNow.ToString("O"),
        };

        SidecarStore.StoreValueSet(document.NodSidecarData, CadXDataAppIds.BdryEncoderSpec, xdata, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// The key set here is built by SideshotEncoder.BuildTemplateValues from the request plus the
    /// line count and skipped-row count of the draw result; no stamps are added in this method.
    /// </summary>
    private void WriteSideshotRecord(
        CadOpenDocument document,
        Models.Survey.SideshotEncoderRequest request,
        Models.Survey.SideshotEncoderDrawResult result)
    {
        var encoder = new SideshotEncoder();
        var properties = encoder.BuildTemplateValues(request, result.LineCount, result.SkippedRowCount);
        SidecarStore.StoreValueSet(document.NodSidecarData, CadXDataAppIds.SideshotEncoderSpec, properties, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// Stores tabular technical-description settings. The defaults let the same method serve other
    /// generators: generatorCommandName becomes both the spec-table value and the saving-command
    /// stamp, recordName picks the record, and modelSpace is stored as the host.
    /// </summary>
    private void WriteTabularTechDescription(
        CadOpenDocument document,
        TabularTechDescDialogResult result,
        string generatorCommandName = "TabularTd",
        string recordName = "TabularTd",
        string modelSpace = "Tabular Technical Description.")
    {
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadXDataAppIds.TabularTdSpecTable] = generatorCommandName,
            [CadXDataAppIds.TdDescribableHost] = modelSpace,
            [CadXDataAppIds.TdDescribableSchema] = Models.Survey.Schema.SchemaVersion,
            [CadXDataAppIds.TdDescribableTableType] = Models.Survey.Schema.DefaultTabularTableType,
            [CadXDataAppIds.LotDescriptionTableRole] = Models.Survey.Schema.TabularTechDescTableRole,
            [CadXDataAppIds.TdDescribableApprovedPlanNo] = result.ApprovedSurveyPlanNo,
            [CadXDataAppIds.TdDescribableApprovedDate] = result.ApprovedDate.ToString(Models.Survey.Schema.DisplayDateFormat, CultureInfo.InvariantCulture),
            [CadXDataAppIds.TdDescribableGeodeticEngineer] = result.GeodeticEngineerName,
            [CadXDataAppIds.TdDescribablePrcRegistrationNo] = result.PrcRegistrationNumber,
            [CadXDataAppIds.TdDescribablePrcRegistrationDate] = result.PrcRegistrationDate,
            [CadXDataAppIds.TdDescribableApprovingSignatory] = result.ApprovingSignatory,
            [CadXDataAppIds.TdDescribableOfficialDesignation] = result.OfficialDesignation,
            [CadXDataAppIds.TdDescribableProcedure] = result.Procedure,
            [CadXDataAppIds.TdDescribableProcessingMode] = result.ProcessingMode,
            [CadXDataAppIds.TdDescribableDisplayedBlock] = result.SelectedBlock,
            [CadXDataAppIds.NodDocSavedByCommand] = generatorCommandName,
            [CadXDataAppIds.NodDocSettingsKey] = NodDocSidecarRegistry.ReadTabularTechDescWriteSpec,
            [CadXDataAppIds.NodDocSavedUtc] = DateTimeOffset.UtcNow.ToString("O"),
        };

        SidecarStore.StoreValueSet(document.NodSidecarData, recordName, properties, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// Stores the complex TD table options. The string from StringTable.GetString16869 serves as
    /// the spec-table value, the saving-command stamp and the record name.
    /// </summary>
    private void WriteTdTableComplex(
        CadOpenDocument document,
        CreateTdTableComplexDialogResult result)
    {
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadXDataAppIds.TabularTdSpecTable] = StringTable.GetString16869(),
            [CadXDataAppIds.TdDescribableHost] = Models.Survey.Schema.TdDescribableHostSide,
            [CadXDataAppIds.NodDocSchemaVersion] = NodDocSchema.CreateTdTableSchemaVersion,
            [CadXDataAppIds.LotDescriptionTableRole] = Models.Survey.Schema.CreateTdTableRole,
            [CadXDataAppIds.CreateTableXDataTableKind] = Models.Survey.Schema.CreateTdTableKind,
            [CadXDataAppIds.TdDescribableProcedure] = CadCommandNames.RegularProcedure,
            [CadXDataAppIds.CreateTableXDataPlotScale] = result.PlotScale,
            [CadXDataAppIds.CreateTableXDataTextFactor] = result.TextFactor,
            [CadXDataAppIds.CreateTableXDataIncludeArea] = result.IncludeArea ? CadXDataAppIds.EncodedBitWord : CadXDataAppIds.CreateTableXDataIncludeAreaNo,
            [CadXDataAppIds.CreateTableXDataIncludeClaimant] = result.IncludeClaimant ? CadXDataAppIds.CreateTableXDataIncludeClaimantYes : CadXDataAppIds.EncodedBitNoWord,
            [CadXDataAppIds.CreateTableXDataSeparateTieLineTable] = result.SeparateTieLineTable ? CadXDataAppIds.CreateTableXDataSeparateTieLineYes : CadXDataAppIds.CreateTableXDataSeparateTieLineNo,
            [CadXDataAppIds.CreateTableXDataNoHorizontalLines] = result.NoHorizontalLines ? CadXDataAppIds.CreateTableXDataNoHorizontalLinesYes : CadXDataAppIds.CreateTableXDataNoHorizontalLinesNo,
            [CadXDataAppIds.CreateTableXDataMotherLotNamingBoundary] = result.MotherLotNamingBoundary ? CadXDataAppIds.CreateTableXDataMotherLotNamingYes : CadXDataAppIds.CreateTableXDataMotherLotNamingNo,
            [CadXDataAppIds.CreateTableXDataLinearPrecision] = result.LinearPrecision,
            [CadXDataAppIds.CreateTableXDataCoordinatePrecision] = result.CoordinatePrecision,
            [CadXDataAppIds.CreateTableXDataAngularPrecision] = result.AngularPrecision,
            [CadXDataAppIds.CreateTableXDataTableLayer] = result.TableLayer,
            [CadXDataAppIds.CenterParcelLabelTextStyle] = result.TextStyle,
            [CadXDataAppIds.CreateTableXDataInsertionX] = result.InsertionX,
            [CadXDataAppIds.CreateTableXDataInsertionY] = result.InsertionY,
            [CadXDataAppIds.NodDocSavedByCommand] = StringTable.GetString16869(),
            [CadXDataAppIds.CreateTableXDataAction] = result.Action.ToString(),
            [CadXDataAppIds.NodDocSettingsKey] = NodDocSidecarRegistry.WriteCreateTdTableComplex,
            [CadXDataAppIds.NodDocSavedUtc] = DateTimeOffset.UtcNow.ToString("O"),
        };

        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.GetString16869(), properties, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// Stores the ETD generation settings under the TdDescribableRecord record after writing the
    /// signatory values.
    /// </summary>
    private void WriteEtdRecord(
        CadOpenDocument document,
        Models.Survey.GenerateEtdRequest request)
    {
        // The approved plan date is converted to local time before formatting, so the stored day
        // follows the local clock rather than the offset stored in the request.
        var approvedDate = request.ApprovedSurveyPlanDate.LocalDateTime.ToString(Models.Survey.Schema.DisplayDateFormat, CultureInfo.CurrentCulture);
        // Only Regular maps to the regular procedure; any other procedure type is stored as the PR
        // procedure. Likewise only Independent maps to the independent mode and anything else
        // becomes first order.
        var procedure = request.ProcedureType == GenerateEtdProcedureType.Regular ? CadCommandNames.RegularProcedure : CadCommandNames.PrProcedure;
        var processingMode = request.ProcessingMode == GenerateEtdProcessingMode.Independent ? CadCommandNames.ProcessingModeIndependent : CadCommandNames.ProcessingModeFirstOrder;
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadXDataAppIds.TabularTdSpecTable] = CadCommandNames.GenerateEtdTable,
            [CadXDataAppIds.TdDescribableMetadataTable] = Models.Survey.Schema.ClosedPolylinePlanGeometry,
            [CadXDataAppIds.TdDescribableHost] = Models.Survey.Schema.GenerationModelSpace,
            [CadXDataAppIds.TdDescribableSchema] = CadCommandNames.GenerateEtdTable,
            [CadXDataAppIds.TdDescribableTableType] = Models.Survey.Schema.GenerateEtdTextTableType,
            [CadXDataAppIds.TdDescribableProcedure] = procedure,
            [CadXDataAppIds.TdDescribableApprovedPlanNo] = request.ApprovedSurveyPlanNo,
            [CadXDataAppIds.TdDescribableApprovedDate] = approvedDate,
            [CadXDataAppIds.GenerateEtdProcessingMode] = processingMode,
            [CadXDataAppIds.TdDescribableUseConformanceCorrections] = request.UseConformanceCorrections.ToString().ToLowerInvariant(),
            [CadXDataAppIds.NodDocSavedByCommand] = CadCommandNames.GenerateEtdTable,
            [CadXDataAppIds.NodDocSettingsKey] = NodDocSidecarRegistry.WriteGenerateEtd,
            [CadXDataAppIds.NodDocSavedUtc] = DateTimeOffset.UtcNow.ToString("O"),
        };

        // Signatory values are handed to SignatoryStore first, then the same dictionary is stored
        // as the command's own record.
        SignatoryStore.WriteSidecarValues(document.NodSidecarData, properties, true, null);
        SidecarStore.StoreValueSet(document.NodSidecarData, NodDocSidecarRegistry.TdDescribableRecord, properties, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// Counts the polylines on each of the six boundary layers. Every layer starts at zero, so all
    /// six keys are present even when the drawing has none; polylines on other layers are ignored,
    /// and layer names match regardless of case. For example, three polylines on the road-lot layer
    /// and one on another layer give 3 for road lot and 0 for the rest.
    /// </summary>
    private IReadOnlyDictionary<string, int> CountPolylinesByLayer()
    {
        var counts = new[]
            {
                CenterLayers.ConsolidationBoundary,
                CenterLayers.MotherLot,
                CenterLayers.BlockLot,
                CenterLayers.ResultantLot,
                CenterLayers.RoadLot,
                CenterLayers.Alley
            }
            .ToDictionary(static layer => layer, static _ => 0, StringComparer.OrdinalIgnoreCase);

        foreach (var polyline in Engine.Entities.OfType<ScPolyline>())
        {
            if (counts.ContainsKey(polyline.LayerName))
            {
                counts[polyline.LayerName] += 1;
            }
        }

        return counts;
    }

    /// <summary>
    /// Lists the lot labels read from the XData of the polylines on the resultant-lot layer only,
    /// for use as choices.
    /// </summary>
    private IReadOnlyList<string> ListPolylineLabels()
    {
        var cornerLabels = new List<string>();
        foreach (var polyline in Engine.Entities.OfType<ScPolyline>())
        {
            if (!polyline.LayerName.Equals(CenterLayers.ResultantLot, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var cornerLabel = ExtractEntityLabel(polyline);
            // Polylines without a recognised label, or whose label is blank after trimming, add
            // nothing.
            if (!string.IsNullOrWhiteSpace(cornerLabel))
            {
                cornerLabels.Add(cornerLabel);
            }
        }

        var choices = new List<string>();
        // Duplicates are dropped and the rest sorted, both ignoring case. Labels "12", "12" and
        // "3" give "12" then "3", because the ordinal comparison looks at characters, not numeric
        // value.
        choices.AddRange(cornerLabels
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static value => value, StringComparer.OrdinalIgnoreCase));
        return new ListReadOnlyWrapper<string>(choices);
    }

    /// <summary>
    /// Scans the entity's XData items in order and returns the text after the first lot-number
    /// prefix found, or null when no item has one.
    /// </summary>
    private static string? ExtractEntityLabel(ScEntity entity)
    {
        foreach (var line in entity.XData.Items.Select(DelegateCache.Instance.GetXDataStringValue))
        {
            // Items that map to null or blank text are skipped before the prefix test.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var trimmed = line.Trim();
            // The five prefixes are tried in the listed order against each item and the first
            // match wins, so an item is never tested against later prefixes once one matches.
            foreach (var prefix in new[]
                     {
                         CadXDataAppIds.REVISED_LOT_NO, CadXDataAppIds.CORRECTED_LOT_NO, CadXDataAppIds.SUPERSEDED_LOT_NO, CadXDataAppIds.REFORMATTED_LOT_NO, CadXDataAppIds.RESULTANT_LOT_NO
                     })
            {
                if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Separators are trimmed only at the ends of the remainder. With prefix P, the
                // item "  P: 12-A " trims to "P: 12-A", leaves ": 12-A", and returns "12-A",
                // keeping the inner hyphen. An item equal to the bare prefix returns an empty
                // string, which ListPolylineLabels drops.
                return trimmed[prefix.Length..].Trim([' ', ':', '=', '-']);
            }
        }

        return null;
    }

    /// <summary>
    /// Stores the lot description form settings. NodDocSidecarRegistry.WriteLotDescriptionSheet is
    /// both the schema value and the record name, and the request fields, including line limits and
    /// text heights, are copied as given.
    /// </summary>
    private void WriteLotDescriptionRecord(
        CadOpenDocument document,
        Models.Survey.LotDescriptionRequest request)
    {
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadXDataAppIds.TabularTdSpecTable] = CadCommandNames.LDescr,
            [CadXDataAppIds.TdDescribableMetadataTable] = Models.Survey.Schema.LotDescriptionMetadataTable,
            [CadXDataAppIds.TdDescribableHost] = Models.Survey.Schema.LotDescriptionHost,
            [CadXDataAppIds.TdDescribableSchema] = NodDocSidecarRegistry.WriteLotDescriptionSheet,
            [CadXDataAppIds.TdDescribableTableType] = Models.Survey.Schema.LotDescriptionTableType,
            [CadXDataAppIds.LotDescriptionTableRole] = Models.Survey.Schema.LotDescriptionTableRole,
            [CadXDataAppIds.TdDescribableApprovedPlanNo] = request.SurveyNumber,
            [CadXDataAppIds.LotDescriptionCaseNo] = request.CaseNumber,
            [CadXDataAppIds.LotDescriptionZone] = request.Zone,
            [CadXDataAppIds.LotDescriptionRuralCode] = request.RuralCode,
            [CadXDataAppIds.LotDescriptionBarangay] = request.Barangay,
            [CadXDataAppIds.LotDescriptionMunicipalityCity] = request.MunicipalityCity,
            [CadXDataAppIds.LotDescriptionProvince] = request.Province,
            [CadXDataAppIds.LotDescriptionDateSurveyed] = request.DateSurveyed,
            [CadXDataAppIds.TdDescribableApprovedDate] = request.DateApproved,
            [CadXDataAppIds.LotDescriptionPreparedBy] = request.PreparedBy,
            [CadXDataAppIds.LotDescriptionCheckedBy] = request.CheckedBy,
            [CadXDataAppIds.LotDescriptionCheckedByPosition] = request.CheckedByPosition,
            [CadXDataAppIds.TdDescribableApprovingSignatory] = request.ApprovedBy,
            [CadXDataAppIds.TdDescribableOfficialDesignation] = request.ApprovedByPosition,
            [CadXDataAppIds.TdDescribableProcedure] = request.Procedure,
            [CadXDataAppIds.LotDescriptionFormType] = request.FormType,
            [CadXDataAppIds.LotNumberLineLimit] = request.LotNumberLines,
            [CadXDataAppIds.LotNumberTextHeight] = request.LotNumberTextHeight,
            [CadXDataAppIds.ClaimantLineLimit] = request.ClaimantLines,
            [CadXDataAppIds.ClaimantTextHeight] = request.ClaimantTextHeight,
            [CadXDataAppIds.NodDocSavedByCommand] = CadCommandNames.LDescr,
            [CadXDataAppIds.NodDocSettingsKey] = NodDocSidecarRegistry.LotDescriptionSettings,
            [CadXDataAppIds.NodDocSavedUtc] = DateTimeOffset.UtcNow.ToString("O"),
        };

        SidecarStore.StoreValueSet(document.NodSidecarData, NodDocSidecarRegistry.WriteLotDescriptionSheet, properties, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// Stores the survey returns settings under the Returns record.
    /// </summary>
    private void WriteSurveyReturnsRecord(
        CadOpenDocument document,
        Models.Survey.SurveyReturnsRequest request)
    {
        // A blank report location is replaced by the folder ResolveOutputFolder picks from an
        // empty settings dictionary; a given location is stored with surrounding spaces trimmed.
        var reportFilesLocation = string.IsNullOrWhiteSpace(request.ReportFilesLocation)
            ? ResolveOutputFolder(document, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))
            : request.ReportFilesLocation.Trim();
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadXDataAppIds.TabularTdSpecTable] = CadCommandNames.Returns,
            [CadXDataAppIds.TdDescribableMetadataTable] = Models.Survey.Schema.SurveyReturnsMetadataTable,
            [CadXDataAppIds.TdDescribableHost] = Models.Survey.Schema.SurveyReturnsHost,
            [CadXDataAppIds.TdDescribableSchema] = Models.Survey.Schema.SurveyReturnsSchema,
            [CadXDataAppIds.TdDescribableTableType] = Models.Survey.Schema.SurveyReturnsTableType,
            [CadXDataAppIds.LotDescriptionTableRole] = Models.Survey.Schema.SurveyReturnsTableRole,
            [CadXDataAppIds.ReturnsReportFilesLocation] = reportFilesLocation,
            [CadXDataAppIds.TdDescribableProcedure] = request.ProcedureType,
            [CadXDataAppIds.ReturnsStampPage] = CadXDataAppIds.EncodedBitYes,
            [CadXDataAppIds.NodDocSavedByCommand] = CadCommandNames.Returns,
            [CadXDataAppIds.NodDocSettingsKey] = NodDocSidecarRegistry.WriteSurveyReturns,
            [CadXDataAppIds.NodDocSavedUtc] = DateTimeOffset.UtcNow.ToString("O"),
        };

        SidecarStore.StoreValueSet(document.NodSidecarData, CadCommandNames.Returns, properties, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// Stores the multi sketch plan settings under the MSketch record.
    /// </summary>
    private void WriteMultiSketchPlanRecord(
        CadOpenDocument document,
        Models.Survey.MultiSketchPlanDialogResult result)
    {
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadXDataAppIds.TabularTdSpecTable] = CadCommandNames.MSketch,
            [CadXDataAppIds.TdDescribableMetadataTable] = Models.Survey.Schema.MultiSketchMetadataTable,
            [CadXDataAppIds.TdDescribableHost] = Models.Survey.Schema.MultiSketchHost,
            [CadXDataAppIds.TdDescribableSchema] = Models.Survey.Schema.MultiSketchSchema,
            [CadXDataAppIds.TdDescribableTableType] = Models.Survey.Schema.MultiSketchTableType,
            [CadXDataAppIds.LotDescriptionTableRole] = result.Procedure.Equals(CadCommandNames.RegularProcedure, StringComparison.OrdinalIgnoreCase)
                ? Models.Survey.Schema.MultiSketchRegularTableRole
                : Models.Survey.Schema.MultiSketchPrTableRole,
            [CadXDataAppIds.MultiSketchScaleMode] = result.ScaleMode,
            [CadXDataAppIds.MultiSketchProcessMode] = result.ProcessMode.Equals(Models.Survey.Schema.MultiSketchBatchProcessMode, StringComparison.OrdinalIgnoreCase)
                ? Models.Survey.Schema.MultiSketchBatchProcessMode
                : Models.Survey.Schema.MultiSketchSingleProcessMode,
            [CadXDataAppIds.MultiSketchDatePrepared] = result.DatePrepared,
            [CadXDataAppIds.MultiSketchApprovedSurveyNo] = result.ApprovedSurveyNo,
            [CadXDataAppIds.MultiSketchFixedScale] = result.FixedScale,
            [CadXDataAppIds.MultiSketchOffsetMultiplier] = result.OffsetMultiplier,
            [CadXDataAppIds.MultiSketchAdjoiningTextCase] = result.AdjoiningTextCase,
            [CadXDataAppIds.MultiSketchBlockNo] = result.BlockNo,
            [CadXDataAppIds.MultiSketchPaperSize] = result.PaperSize,
            [CadXDataAppIds.MultiSketchProcessingMode] = result.ProcessMode,
            [CadXDataAppIds.MultiSketchLocation] = result.SketchPlanLocation,
            [CadXDataAppIds.TdDescribableProcedure] = result.Procedure,
            [CadXDataAppIds.MultiSketchCertificationStatus] = result.CertificationStatus,
            [CadXDataAppIds.MultiSketchLabelParcelNo] = result.LabelParcelNo ? CadXDataAppIds.EncodedBitYes : CadXDataAppIds.EncodedBitNone,
            [CadXDataAppIds.MultiSketchLabelArea] = result.LabelArea ? CadXDataAppIds.EncodedBitYes : CadXDataAppIds.EncodedBitNone,
            [CadXDataAppIds.MultiSketchLabelClaimant] = result.LabelClaimant ? CadXDataAppIds.EncodedBitYes : CadXDataAppIds.EncodedBitNone,
            [CadXDataAppIds.MultiSketchOpenFolderAfterProcessing] = result.OpenFolderAfterProcessing ? CadXDataAppIds.EncodedBitYes : CadXDataAppIds.EncodedBitNone,
            [CadXDataAppIds.NodDocSavedByCommand] = CadCommandNames.MSketch,
            [CadXDataAppIds.NodDocSettingsKey] = NodDocSidecarRegistry.WriteMultiSketchPlan,
            [CadXDataAppIds.NodDocSavedUtc] = DateTimeOffset.UtcNow.ToString("O"),
        };

        SidecarStore.StoreValueSet(document.NodSidecarData, CadCommandNames.MSketch, properties, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// Stores the narrative technical-description settings; as in WriteEtdRecord, signatory values
    /// are written before the record itself.
    /// </summary>
    private void WriteNarrativeDescription(
        CadOpenDocument document,
        Models.Survey.NarrativeTechnicalDescriptionRequest request)
    {
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadXDataAppIds.TabularTdSpecTable] = CadCommandNames.NarrativeManager,
            [CadXDataAppIds.TdDescribableMetadataTable] = Models.Survey.Schema.NarrativeMetaDataTable,
            [CadXDataAppIds.TdDescribableHost] = Models.Survey.Schema.DrawingModelSpace,
            [CadXDataAppIds.TdDescribableSchema] = Models.Survey.Schema.NarrativeSchema,
            [CadXDataAppIds.TdDescribableTableType] = Models.Survey.Schema.NarrativeTable,
            [CadXDataAppIds.LotDescriptionTableRole] = Models.Survey.Schema.NarrativeTableRole,
            [CadXDataAppIds.TdDescribableProcedure] = request.Procedure,
            [CadXDataAppIds.TdDescribableApprovedPlanNo] = request.ApprovedSurveyPlanNo,
            [CadXDataAppIds.TdDescribableApprovedDate] = request.ApprovedDate,
            [CadXDataAppIds.TdDescribableGeodeticEngineer] = request.GeodeticEngineerName,
            [CadXDataAppIds.TdDescribablePrcRegistrationNo] = request.PrcRegistrationNo,
            [CadXDataAppIds.TdDescribablePrcRegistrationDate] = request.PrcRegistrationDate,
            [CadXDataAppIds.TdDescribableApprovingSignatory] = request.ApprovingSignatoryName,
            [CadXDataAppIds.TdDescribableOfficialDesignation] = request.ApprovingSignatoryPosition,
            [CadXDataAppIds.NodDocSavedByCommand] = CadCommandNames.NarrativeManager,
            [CadXDataAppIds.NodDocSettingsKey] = NodDocSidecarRegistry.WriteNarrativeTechnicalDescription,
            [CadXDataAppIds.NodDocSavedUtc] = DateTimeOffset.UtcNow.ToString("O"),
        };

        SignatoryStore.WriteSidecarValues(document.NodSidecarData, properties, true, null);
        SidecarStore.StoreValueSet(document.NodSidecarData, CadCommandNames.NarrativeManager, properties, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// Stores the conformance narrative settings. The procedure is always stored as regular
    /// whatever the request holds, and UseConformance maps to the conformance yes/no constants.
    /// </summary>
    private void WriteConformanceNarrative(
        CadOpenDocument document,
        Models.Survey.NarrativeTechnicalDescriptionRequest request)
    {
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadXDataAppIds.TabularTdSpecTable] = CadCommandNames.GenerateNarrativeTdTable,
            [CadXDataAppIds.TdDescribableHost] = Models.Survey.Schema.ConformanceNarrativeHost,
            [CadXDataAppIds.TdDescribableSchema] = Models.Survey.Schema.ConformanceNarrativeSchema,
            [CadXDataAppIds.TdDescribableTableType] = Models.Survey.Schema.DefaultTabularTableType,
            [CadXDataAppIds.LotDescriptionTableRole] = Models.Survey.Schema.ConformanceNarrativeTableRole,
            [CadXDataAppIds.NarrativeTdKind] = Models.Survey.Schema.ConformanceNarrativeKind,
            [CadXDataAppIds.TdDescribableProcedure] = CadCommandNames.RegularProcedure,
            [CadXDataAppIds.TdDescribableProcessingMode] = request.ProcessingMode,
            [CadXDataAppIds.TdDescribableDisplayedBlock] = request.SelectedBlock,
            [CadXDataAppIds.TdDescribableUseConformance] = request.UseConformance ? CadXDataAppIds.ConformanceYes : CadXDataAppIds.ConformanceNo,
            [CadXDataAppIds.TdDescribableApprovedPlanNo] = request.ApprovedSurveyPlanNo,
            [CadXDataAppIds.TdDescribableApprovedDate] = request.ApprovedDate,
            [CadXDataAppIds.TdDescribableGeodeticEngineer] = request.GeodeticEngineerName,
            [CadXDataAppIds.TdDescribablePrcRegistrationNo] = request.PrcRegistrationNo,
            [CadXDataAppIds.TdDescribablePrcRegistrationDate] = request.PrcRegistrationDate,
            [CadXDataAppIds.TdDescribableApprovingSignatory] = request.ApprovingSignatoryName,
            [CadXDataAppIds.TdDescribableOfficialDesignation] = request.ApprovingSignatoryPosition,
            [CadXDataAppIds.NodDocSavedByCommand] = CadCommandNames.GenerateNarrativeTdTable,
            [CadXDataAppIds.NodDocSettingsKey] = NodDocSidecarRegistry.WriteConformanceNarrative,
            [CadXDataAppIds.NodDocSavedUtc] = DateTimeOffset.UtcNow.ToString("O"),
        };

        // Same order as the other narrative writer: signatory values first, then the record under
        // GenerateNarrativeTdTable.
        SignatoryStore.WriteSidecarValues(document.NodSidecarData, properties, true, null);
        SidecarStore.StoreValueSet(document.NodSidecarData, CadCommandNames.GenerateNarrativeTdTable, properties, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }
}
