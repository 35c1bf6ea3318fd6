/*
 * Implements an interactive CAD command that turns a closed polyline, a run of clicked corners, a
 * point inside a traced partition, or every lot-number text into a parcel polyline, then applies
 * lot information and optional corner-number labels to it. The host calls Start, then routes
 * clicks, typed text, cursor moves, drawing and cancel to the Handle methods, Draw and Cancel, and
 * reads IsComplete, InputMode and the snap properties to decide how the next input is handled. The
 * method string in startOptions picks the flow. Successful flows end in TryCreateLotLabels and
 * then Finish, which restores any overridden snap settings and fires onComplete once.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using ParcelImport;
using Platform;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Services.Parcel;
using GalriNor.App.CAD.Entities;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Undo;

namespace GalriNor.App.CAD.Commands
{
    /// <summary>
    /// State machine for one run of the command. The chosen parcel, the anchor point selectedPoint,
    /// the clicked corners and the three typed label values are shared by all handlers, and the
    /// mode properties below are recomputed from startOptions and parcel on every call rather than
    /// stored.
    /// </summary>
    public sealed class ParcelDefinitionCommand : ICadCommand, IObjectPickCommand, IUsesPointInputSnapCommand, ISnapPointProvider
    {
        private readonly CadDrawing engine;
        private readonly CommandHistory commandLine;
        private readonly LotInfoBuilder parcelLabelService = new LotInfoBuilder();
        private readonly CadNodSidecarData? nodSidecar;
        private readonly bool replaceFirstRequest;
        private readonly LotInfoCommandOptions? startOptions;
        private readonly Action? onComplete;
        private readonly bool writeStartProgress;
        private readonly PartitionTracer partitionTraceService = new PartitionTracer();
        private readonly LabelGenerator cornerLabelService = new LabelGenerator();
        /// <summary>
        /// Corners clicked in pick-all-corners mode, in click order. The list is used for drawing,
        /// as the snap reference, and as the vertex source when the parcel is built.
        /// </summary>
        private readonly List<ScPoint> cornerPoints = new List<ScPoint>();
        /// <summary>
        /// Copy of the user's object-snap settings taken before this command forced its own
        /// settings. RestoreParcelAutoSnap puts it back and clears it, so it is non-null only while
        /// the override is active.
        /// </summary>
        private OsnapSettings? suppressedSnapSettings;
        private ScPoint? cursorPreview;
        private bool parcelAutoSnapSuppressed;
        private ScPolyline? parcel;
        /// <summary>
        /// World point that anchors the label placement. It is the pick point, the first clicked
        /// corner, the internal point or the text insertion point, depending on the flow.
        /// </summary>
        private ScPoint selectedPoint;
        /// <summary>
        /// Set once the start vertex of the parcel has been fixed. Together with parcel it switches
        /// the command from object picking to the corner-one pick and then to text entry.
        /// </summary>
        private bool parcelSelectionSeeded;
        /// <summary>
        /// Placeholder with empty fields, so DefaultLabelValue and the prompts work before a parcel
        /// is read. TryReadLotInfo overwrites it through its out argument when a parcel is picked.
        /// </summary>
        private LotInfoEntity sourceLotInfo = new LotInfoEntity(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, 0, 0, string.Empty, 0d);
        /// <summary>
        /// Typed label values: slot 0 is the lot, slot 1 the claimant and slot 2 the block number,
        /// matching DefaultLabelValue. pickCornerOneIndex is the next slot to fill.
        /// </summary>
        private readonly string[] pickedCornerOneValues = new string[3];
        private int pickCornerOneIndex;
        private bool isComplete;
        /// <summary>
        /// Guards onComplete so it runs at most once, even if Finish is reached twice, for example
        /// by Cancel after completion.
        /// </summary>
        private bool startProgressWritten;

        public ParcelDefinitionCommand(
            CadDrawing engine,
            CommandHistory commandLine,
            bool replaceFirstRequest,
            CadNodSidecarData? nodSidecar = null,
            LotInfoCommandOptions? startOptions = null,
            Action? onComplete = null,
            bool writeStartProgress = true)
        {
            this.engine = engine;
            this.commandLine = commandLine;
            this.replaceFirstRequest = replaceFirstRequest;
            this.nodSidecar = nodSidecar;
            this.startOptions = startOptions;
            this.onComplete = onComplete;
            this.writeStartProgress = writeStartProgress;
        }

        /// <summary>
        /// The display name depends only on replaceFirstRequest and is fixed for the life of the
        /// command.
        /// </summary>
        public string Name => replaceFirstRequest ? StringTable.dAY() : StringTable.awD();

        public CadToolKind Tool => CadToolKind.Text;

        public bool IsComplete
        {
            get => isComplete;
            private set => isComplete = value;
        }

        /// <summary>
        /// True only in the plain select flow before a parcel is chosen. The corner, internal and
        /// auto-define modes never pick an existing object.
        /// </summary>
        public bool IsPickingObject => parcel == null && !IsPickAllCornersMode && !IsPickInternalMode && !IsAutoDefineMode;

        /// <summary>
        /// In corner mode, text is accepted only after at least one corner exists, so finish and
        /// undo words typed before the first click are left to the host. In the other flows, text
        /// is accepted only after a parcel is chosen and any pending corner-one pick has been made.
        /// </summary>
        public bool AcceptsRawTextInput
        {
            get
            {
                if (IsPickAllCornersMode)
                {
                    return cornerPoints.Count > 0;
                }

                return parcel != null && !NeedsCornerOnePick;
            }
        }

        /// <summary>
        /// Trim mode is reported only in the label-entry stage, once a parcel exists and its start
        /// vertex is fixed. Every clicking stage reports Draw.
        /// </summary>
        public CadToolMode InputMode
        {
            get
            {
                if (IsPickAllCornersMode || IsPickInternalMode)
                {
                    return CadToolMode.Draw;
                }

                return parcel != null && !NeedsCornerOnePick ? CadToolMode.Trim : CadToolMode.Draw;
            }
        }

        /// <summary>
        /// Point snapping is on only while real coordinates are being clicked: the corners in
        /// corner mode or the start vertex of a chosen parcel.
        /// </summary>
        public bool UsesPointInputSnap => IsPickAllCornersMode || NeedsCornerOnePick;

        public bool AllowObjectSnap => UsesPointInputSnap;

        /// <summary>
        /// The last clicked corner, so snapping can work relative to the previous vertex. It is
        /// null before the first click and outside corner mode, because cornerPoints stays empty
        /// there.
        /// </summary>
        public ScPoint? SnapReferencePoint => cornerPoints.Count > 0 ? cornerPoints[cornerPoints.Count - 1] : null;

        /// <summary>
        /// The corner-one pick is pending after a parcel is chosen but before its start vertex is
        /// fixed, and only for methods that need it.
        /// </summary>
        private bool NeedsCornerOnePick => parcel != null && !parcelSelectionSeeded && MethodRequiresCornerOnePick;

        /// <summary>
        /// A null startOptions counts as requiring the pick. That is the interactive flow with
        /// three typed values.
        /// </summary>
        private bool MethodRequiresCornerOnePick => startOptions == null || startOptions.Method.Equals(StringTable.aps(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Both this and IsPickInternalMode turn off once parcel is assigned, so later calls fall
        /// through to the label stages. IsAutoDefineMode does not check parcel.
        /// </summary>
        private bool IsPickAllCornersMode => startOptions?.Method.Equals(StringTable.apu(), StringComparison.OrdinalIgnoreCase) == true &&
                                             parcel == null;

        private bool IsPickInternalMode => startOptions?.Method.Equals(StringTable.apt(), StringComparison.OrdinalIgnoreCase) == true &&
                                           parcel == null;

        private bool IsAutoDefineMode => startOptions?.Method.Equals(StringTable.apv(), StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Start must be called first. Auto-define runs its whole batch and completes here without
        /// waiting for input, while the other modes only record their prompts and wait.
        /// </summary>
        public void Start()
        {
            if (writeStartProgress)
            {
                commandLine.Record(StringTable.cvx() + Name);
            }

            if (IsAutoDefineMode)
            {
                AutoDefineVisibleParcels();
                Finish();
                return;
            }

            // Corner mode forces endpoint, intersection and node snapping on for the whole
            // clicking session. Finish undoes this.
            if (IsPickAllCornersMode)
            {
                SuppressParcelAutoSnap();
                commandLine.Record(StringTable.eqa());
                commandLine.Record(StringTable.eqB());
                commandLine.Record(StringTable.eqb());
                return;
            }

            if (IsPickInternalMode)
            {
                commandLine.Record(StringTable.eqC());
                return;
            }

            commandLine.Record(StringTable.eqc());
        }

        /// <summary>
        /// Returns true when the text was used. Returning false leaves the text to the host, which
        /// happens before a parcel exists, while the corner-one point is still pending, or for
        /// unrecognised words in corner mode.
        /// </summary>
        public bool HandleTextInput(string text)
        {
            if (IsPickAllCornersMode)
            {
                string rawNumberTrim = text.Trim();
                // Blank input or any of four finish words ends corner collection.
                // FinishPickedAllCorners still rejects fewer than three corners.
                if (string.IsNullOrWhiteSpace(rawNumberTrim) ||
                    rawNumberTrim.Equals(StringTable.aZk(), StringComparison.OrdinalIgnoreCase) ||
                    rawNumberTrim.Equals(StringTable.aTB(), StringComparison.OrdinalIgnoreCase) ||
                    rawNumberTrim.Equals(StringTable.aZn(), StringComparison.OrdinalIgnoreCase) ||
                    rawNumberTrim.Equals(StringTable.eQm(), StringComparison.OrdinalIgnoreCase))
                {
                    FinishPickedAllCorners();
                    return true;
                }

                // Either of two undo words removes only the last corner. On an empty list nothing
                // is removed, but the prompt for the next corner number is recorded again. For
                // example, with three corners, undo leaves two and asks for corner 3.
                if (rawNumberTrim.Equals(StringTable.BBR(), StringComparison.OrdinalIgnoreCase) ||
                    rawNumberTrim.Equals(StringTable.aQT(), StringComparison.OrdinalIgnoreCase))
                {
                    if (cornerPoints.Count > 0)
                    {
                        cornerPoints.RemoveAt(cornerPoints.Count - 1);
                        commandLine.Record(StringTable.eqD());
                    }
                    commandLine.Record(StringTable.eqd() + (cornerPoints.Count + 1) + StringTable.Bbe());
                    return true;
                }

                return false;
            }

            // From here on the text is one of the three label values, so a parcel and a fixed
            // start vertex are both required.
            if (parcel == null)
            {
                return false;
            }

            if (NeedsCornerOnePick)
            {
                return false;
            }

            // Blank input keeps the default for the current slot, which comes from the parcel's
            // existing lot info or a fallback string. With slot 1 blank and no existing claimant,
            // StringTable.BBk() is stored.
            pickedCornerOneValues[pickCornerOneIndex] = string.IsNullOrWhiteSpace(text) ? DefaultLabelValue(pickCornerOneIndex) : text.Trim();
            pickCornerOneIndex++;
            // WritePickCornerOnePrompt may itself finish the command when it reaches slot 2 on a
            // parcel whose layer does not match StringTable.jF(). In that case this call returns
            // true with the command already complete.
            if (pickCornerOneIndex < pickedCornerOneValues.Length)
            {
                WritePickCornerOnePrompt();
                return true;
            }

            // All three slots are filled. The first argument is chosen by the layer of the source
            // lot info, the layer name of that info is passed on, and the method is forced to the
            // corner-one method.
            LotInfoCommandOptions pickedOptions = new LotInfoCommandOptions(
                sourceLotInfo.LayerName.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase)
                    ? StringTable.WI()
                    : StringTable.Wg(),
                sourceLotInfo.LayerName,
                StringTable.aps(),
                pickedCornerOneValues[0],
                pickedCornerOneValues[1],
                false,
                true,
                pickedCornerOneValues[2]);
            TryCreateLotLabels(pickedOptions);
            Finish();
            return true;
        }

        /// <summary>
        /// Clicks are routed by stage, in this order: collect a corner, trace from an internal
        /// point, fix the start vertex of a chosen parcel, or choose a parcel.
        /// </summary>
        public void HandlePointInput(ScPoint point)
        {
            if (IsPickAllCornersMode)
            {
                // Any stored preview is cleared so Draw does not show a rubber-band segment from
                // the new corner until the cursor moves again.
                cornerPoints.Add(point);
                cursorPreview = null;
                commandLine.Record(StringTable.bOf() + cornerPoints.Count + StringTable.eQq() + point.PreciseX.ToString() + StringTable.bxs() + point.PreciseY.ToString());
                commandLine.Record(StringTable.eqd() + (cornerPoints.Count + 1) + StringTable.Bbe());
                return;
            }

            if (IsPickInternalMode)
            {
                CreateParcelFromInternalPoint(point);
                return;
            }

            // This second click fixes which vertex the parcel starts from. The vertex nearest the
            // click becomes vertex 0.
            if (NeedsCornerOnePick)
            {
                selectedPoint = point;
                parcelSelectionSeeded = true;
                // With options and without replaceFirstRequest, a reordered copy is added on the
                // options' layer and the picked polyline is left unchanged. Otherwise the picked
                // polyline's own vertices are reordered in place.
                if (startOptions != null && !replaceFirstRequest)
                {
                    MakeParcelClosed(point, startOptions.ParcelClass);
                }
                else
                {
                    RotateParcelToPoint(point);
                }

                // With options, labels are applied at once. Without them, the command moves on to
                // typed entry of the three values, starting at slot 0.
                if (startOptions != null)
                {
                    TryCreateLotLabels(startOptions, previewDraft: false);
                    Finish();
                    return;
                }

                pickCornerOneIndex = 0;
                WritePickCornerOnePrompt();
                return;
            }

            // This is the first click of the select flow. On a miss the command stays in the
            // picking stage and waits for another click.
            ScPolyline? selectedParcel = SelectParcelAt(point);
            if (selectedParcel == null)
            {
                commandLine.Record(StringTable.eqE());
                return;
            }

            parcel = selectedParcel;
            selectedPoint = point;
            // The parcel's existing lot info seeds the defaults for the typed values.
            LotInfoBuilder.TryReadLotInfo(selectedParcel, out sourceLotInfo);
            if (startOptions != null)
            {
                // The corner-one method needs a second click, so labels are deferred. Other
                // methods label and finish on this one click.
                if (MethodRequiresCornerOnePick)
                {
                    commandLine.Record(StringTable.eqC());
                    return;
                }
                TryCreateLotLabels(startOptions);
                Finish();
                return;
            }
            pickCornerOneIndex = 0;
            // In replace mode the current lot, claimant and block values are recorded before the
            // prompt. Blank values are shown with the fallback string.
            if (replaceFirstRequest)
            {
                commandLine.Record(StringTable.eqe() + FormatValue(sourceLotInfo.LotNumber) + StringTable.eqF() + FormatValue(sourceLotInfo.Claimant) + StringTable.eqf() + FormatValue(sourceLotInfo.BlockNumber) + StringTable.aRH());
            }
            commandLine.Record(StringTable.eqG());
        }

        /// <summary>
        /// The preview is tracked only after the first corner, since Draw has nothing to connect it
        /// to before then.
        /// </summary>
        public void HandlePointMove(ScPoint point)
        {
            if (IsPickAllCornersMode && cornerPoints.Count > 0)
            {
                cursorPreview = point;
            }
        }

        /// <summary>
        /// Draws only the transient outline in corner mode: an open chain through the clicked
        /// corners, plus a fainter segment to the cursor. The closing edge is not drawn.
        /// </summary>
        public void Draw(SKCanvas canvas, ViewTransform viewport, bool selected)
        {
            if (!IsPickAllCornersMode || cornerPoints.Count == 0)
            {
                return;
            }

            using SKPaint paint = engine.CreateCurrentPaint(selected);
            // Sets a minimum stroke of 1.25 so thin current-layer line weights stay visible.
            paint.StrokeWidth = MathF.Max(paint.StrokeWidth, 1.25f);
            for (int i = 0; i < cornerPoints.Count - 1; i++)
            {
                canvas.DrawLine(viewport.WorldToScreen(cornerPoints[i]), viewport.WorldToScreen(cornerPoints[i + 1]), paint);
            }

            // The preview is skipped when the cursor is within 0.01 world units of the last
            // corner, to avoid drawing a zero-length segment. Alpha 180 makes it lighter than the
            // committed edges.
            if (cursorPreview is ScPoint preview && ScPoint.PreciseDistance(cornerPoints[cornerPoints.Count - 1], preview) > 0.01f)
            {
                using SKPaint previewPaint = engine.CreateCurrentPaint(selected);
                previewPaint.StrokeWidth = MathF.Max(previewPaint.StrokeWidth, 1.25f);
                previewPaint.Color = previewPaint.Color.WithAlpha(180);
                canvas.DrawLine(viewport.WorldToScreen(cornerPoints[cornerPoints.Count - 1]), viewport.WorldToScreen(preview), previewPaint);
            }
        }

        /// <summary>
        /// Clears the collected corners but keeps any parcel, layer or label already added. Finish
        /// restores snap settings and fires onComplete.
        /// </summary>
        public void Cancel()
        {
            cornerPoints.Clear();
            cursorPreview = null;
            Finish();
        }

        /// <summary>
        /// Chooses a parcel for a click. Without options, the defaults are a complex procedure and
        /// the corner-one method.
        /// </summary>
        private ScPolyline? SelectParcelAt(ScPoint point)
        {
            bool complexProcedure = startOptions?.IsComplexProcedure ?? true;
            string explicitClass = startOptions?.ParcelClass ?? string.Empty;
            string method = startOptions?.Method ?? StringTable.aps();
            // The plain corner-one flow accepts any closed polyline with three or more vertices
            // under the cursor, on any layer.
            if (method.Equals(StringTable.aps(), StringComparison.OrdinalIgnoreCase) && !replaceFirstRequest)
            {
                return engine.HitTestEntities(point, engine.PickToleranceScreenPixels)
                    .OfType<ScPolyline>()
                    .FirstOrDefault(entity => entity.IsClosed && entity.Vertices.Count >= 3);
            }

            // The other flows restrict candidates to closed polylines on parcel layers known to
            // LotInfoBuilder, and, when a class is given, to that layer only. The query is
            // deferred, so it is evaluated again for each later use.
            IEnumerable<ScPolyline> candidates = engine.Entities
                .OfType<ScPolyline>()
                .Where(entity => entity.IsClosed
                    && parcelLabelService.HasLayerName(entity.LayerName, complexProcedure))
                .Where(entity => string.IsNullOrWhiteSpace(explicitClass)
                    || entity.LayerName.Equals(explicitClass, StringComparison.OrdinalIgnoreCase));

            // The internal-point method uses containment, so the click need not be near an edge.
            // The first matching polyline in entity order wins.
            if (method.Equals(StringTable.apt(), StringComparison.OrdinalIgnoreCase))
            {
                return candidates.FirstOrDefault(entity => LotInfoBuilder.PolygonContainsPoint(entity, point));
            }

            // Other methods hit-test near the cursor and take the first hit that is also a
            // candidate.
            return engine.HitTestEntities(point, engine.PickToleranceScreenPixels)
                .OfType<ScPolyline>()
                .FirstOrDefault(entity => candidates.Contains(entity));
        }

        /// <summary>
        /// Applies lot info to the current parcel at selectedPoint, then optionally adds
        /// corner-number labels. When previewDraft is true, labels are added without separate undo
        /// records so a surrounding snapshot can own them.
        /// </summary>
        private void TryCreateLotLabels(LotInfoCommandOptions options, bool previewDraft = false)
        {
            if (parcel == null)
            {
                commandLine.Record(StringTable.eqg());
                return;
            }

            LotInfoApplyResult result = parcelLabelService.ApplyLotInfo(
                engine,
                nodSidecar,
                parcel,
                options,
                selectedPoint);
            commandLine.Record(result.Message);
            // On failure only the service message is recorded and no corner labels are added.
            if (!result.Succeeded || result.LotInfo == null)
            {
                return;
            }

            LotInfoEntity created = result.LotInfo;
            commandLine.Record(StringTable.eqH() + created.PriorityNumber + StringTable.eqh() + created.ObjectCount + StringTable.eqI() + created.LotNumber + StringTable.eqi() + created.Claimant + StringTable.Y() + FormatBlock(created) + StringTable.aRH());

            // Corner labels go on the parcel's own layer. Text height comes from the plot scale
            // read from the sidecar.
            if (options.AddCornerNumberLabel)
            {
                LabelCornerNosOptions cornerOptions = new LabelCornerNosOptions(
                    parcel.LayerName,
                    options.PlaceOutside,
                    true);
                float cornerTextHeight = PlotScaleSettings.FromSidecar(nodSidecar).CornerNumberTextHeight;
                int createdCorners;
                // The draft path builds the labels, adds them directly and resets the selection
                // against the updated entity list. The normal path lets the label service add them
                // itself.
                if (previewDraft)
                {
                    List<ScEntity> newLabels = cornerLabelService.BuildCornerNumberLabels(
                        engine,
                        new SingleItemList<ScPolyline>(parcel),
                        cornerOptions,
                        cornerTextHeight);
                    foreach (ScEntity entity in newLabels)
                    {
                        engine.AddEntityInternal(entity);
                    }
                    engine.Selection.ResetSelection(engine.Entities);
                    createdCorners = newLabels.Count;
                }
                else
                {
                    createdCorners = cornerLabelService.AddCornerNumberLabels(
                        engine,
                        new SingleItemList<ScPolyline>(parcel),
                        cornerOptions,
                        cornerTextHeight);
                }
                commandLine.Record(createdCorners + StringTable.eqJ());
            }
        }

        /// <summary>
        /// Turns the clicked corners into a parcel. It requires options and at least three corners,
        /// and finishes the command whether or not it succeeds.
        /// </summary>
        private void FinishPickedAllCorners()
        {
            if (startOptions == null)
            {
                commandLine.Record(StringTable.eqj());
                Finish();
                return;
            }

            if (cornerPoints.Count < 3)
            {
                commandLine.Record(StringTable.eqK());
                Finish();
                return;
            }

            // An explicit parcel class, trimmed, is used as the layer. If none is given, the
            // current drawing layer is used.
            string sketchLayer = string.IsNullOrWhiteSpace(startOptions.ParcelClass)
                ? engine.CurrentLayerName
                : startOptions.ParcelClass.Trim();
            EnsureLayer(sketchLayer);
            parcel = new ScPolyline(
                LotInfoBuilder.NormalizeVertices(cornerPoints),
                sketchLayer,
                StringTable.bHx(),
                StringTable.bHv(),
                -1f,
                true);
            // The first clicked corner anchors the labels and counts as the start vertex, so no
            // corner-one pick follows.
            selectedPoint = cornerPoints[0];
            parcelSelectionSeeded = true;
            engine.AddEntityWithUndo(parcel);
            commandLine.Record(StringTable.eqk());
            TryCreateLotLabels(startOptions, previewDraft: false);
            Finish();
        }

        /// <summary>
        /// Traces the enclosed region around a click and turns it into a parcel. It fills blank lot
        /// and claimant values from texts found inside the region, and ends the command on every
        /// path.
        /// </summary>
        private void CreateParcelFromInternalPoint(ScPoint point)
        {
            if (startOptions == null)
            {
                commandLine.Record(StringTable.eqj());
                Finish();
                return;
            }

            PartitionTraceResult result = partitionTraceService.TracePartitionAt(engine, point, true);
            if (!result.Success || result.Boundary.Count < 3)
            {
                commandLine.Record(StringTable.eqL());
                Finish();
                return;
            }

            // Options are a record, so the `with` copies below leave startOptions unchanged.
            LotInfoCommandOptions options = startOptions;
            if (string.IsNullOrWhiteSpace(options.LotNumber))
            {
                string? discoveredLotNumber = FindNearbyLotNumber(result.Boundary);
                if (discoveredLotNumber != null)
                {
                    options = options with { LotNumber = discoveredLotNumber };
                    commandLine.Record(StringTable.eql() + discoveredLotNumber + StringTable.blZ());
                }
            }

            if (string.IsNullOrWhiteSpace(options.Claimant))
            {
                string? discoveredClaimed = FindNearbyClaimant(result.Boundary);
                if (discoveredClaimed != null)
                {
                    options = options with { Claimant = discoveredClaimed };
                    commandLine.Record(StringTable.eqM() + discoveredClaimed + StringTable.blZ());
                }
            }

            string parcelClass = ResolveParcelClass(options);
            EnsureLayer(parcelClass);

            // The snapshot is pushed before the parcel and labels are added with
            // AddEntityInternal, and captured after. That bundles this whole change into one undo
            // entry, instead of the separate per-entity undo used by the other flows.
            EntitySnapshotAction snapshot = new EntitySnapshotAction(StringTable.eqm(), engine, nodSidecar);
            engine.PushUndo(snapshot);
            parcel = new ScPolyline(
                LotInfoBuilder.NormalizeVertices(result.Boundary),
                parcelClass,
                StringTable.bHx(),
                StringTable.bHv(),
                -1f,
                true);
            selectedPoint = point;
            parcelSelectionSeeded = true;
            engine.AddEntityInternal(parcel);

            commandLine.Record(StringTable.eqk());
            TryCreateLotLabels(options, previewDraft: true);
            snapshot.Capture(engine);
            Finish();
        }

        /// <summary>
        /// Returns the first text on the lot-number layer whose insertion point lies inside the
        /// boundary, with the StringTable.cio() pattern removed case-insensitively and the result
        /// trimmed. Returns null when no text matches.
        /// </summary>
        private string? FindNearbyLotNumber(IReadOnlyList<ScPoint> boundary)
        {
            ScText? match = FindNearbyText(StringTable.Wz(), boundary);
            if (match != null)
            {
                return Regex.Replace(match.TextString, StringTable.cio(), string.Empty, RegexOptions.IgnoreCase).Trim();
            }

            return null;
        }

        private string? FindNearbyClaimant(IReadOnlyList<ScPoint> boundary)
        {
            ScText? match = FindNearbyText(StringTable.jC(), boundary);
            return match?.TextString.Trim();
        }

        /// <summary>
        /// Only the insertion point is tested, so a text that starts inside the boundary but runs
        /// over its edge still matches. The first match in entity order wins.
        /// </summary>
        private ScText? FindNearbyText(string layerName, IReadOnlyList<ScPoint> boundary)
        {
            return engine.Entities.OfType<ScText>()
                .FirstOrDefault(entity => entity.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase) &&
                                          Intersections.IsPointInPolygon(entity.InsertionPoint, boundary));
        }

        /// <summary>
        /// Mutates the chosen polyline in place, so it becomes part of the drawing change without a
        /// new entity. Polylines with fewer than three vertices are left as they are.
        /// </summary>
        private void RotateParcelToPoint(ScPoint point)
        {
            if (parcel == null || parcel.Vertices.Count < 3)
            {
                return;
            }

            parcel.SetVertices(RotateToNearestVertex(parcel.Vertices, point));
            engine.MarkDirty();
        }

        /// <summary>
        /// Adds a new polyline with the reordered vertices on the target layer and makes it the
        /// current parcel. The originally picked polyline stays in the drawing and is not modified
        /// here.
        /// </summary>
        private void MakeParcelClosed(ScPoint point, string parcelClass)
        {
            if (parcel == null || parcel.Vertices.Count < 3)
            {
                return;
            }

            string targetLayer = string.IsNullOrWhiteSpace(parcelClass) ? parcel.LayerName : parcelClass.Trim();
            ScPolyline sketch = new ScPolyline(
                LotInfoBuilder.NormalizeVertices(RotateToNearestVertex(parcel.Vertices, point)),
                targetLayer,
                StringTable.bHx(),
                StringTable.bHv(),
                -1f,
                true);
            EnsureLayer(targetLayer);
            engine.AddEntityWithUndo(sketch);
            parcel = sketch;
            commandLine.Record(StringTable.eqk());
            engine.MarkDirty();
        }

        /// <summary>
        /// Batch mode: for each text on the lot-number layer anywhere in the drawing, a partition
        /// is traced from its insertion point and a parcel is created on the StringTable.jF()
        /// layer, labelled with that text's number.
        /// </summary>
        private void AutoDefineVisibleParcels()
        {
            if (startOptions == null)
            {
                commandLine.Record(StringTable.eqj());
                return;
            }

            List<ScText> sources = engine.Entities.OfType<ScText>()
                .Where(entity => entity.LayerName.Equals(StringTable.Wz(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (sources.Count == 0)
            {
                commandLine.Record(StringTable.eqN());
                return;
            }

            int defined = 0;
            int failed = 0;
            // Each success reassigns parcel, so after the loop it holds the last parcel created.
            // TryCreateLotLabels always works on the one just added.
            foreach (ScText source in sources)
            {
                string lotNumber = Regex.Replace(source.TextString, StringTable.cio(), string.Empty, RegexOptions.IgnoreCase).Trim();
                PartitionTraceResult result = partitionTraceService.TracePartitionAt(engine, source.InsertionPoint, true);
                if (!result.Success || result.Boundary.Count < 3)
                {
                    // A failed trace keeps the text's layer, line type and line weight but
                    // replaces its remaining property with StringTable.bhe(), so failures can be
                    // found later. The batch then continues.
                    source.SetProperties(source.LayerName, StringTable.bhe(), source.LineTypeName, source.LineWeight);
                    failed++;
                    commandLine.Record(StringTable.eqn() + source.TextString + StringTable.eqO() + source.InsertionPoint + StringTable.aRH());
                    continue;
                }

                // Copies the caller's options but forces the class, the lot number taken from the
                // text, and the auto method.
                LotInfoCommandOptions options = startOptions with
                {
                    ParcelClass = StringTable.jF(),
                    LotNumber = lotNumber,
                    Method = StringTable.apv()
                };

                EnsureLayer(StringTable.jF());
                parcel = new ScPolyline(
                    LotInfoBuilder.NormalizeVertices(result.Boundary),
                    StringTable.jF(),
                    StringTable.bHx(),
                    StringTable.bHv(),
                    -1f,
                    true);
                selectedPoint = source.InsertionPoint;
                parcelSelectionSeeded = true;
                engine.AddEntityWithUndo(parcel);
                commandLine.Record(StringTable.eqk());
                TryCreateLotLabels(options, previewDraft: false);
                defined++;
            }

            // Records the success and failure counts. A text whose labelling step fails after
            // tracing still counts as defined.
            commandLine.Record(StringTable.eqo() + defined + StringTable.eqP() + failed);
        }

        /// <summary>
        /// Returns the vertices starting at the one nearest the point, ordered so the result has a
        /// negative signed area. Already negative input keeps its order, and any other input is
        /// walked backwards. Example with four vertices and nearest index 2: forward gives 2,3,0,1
        /// and backward gives 2,1,0,3.
        /// </summary>
        private static IReadOnlyList<ScPoint> RotateToNearestVertex(IReadOnlyList<ScPoint> vertices, ScPoint point)
        {
            // Uses strict less-than, so on ties the lowest index wins. An empty list returns an
            // empty list.
            int nearestIndex = 0;
            double nearestDistance = double.MaxValue;
            for (int i = 0; i < vertices.Count; i++)
            {
                double distance = ScPoint.PreciseDistance(vertices[i], point);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestIndex = i;
                }
            }

            List<ScPoint> rotated = new List<ScPoint>();
            bool preserveWinding = LotInfoBuilder.PolygonSignedArea(vertices) < 0;
            for (int offset = 0; offset < vertices.Count; offset++)
            {
                // Adding vertices.Count before the modulo keeps the backward index non-negative.
                // For example, (0 - 1 + 4) % 4 gives 3.
                int index = preserveWinding
                    ? (nearestIndex + offset) % vertices.Count
                    : (nearestIndex - offset + vertices.Count) % vertices.Count;
                rotated.Add(vertices[index]);
            }

            return rotated;
        }

        /// <summary>
        /// Falls back to the StringTable.jG() layer when the options carry no class.
        /// </summary>
        private static string ResolveParcelClass(LotInfoCommandOptions options)
        {
            return string.IsNullOrWhiteSpace(options.ParcelClass)
                ? StringTable.jG()
                : options.ParcelClass.Trim();
        }

        /// <summary>
        /// Records the prompt for the current slot along with its default. Slot 2, the block
        /// number, is asked only on the StringTable.jF() layer. For other layers it is skipped and
        /// the labels are applied at once with StringTable.Bqh() as the last option.
        /// </summary>
        private void WritePickCornerOnePrompt()
        {
            string editPrompt;
            switch (pickCornerOneIndex)
            {
                case 0:
                    editPrompt = StringTable.eqp() + DefaultLabelValue(0) + StringTable.edo();
                    break;
                case 1:
                    editPrompt = StringTable.eqQ() + DefaultLabelValue(1) + StringTable.edo();
                    break;
                case 2:
                    editPrompt = parcel != null && parcel.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase)
                        ? StringTable.eqq() + DefaultLabelValue(2) + StringTable.edo()
                        : string.Empty;
                    break;
                default:
                    editPrompt = string.Empty;
                    break;
            }

            // Empties slot 2 and moves the index past it, so no later text input reaches this
            // slot. The command then completes inside this prompt call.
            if (pickCornerOneIndex == 2 && parcel != null && !parcel.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase))
            {
                pickedCornerOneValues[2] = string.Empty;
                pickCornerOneIndex++;
                TryCreateLotLabels(
                    new LotInfoCommandOptions(
                        sourceLotInfo.LayerName.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase)
                            ? StringTable.WI()
                            : StringTable.Wg(),
                        parcel.LayerName,
                        StringTable.aps(),
                        pickedCornerOneValues[0],
                        pickedCornerOneValues[1],
                        false,
                        true,
                        StringTable.Bqh()));
                Finish();
                return;
            }

            commandLine.Record(editPrompt);
        }

        /// <summary>
        /// Default for a typed slot. Blank lot and claimant values get fallback strings, while a
        /// blank block number stays blank.
        /// </summary>
        private string DefaultLabelValue(int index)
        {
            string picked;
            switch (index)
            {
                case 0: // Lot
                    picked = string.IsNullOrWhiteSpace(sourceLotInfo.LotNumber) ? StringTable.BBs() : sourceLotInfo.LotNumber;
                    break;
                case 1: // Claimant
                    picked = string.IsNullOrWhiteSpace(sourceLotInfo.Claimant) ? StringTable.BBk() : sourceLotInfo.Claimant;
                    break;
                case 2: // BlockNumber
                    picked = sourceLotInfo.BlockNumber;
                    break;
                default:
                    picked = string.Empty;
                    break;
            }
            return picked;
        }

        /// <summary>
        /// Used only for display. Blank values become the fallback string and others are trimmed.
        /// </summary>
        private static string FormatValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? StringTable.BBk() : value.Trim();
        }

        /// <summary>
        /// Returns an empty string when there is no block number, so the summary line leaves out
        /// that segment completely.
        /// </summary>
        private static string FormatBlock(LotInfoEntity data)
        {
            return string.IsNullOrWhiteSpace(data.BlockNumber)
                ? string.Empty
                : StringTable.eqs() + data.BlockNumber + StringTable.Y();
        }

        /// <summary>
        /// Safe to call more than once. Snap restore and the completion flag are repeated, but
        /// onComplete runs only on the first call.
        /// </summary>
        private void Finish()
        {
            RestoreParcelAutoSnap();
            IsComplete = true;
            if (startProgressWritten)
            {
                return;
            }

            startProgressWritten = true;
            onComplete?.Invoke();
        }

        /// <summary>
        /// Idempotent through parcelAutoSnapSuppressed, so a second call does not overwrite the
        /// saved original with the temporary settings.
        /// </summary>
        private void SuppressParcelAutoSnap()
        {
            if (parcelAutoSnapSuppressed)
            {
                return;
            }

            // A copy is stored, not the engine's own object, so applying the temporary settings
            // cannot change the saved ones.
            suppressedSnapSettings = CloneSnapSettings(engine.OsnapSettings);
            commandLine.Record(StringTable.eqR());

            // Only four snap kinds are forced on. Midpoint, center and the other flags, and the
            // tolerance, keep the user's values.
            OsnapSettings temporarySettings = CloneSnapSettings(suppressedSnapSettings);
            temporarySettings.Enabled = true;
            temporarySettings.Endpoint = true;
            temporarySettings.Intersection = true;
            temporarySettings.Node = true;
            engine.ApplyOsnapSettings(temporarySettings, false);
            parcelAutoSnapSuppressed = true;
            commandLine.Record(StringTable.eqr());
        }

        /// <summary>
        /// Does nothing unless a suppression is active. Otherwise it reapplies the saved settings
        /// and clears the saved state.
        /// </summary>
        private void RestoreParcelAutoSnap()
        {
            if (!parcelAutoSnapSuppressed || suppressedSnapSettings == null)
            {
                return;
            }

            engine.ApplyOsnapSettings(suppressedSnapSettings, false);
            parcelAutoSnapSuppressed = false;
            suppressedSnapSettings = null;
            commandLine.Record(StringTable.eqS());
        }

        /// <summary>
        /// Field-by-field copy of the snap flags and the pixel tolerance, so the saved and applied
        /// settings never share an instance.
        /// </summary>
        private static OsnapSettings CloneSnapSettings(OsnapSettings settings)
        {
            return new OsnapSettings
            {
                Enabled = settings.Enabled,
                Endpoint = settings.Endpoint,
                Midpoint = settings.Midpoint,
                Center = settings.Center,
                Intersection = settings.Intersection,
                Perpendicular = settings.Perpendicular,
                Node = settings.Node,
                Insertion = settings.Insertion,
                Nearest = settings.Nearest,
                SnapToleranceScreenPixels = settings.SnapToleranceScreenPixels
            };
        }

        /// <summary>
        /// Layers known to LayerStandards are resolved through it. Any other name gets a new
        /// CadLayer with a guessed color, passed to engine.Layers.A.
        /// </summary>
        private void EnsureLayer(string layerName)
        {
            if (LayerStandards.TryGetLayerSpec(layerName, out _))
            {
                LayerStandards.ResolveLayer(engine.Layers, layerName);
                return;
            }

            engine.Layers.A(new CadLayer(layerName, GuessLayerColor(layerName), StringTable.bHv(), -1f));
        }

        /// <summary>
        /// Takes the color from the standard spec when one exists. Otherwise StringTable.jH() and
        /// StringTable.jJ() get their own colors, and every other name gets StringTable.bhh().
        /// </summary>
        private static string GuessLayerColor(string layerName)
        {
            if (LayerStandards.TryGetLayerSpec(layerName, out LayerInfo spec))
            {
                return spec.ColorName;
            }

            if (layerName == StringTable.jH())
            {
                return StringTable.bhH();
            }

            if (layerName == StringTable.jJ())
            {
                return StringTable.bhG();
            }

            if (layerName == StringTable.jI())
            {
                return StringTable.bhh();
            }

            return StringTable.bhh();
        }
    }
}
