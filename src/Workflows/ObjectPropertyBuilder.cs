/*
 * Builds the property-panel sections shown for the current selection in a CAD drawing.
 * BuildSections picks a layout by selection count (none, one or many). For a single entity it
 * switches on the concrete entity type to a geometry builder; the other sections are fixed
 * placeholders. Editable rows carry closures that parse the submitted string with the invariant
 * culture and return false to reject it. Accepted edits go through ApplyPropertyChange, which
 * records an undo checkpoint, applies the change, marks the document dirty and calls the redraw
 * callback. Polyline vertex rows read and move the active vertex through the injected callbacks,
 * so the caller owns that state.
 */
using System.Linq;
using CadImport;
using CloudSync2;
using Platform;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Workflows;

public sealed class ObjectPropertyBuilder
    {
        /// <summary>
        /// Options for the Color row. Because it is shown through EditableListRow, a value outside
        /// this list can also be submitted. NormalizeListValues puts a current value that is not in
        /// the list at the front.
        /// </summary>
        private static readonly string[] DrawingColors =
        {
            "ByLayer",
            "ByBlock",
            "Red",
            "Yellow",
            "Green",
            "Cyan",
            "Blue",
            "Magenta",
            "White",
            "Gray",
            "Dark Gray",
            "Light Red",
            "Orange",
            "Amarillo Claro",
            "Light Green",
            "Teal",
            "Light Blue",
            "Light Purple",
            "Pink",
            "Rose",
            "Light Gray"
        };

        /// <summary>
        /// Options for the Linetype rows. If an entity's current line type is not listed,
        /// NormalizeListValues inserts it first so the editor can still display it.
        /// </summary>
        private static readonly string[] LineTypes =
        {
            "ByLayer",
            "ByBlock",
            "Continuous",
            "Dash",
            "Dashed",
            "DashedX2",
            "Dot",
            "Dotted",
            "Solid",
            "Hidden",
            "Hidden2",
            "Center"
        };

        /// <summary>
        /// Supplies the layers, text styles and entity list that rows read. Also receives the undo
        /// checkpoint and dirty flag for every accepted edit.
        /// </summary>
        private readonly CadDrawing _document;
        /// <summary>
        /// Invoked after every change that goes through ApplyPropertyChange.
        /// </summary>
        private readonly Action _redrawView;
        /// <summary>
        /// Invoked only after the current-vertex row changes, because that edit alters what the
        /// vertex rows should show and touches no entity.
        /// </summary>
        private readonly Action _updateSelectionDetails;
        /// <summary>
        /// Called both while building polyline rows and again inside the vertex X/Y closures, so an
        /// edit targets whichever vertex is active when the edit happens, not when the panel was
        /// built.
        /// </summary>
        private readonly Func<ScPolyline, int> _resolveActiveVertexIndex;
        /// <summary>
        /// Receives the user's 1-based vertex entry already converted to 0-based; no range check is
        /// made before this call.
        /// </summary>
        private readonly Action<ScPolyline, int> _setActiveVertexIndex;
        /// <summary>
        /// Created once from the drawing units in the constructor; every length, coordinate, area
        /// and angle string passes through it.
        /// </summary>
        private readonly CadValueFormatter _units;
        /// <summary>
        /// Provides the bounds, polyline length and area measurements used by several sections.
        /// </summary>
        private readonly EntityMeasurer _geometryAnalyzer = new();

        /// <summary>
        /// The document is dereferenced at once for its drawing units, so it must not be null. The
        /// callbacks are stored unchecked and first used when a polyline is shown or edited.
        /// </summary>
        public ObjectPropertyBuilder(
            CadDrawing document,
            Action redrawView,
            Action updateSelectionDetails,
            Func<ScPolyline, int> resolveActiveVertexIndex,
            Action<ScPolyline, int> setActiveVertexIndex)
        {
            _document = document;
            _redrawView = redrawView;
            _updateSelectionDetails = updateSelectionDetails;
            _resolveActiveVertexIndex = resolveActiveVertexIndex;
            _setActiveVertexIndex = setActiveVertexIndex;
            _units = new CadValueFormatter(document.DrawingUnits);
        }

        /// <summary>
        /// Every displayed value is a string computed now; an accepted edit changes the entity but
        /// not these strings, so the caller must rebuild to refresh the panel. The geometry section
        /// appears only for a single selection, placed after Display.
        /// </summary>
        public IReadOnlyList<ObjectPropertySection> BuildSections(IReadOnlyList<ScEntity> entities)
        {
            // With no selection, General has just a "none selected" row and the bounding box shows
            // literal zeros.
            if (entities.Count == 0)
            {
                return
                [
                    Section(
                        CadProperties.General,
                        Row(CadProperties.Selection, CadProperties.NoneSelected)),
                    DisplaySection(),
                    PlotStyleSection(),
                    BoundingBoxSection(),
                    MiscSection()
                ];
            }

            // Multiple entities share one General section of common-or-varies values and one
            // bounding box enclosing all of them.
            if (entities.Count > 1)
            {
                return
                [
                    GeneralMultipleSection(entities),
                    DisplaySection(),
                    PlotStyleSection(),
                    BoundingBoxSection(BuildCombinedBounds(entities)),
                    MiscSection()
                ];
            }

            // A single selection adds the type-specific geometry section and uses that entity's
            // own bounds.
            var entity = entities[0];
            return
            [
                GeneralSingleSection(entity),
                DisplaySection(),
                BuildForSingleEntity(entity),
                PlotStyleSection(),
                BoundingBoxSection(GetBoundingBoxValue(entity)),
                MiscSection()
            ];
        }

        /// <summary>
        /// Each shown value comes from ResolveCommonValue, so a differing property reads as the
        /// Varies marker. Color, layer, line type and line weight edits pass exactly one non-null
        /// argument to ApplyEntitiesChange, so other properties keep each entity's own value.
        /// Linetype scale uses ApplyDocumentChange and so can report failure when none of the
        /// entities remain in the drawing.
        /// </summary>
        private ObjectPropertySection GeneralMultipleSection(IReadOnlyList<ScEntity> entities)
        {
            return Section(
                CadProperties.General,
                Row(CadProperties.Objects, entities.Count.ToString(CultureInfo.InvariantCulture)),
                Row(CadProperties.Type, ResolveCommonValue(entities, EntityTypeName)),
                EditableListRow(
                    CadProperties.Color,
                    ResolveCommonValue(entities, entity => entity.ColorName),
                    DrawingColors,
                    color => ApplyEntitiesChange(entities, null, color, null, null)),
                LayerRow(
                    CadProperties.Layer,
                    ResolveCommonValue(entities, entity => entity.LayerName),
                    Layers(),
                    layer => ApplyEntitiesChange(entities, layer, null, null, null)),
                ListRow(
                    CadProperties.Linetype,
                    ResolveCommonValue(entities, entity => entity.LineTypeName),
                    LineTypes,
                    lineType => ApplyEntitiesChange(entities, null, null, lineType, null)),
                DecimalRow(
                    CadProperties.LinetypeScale,
                    ResolveCommonValue(entities, entity => ValueFormatter.FormatFloat(entity.LineTypeScale)),
                    value =>
                    {
                        // A non-numeric entry returns false so the editor can reject it before any
                        // undo checkpoint is recorded.
                        if (!TryParseNumber(value, out float scale))
                        {
                            return false;
                        }

                        // Returns false when none of the captured entities are still in the
                        // document.
                        return ApplyDocumentChange(entities, entity => entity.SetLineTypeScale(scale));
                    }),
                Row(CadProperties.Plotstyle, CadProperties.ByColor),
                ListRow(
                    CadProperties.LineWeight,
                    ResolveCommonValue(entities, entity => ValueFormatter.FormatLineWeight(entity.LineWeight)),
                    CadLineWeight.StandardValues.Select(weight => ValueFormatter.FormatLineWeight(weight)),
                    value =>
                    {
                        // A value that CadLineWeight cannot parse changes nothing, yet the
                        // surrounding ListRow closure still returns true.
                        if (CadLineWeight.TryParse(value, out int lineWeight))
                        {
                            ApplyEntitiesChange(entities, null, null, null, lineWeight);
                        }
                    }),
                Row(CadProperties.Transparency, CadProperties.Bylayer),
                Row(CadProperties.Hyperlink, string.Empty),
                Row(CadProperties.Thickness, CadProperties.Zero));
        }

        /// <summary>
        /// Unlike the multi-selection path, there is no Objects row, and edits go straight to
        /// ApplyEntityChange without checking that the entity is still in the document. Named
        /// arguments leave every other property at its current value.
        /// </summary>
        private ObjectPropertySection GeneralSingleSection(ScEntity entity)
        {
            return Section(
                CadProperties.General,
                Row(CadProperties.Type, EntityTypeName(entity)),
                EditableListRow(
                    CadProperties.Color,
                    entity.ColorName,
                    DrawingColors,
                    color => ApplyEntityChange(entity, color: color)),
                LayerRow(
                    CadProperties.Layer,
                    entity.LayerName,
                    Layers(),
                    layer => ApplyEntityChange(entity, layer: layer)),
                ListRow(
                    CadProperties.Linetype,
                    entity.LineTypeName,
                    LineTypes,
                    lineType => ApplyEntityChange(entity, lineType: lineType)),
                DecimalRow(
                    CadProperties.LinetypeScale,
                    ValueFormatter.FormatFloat(entity.LineTypeScale),
                    value =>
                    {
                        // Invalid text is rejected here; a valid number is applied with its own
                        // undo checkpoint and always reports success.
                        if (!TryParseNumber(value, out float scale))
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => entity.SetLineTypeScale(scale));
                        return true;
                    }),
                ListRow(
                    CadProperties.LineWeight,
                    ValueFormatter.FormatLineWeight(entity.LineWeight),
                    CadLineWeight.StandardValues.Select(weight => ValueFormatter.FormatLineWeight(weight)),
                    value =>
                    {
                        // Unparseable line weights are ignored, while the list row still reports
                        // success.
                        if (CadLineWeight.TryParse(value, out int lineWeight))
                        {
                            ApplyEntityChange(entity, lineWeight: lineWeight);
                        }
                    }),
                Row(CadProperties.Plotstyle, CadProperties.ByColor),
                Row(CadProperties.Transparency, CadProperties.Bylayer),
                Row(CadProperties.Hyperlink, string.Empty),
                Row(CadProperties.Thickness, CadProperties.Zero));
        }

        /// <summary>
        /// Dispatches on the runtime type; the first matching arm wins. Wipeouts get a read-only
        /// vertex count, and any other type gets only a type row.
        /// </summary>
        private ObjectPropertySection BuildForSingleEntity(ScEntity entity)
        {
            return entity switch
            {
                ScLine line => ForLine(line),
                ScPolyline polyline => ForPolyline(polyline),
                ScCircle circle => ForCircle(circle),
                ScArc arc => ForArc(arc),
                ScText text => ForText(text),
                ScBlockReference blockReference => ForBlockReference(blockReference),
                ScWipeout wipeout => Section(
                    CadProperties.Geometry,
                    Row(CadProperties.Type, CadProperties.Wipeout),
                    Row(CadProperties.Vertices, wipeout.BoundaryVertices.Count.ToString())),
                _ => Section(CadProperties.Geometry, Row(CadProperties.Type, EntityTypeName(entity)))
            };
        }

        /// <summary>
        /// Z is fixed at 0 on both points. Each X or Y closure reads the other coordinate inside
        /// the lambda, so it uses the line's value at edit time.
        /// </summary>
        private ObjectPropertySection ForLine(ScLine line)
        {
            // Used only for the read-only delta rows; they are snapshots taken at build time.
            double dx = line.End.PreciseX - line.Start.PreciseX;
            double dy = line.End.PreciseY - line.Start.PreciseY;

            return Section(
                CadProperties.Geometry,
                DecimalRow(
                    CadProperties.StartX,
                    FormatCoordinate(line.Start.PreciseX),
                    value =>
                    {
                        if (!TryParseNumber(value, out double x))
                        {
                            return false;
                        }

                        // A new point is built because the start is set as a whole; only X comes
                        // from the entry.
                        ApplyPropertyChange(() => line.SetStart(new ScPoint(x, line.Start.PreciseY, 0)));
                        return true;
                    }),
                DecimalRow(
                    CadProperties.StartY,
                    FormatCoordinate(line.Start.PreciseY),
                    value =>
                    {
                        if (!TryParseNumber(value, out double y))
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => line.SetStart(new ScPoint(line.Start.PreciseX, y, 0)));
                        return true;
                    }),
                Row(CadProperties.StartZ, FormatCoordinate(0)),
                DecimalRow(
                    CadProperties.EndX,
                    FormatCoordinate(line.End.PreciseX),
                    value =>
                    {
                        if (!TryParseNumber(value, out double x))
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => line.SetEnd(new ScPoint(x, line.End.PreciseY, 0)));
                        return true;
                    }),
                DecimalRow(
                    CadProperties.EndY,
                    FormatCoordinate(line.End.PreciseY),
                    value =>
                    {
                        if (!TryParseNumber(value, out double y))
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => line.SetEnd(new ScPoint(line.End.PreciseX, y, 0)));
                        return true;
                    }),
                Row(CadProperties.EndZ, FormatCoordinate(0)),
                Row(CadProperties.DeltaX, FormatLength(dx)),
                Row(CadProperties.DeltaY, FormatLength(dy)),
                Row(CadProperties.DeltaZ, FormatLength(0)),
                DecimalRow(
                    CadProperties.Length,
                    FormatLength(ScPoint.PreciseDistance(line.Start, line.End)),
                    value =>
                    {
                        // Negative lengths are rejected; zero collapses the end onto the start.
                        if (!TryParseNumber(value, out double length) || length < 0)
                        {
                            return false;
                        }

                        // Keeps the current direction and moves only the end point. Example: start
                        // (0,0), end (3,4), new length 10 gives end (6,8). If start equals end,
                        // Atan2(0,0) is 0, so the end is placed along +X.
                        var angle = Math.Atan2(line.End.PreciseY - line.Start.PreciseY, line.End.PreciseX - line.Start.PreciseX);
                        ApplyPropertyChange(() => line.SetEnd(new ScPoint(
                            line.Start.PreciseX + (Math.Cos(angle) * length),
                            line.Start.PreciseY + (Math.Sin(angle) * length),
                            0)));
                        return true;
                    }),
                DecimalRow(
                    CadProperties.Angle,
                    FormatAngle(GetAngleDegrees(line.Start, line.End)),
                    value =>
                    {
                        // Any number is accepted; the angle is not wrapped into a range.
                        if (!TryParseNumber(value, out double degrees))
                        {
                            return false;
                        }

                        // Keeps the current length and rotates the end about the start. Example:
                        // start (1,1), end (4,5), length 5, entry 90 gives end about (1,6).
                        var length = ScPoint.PreciseDistance(line.Start, line.End);
                        var radians = degrees * Math.PI / 180d;
                        ApplyPropertyChange(() => line.SetEnd(new ScPoint(
                            line.Start.PreciseX + Math.Cos(radians) * length,
                            line.Start.PreciseY + Math.Sin(radians) * length,
                            0)));
                        return true;
                    }));
        }

        /// <summary>
        /// Rows are collected in a list because the area and current-vertex rows are added only
        /// when available. The bounding-box rows always come last.
        /// </summary>
        private ObjectPropertySection ForPolyline(ScPolyline polyline)
        {
            var bounds = GetBoundingBoxValue(polyline);
            var isClosed = polyline.IsClosed;
            // An empty polyline skips the callback and uses index 0, which the next line never
            // uses to index.
            var activeIndex = polyline.Vertices.Count == 0 ? 0 : _resolveActiveVertexIndex(polyline);
            // Null when there are no vertices, which suppresses all current-vertex rows below.
            var currentVertex = polyline.Vertices.Count > 0 ? polyline.Vertices[activeIndex] : (ScPoint?)null;
            var rows = new List<ObjectPropertyRow>(4)
            {
                Row(CadProperties.VertexCount, polyline.Vertices.Count.ToString(CultureInfo.InvariantCulture)),
                BooleanRow(CadProperties.Closed, ValueFormatter.FormatBoolean(isClosed), value =>
                {
                    // Only Yes, True or One count as closed; any other text opens the polyline.
                    // Closing needs at least 3 vertices, while opening is always allowed.
                    var closed = IsAffirmative(value);
                    if (closed && polyline.Vertices.Count < 3)
                    {
                        return false;
                    }

                    ApplyPropertyChange(() => polyline.ApplyClosedState(closed));
                    return true;
                }),
                DecimalRow(CadProperties.ConstantWidth, FormatLength(polyline.ConstantWidth), value =>
                {
                    // Negative widths are rejected; zero is accepted.
                    if (!TryParseNumber(value, out float width) || width < 0)
                    {
                        return false;
                    }

                    ApplyPropertyChange(() => polyline.SetConstantWidth(width));
                    return true;
                }),
                Row(CadProperties.Length, FormatLength(_geometryAnalyzer.PolylineLength(polyline)))
            };

            // The Area row is added only when measurement succeeds; the failure detail is
            // discarded.
            if (_geometryAnalyzer.TryMeasure(polyline, out var measurement, out _))
            {
                rows.Add(Row(CadProperties.Area, FormatArea(measurement.Area)));
            }

            // These rows describe the vertex that was active at build time.
            if (currentVertex.HasValue)
            {
                var point = currentVertex.Value;
                rows.AddRange(
                [
                    DecimalRow(
                        CadProperties.CurrentVertex,
                        (activeIndex + 1).ToString(CultureInfo.InvariantCulture),
                        value =>
                        {
                            // The entry must be an integer. The row is shown 1-based, so an entry
                            // of 1 selects index 0.
                            if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var requestedIndex))
                            {
                                return false;
                            }

                            // This changes only which vertex is active. No undo checkpoint or
                            // dirty mark is taken; instead the selection details are refreshed so
                            // the vertex rows follow.
                            _setActiveVertexIndex(polyline, requestedIndex - 1);
                            _updateSelectionDetails();
                            return true;
                        }),
                    DecimalRow(
                        CadProperties.VertexX,
                        FormatCoordinate(point.PreciseX),
                        value =>
                        {
                            if (!TryParseNumber(value, out double x))
                            {
                                return false;
                            }

                            // The index is resolved again at edit time, and the untouched Y is
                            // read from that vertex, not from the snapshot used for display.
                            var vertexIndex = _resolveActiveVertexIndex(polyline);
                            ApplyPropertyChange(() => polyline.SetVertex(vertexIndex, new ScPoint(x, polyline.Vertices[vertexIndex].PreciseY, 0)));
                            return true;
                        }),
                    DecimalRow(
                        CadProperties.VertexY,
                        FormatCoordinate(point.PreciseY),
                        value =>
                        {
                            if (!TryParseNumber(value, out double y))
                            {
                                return false;
                            }

                            // This is the Y counterpart of the X edit: it reads the current index
                            // and keeps that vertex's X.
                            var vertexIndex = _resolveActiveVertexIndex(polyline);
                            ApplyPropertyChange(() => polyline.SetVertex(vertexIndex, new ScPoint(polyline.Vertices[vertexIndex].PreciseX, y, 0)));
                            return true;
                        }),
                    Row(CadProperties.StartWidth, CadProperties.Zero),
                    Row(CadProperties.EndWidth, CadProperties.Zero),
                    DecimalRow(CadProperties.SegmentWidth, FormatLength(polyline.ConstantWidth), value =>
                    {
                        if (!TryParseNumber(value, out float width) || width < 0)
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => polyline.SetConstantWidth(width));
                        return true;
                    })
                ]);
            }

            // The bounds come from GetBoundingBoxValue, so an unmeasurable polyline shows an
            // all-zero box here.
            rows.AddRange(
            [
                Row(CadProperties.MinX, FormatCoordinate(bounds.MinX)),
                Row(CadProperties.MinY, FormatCoordinate(bounds.MinY)),
                Row(CadProperties.MaxX, FormatCoordinate(bounds.MaxX)),
                Row(CadProperties.MaxY, FormatCoordinate(bounds.MaxY)),
                Row(CadProperties.CenterX, FormatCoordinate(bounds.CenterX)),
                Row(CadProperties.CenterY, FormatCoordinate(bounds.CenterY)),
                Row(CadProperties.Width, FormatLength(bounds.Width)),
                Row(CadProperties.Height, FormatLength(bounds.Height))
            ]);

            return new ObjectPropertySection(CadProperties.Geometry, rows);
        }

        /// <summary>
        /// Center edits keep the other coordinate as read at edit time; Z is fixed at 0.
        /// Circumference and area are derived from the radius at build time.
        /// </summary>
        private ObjectPropertySection ForCircle(ScCircle circle)
        {
            return Section(
                CadProperties.Geometry,
                DecimalRow(
                    CadProperties.CenterX,
                    FormatCoordinate(circle.Center.PreciseX),
                    value =>
                    {
                        if (!TryParseNumber(value, out double x))
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => circle.SetCenter(new ScPoint(x, circle.Center.PreciseY, 0)));
                        return true;
                    }),
                DecimalRow(
                    CadProperties.CenterY,
                    FormatCoordinate(circle.Center.PreciseY),
                    value =>
                    {
                        if (!TryParseNumber(value, out double y))
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => circle.SetCenter(new ScPoint(circle.Center.PreciseX, y, 0)));
                        return true;
                    }),
                Row(CadProperties.CenterZ, FormatCoordinate(0)),
                DecimalRow(
                    CadProperties.Radius,
                    FormatLength(circle.Radius),
                    value =>
                    {
                        // A negative radius is rejected; zero is allowed.
                        if (!TryParseNumber(value, out float radius) || radius < 0)
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => circle.SetRadius(radius));
                        return true;
                    }),
                DecimalRow(
                    CadProperties.Diameter,
                    FormatLength(circle.Radius * 2d),
                    value =>
                    {
                        // The diameter is halved before storing, so an entry of 10 sets radius 5.
                        // A negative entry is rejected.
                        if (!TryParseNumber(value, out float diameter) || diameter < 0)
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => circle.SetRadius(diameter / 2f));
                        return true;
                    }),
                Row(CadProperties.Circumference, FormatLength(Math.PI * 2 * circle.Radius)),
                Row(CadProperties.Area, FormatArea(Math.PI * circle.Radius * circle.Radius)));
        }

        /// <summary>
        /// The arc is described by start angle and sweep; the end angle is derived and edited
        /// through the sweep.
        /// </summary>
        private ObjectPropertySection ForArc(ScArc arc)
        {
            // The sum is not wrapped here. Example: start 30, sweep 120 gives 150; start 300,
            // sweep 90 gives 390 before FormatAngle.
            var endAngle = arc.StartAngleDegrees + arc.SweepAngleDegrees;

            return Section(
                CadProperties.Geometry,
                DecimalRow(
                    CadProperties.CenterX,
                    FormatCoordinate(arc.Center.PreciseX),
                    value =>
                    {
                        if (!TryParseNumber(value, out double x))
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => arc.SetCenter(new ScPoint(x, arc.Center.PreciseY, 0)));
                        return true;
                    }),
                DecimalRow(
                    CadProperties.CenterY,
                    FormatCoordinate(arc.Center.PreciseY),
                    value =>
                    {
                        if (!TryParseNumber(value, out double y))
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => arc.SetCenter(new ScPoint(arc.Center.PreciseX, y, 0)));
                        return true;
                    }),
                Row(CadProperties.CenterZ, FormatCoordinate(0)),
                DecimalRow(
                    CadProperties.Radius,
                    FormatLength(arc.Radius),
                    value =>
                    {
                        // The same non-negative rule as the circle radius.
                        if (!TryParseNumber(value, out float radius) || radius < 0)
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => arc.SetRadius(radius));
                        return true;
                    }),
                DecimalRow(
                    CadProperties.StartAngle,
                    FormatAngle(arc.StartAngleDegrees),
                    value =>
                    {
                        if (!TryParseNumber(value, out float startAngle))
                        {
                            return false;
                        }

                        // Only the start changes, so the sweep is kept and the end angle moves
                        // with it.
                        ApplyPropertyChange(() => arc.SetStartAngle(startAngle));
                        return true;
                    }),
                DecimalRow(
                    CadProperties.SweepAngle,
                    FormatAngle(arc.SweepAngleDegrees),
                    value =>
                    {
                        if (!TryParseNumber(value, out float sweepAngle))
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => arc.SetSweepAngle(sweepAngle));
                        return true;
                    }),
                DecimalRow(
                    CadProperties.EndAngle,
                    FormatAngle(endAngle),
                    value =>
                    {
                        if (!TryParseNumber(value, out float requestedEndAngle))
                        {
                            return false;
                        }

                        // Keeps the start and sets sweep = end - start, read at edit time.
                        // Example: start 30, entry 200 gives sweep 170; entry 10 gives sweep -20.
                        ApplyPropertyChange(() => arc.SetSweepAngle(requestedEndAngle - arc.StartAngleDegrees));
                        return true;
                    }),
                Row(CadProperties.ArcLength, FormatLength(Math.Abs(arc.SweepAngleDegrees) * Math.PI / 180d * arc.Radius)));
        }

        /// <summary>
        /// Text and MText share these rows; MText then adds width and line-spacing editors, while
        /// plain text gets a read-only width from its bounds. The section title also follows that
        /// split.
        /// </summary>
        private ObjectPropertySection ForText(ScText text)
        {
            // The entity's own markup breaks are shown as newlines. MText entries are converted
            // back through MTextCommand.NormalizeLineBreaksForStorage. Plain text has the literal
            // backslash-tilde pairs removed and backslash-X pairs turned into spaces.
            var rows = new List<ObjectPropertyRow>(12)
            {
                TextRow(
                    CadProperties.Contents,
                    text is ScMText ? NormalizeMTextLineBreaks(text.Text) : text.Text,
                    value =>
                    {
                        ApplyPropertyChange(() => text.SetText(text is ScMText
                            ? MTextCommand.NormalizeLineBreaksForStorage(value)
                            : value.Replace("\\~", string.Empty).Replace("\\X", " ")));
                        return true;
                    }),
                ListRow(
                    CadProperties.Style,
                    text.StyleName,
                    _document.TextStyles.Styles.Select(style => style.Name),
                    value =>
                    {
                        // A name with no matching style is ignored; the list row still reports
                        // success.
                        var style = _document.TextStyles.FindStyle(value);
                        if (style is not null)
                        {
                            ApplyPropertyChange(() => text.ApplyTextStyle(style));
                        }
                    }),
                DecimalRow(
                    CadProperties.JustifyPointX,
                    FormatCoordinate(text.InsertionPoint.PreciseX),
                    value =>
                    {
                        if (!TryParseNumber(value, out double x))
                        {
                            return false;
                        }

                        // Keeps Y as read at edit time; Z is fixed at 0.
                        ApplyPropertyChange(() => text.SetInsertionPoint(new ScPoint(x, text.InsertionPoint.PreciseY, 0)));
                        return true;
                    }),
                DecimalRow(
                    CadProperties.JustifyPointY,
                    FormatCoordinate(text.InsertionPoint.PreciseY),
                    value =>
                    {
                        if (!TryParseNumber(value, out double y))
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => text.SetInsertionPoint(new ScPoint(text.InsertionPoint.PreciseX, y, 0)));
                        return true;
                    }),
                Row(CadProperties.JustifyPointZ, FormatCoordinate(0)),
                DecimalRow(
                    CadProperties.Rotation,
                    FormatAngle(text.RotationDegrees),
                    value =>
                    {
                        if (!TryParseNumber(value, out float rotation))
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => text.SetRotationDegrees(rotation));
                        return true;
                    }),
                DecimalRow(
                    CadProperties.TextHeight,
                    FormatLength(text.Height),
                    value =>
                    {
                        // Height must be strictly positive.
                        if (!TryParseNumber(value, out float height) || height <= 0)
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => text.SetHeight(height));
                        return true;
                    }),
                ListRow(
                    CadProperties.Justify,
                    text.AttachmentPoint.ToString(),
                    Enum.GetNames<TextAttachmentPoint>(),
                    value =>
                    {
                        // Parsed case-insensitively against TextAttachmentPoint; a failed parse
                        // changes nothing.
                        if (Enum.TryParse<TextAttachmentPoint>(value, true, out var attachment))
                        {
                            ApplyPropertyChange(() => text.SetAttachmentPoint(attachment));
                        }
                    }),
                DecimalRow(
                    "Width factor",
                    ValueFormatter.FormatFloat(text.WidthFactor),
                    value =>
                    {
                        // The width factor must be strictly positive.
                        if (!TryParseNumber(value, out float widthFactor) || widthFactor <= 0)
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => text.SetWidthFactor(widthFactor));
                        return true;
                    }),
                DecimalRow(
                    CadProperties.ObliqueAngle,
                    FormatAngle(text.ObliqueAngle),
                    value =>
                    {
                        // Any number is accepted for the oblique angle.
                        if (!TryParseNumber(value, out float obliqueAngle))
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => text.SetObliqueAngle(obliqueAngle));
                        return true;
                    })
            };

            // These read-only rows repeat the insertion point coordinates.
            rows.Add(Row(CadProperties.AnnotativeX, FormatCoordinate(text.InsertionPoint.PreciseX)));
            rows.Add(Row(CadProperties.AnnotativeY, FormatCoordinate(text.InsertionPoint.PreciseY)));

            if (text is ScMText mtextProperties)
            {
                // The defined width must be strictly positive.
                rows.Add(DecimalRow(CadProperties.DefinedWidth, FormatLength(mtextProperties.Width), value =>
                {
                    if (!TryParseNumber(value, out float width) || width <= 0)
                    {
                        return false;
                    }

                    ApplyPropertyChange(() => mtextProperties.SetWidth(width));
                    return true;
                }));
                rows.Add(DecimalRow(CadProperties.LineSpacing, ValueFormatter.FormatFloat(mtextProperties.PrimaryLineSpacingFactor), value =>
                {
                    // Rejects zero and negatives; the clamp below still raises small values, so
                    // 0.05 is stored as 0.1.
                    if (!TryParseNumber(value, out float lineSpacing) || lineSpacing <= 0)
                    {
                        return false;
                    }

                    ApplyPropertyChange(() =>
                    {
                        // Starts from Clone() of paragraph 0's format when one exists, otherwise
                        // from a new format, then overwrites index, alignment and spacing before
                        // storing it back as paragraph 0.
                        var primaryFormat = mtextProperties.ParagraphFormats.FirstOrDefault(format => format.ParagraphIndex == 0)?.Clone()
                            ?? new CadMTextParagraphFormat();
                        primaryFormat.ParagraphIndex = 0;
                        primaryFormat.Alignment = mtextProperties.HorizontalJustification;
                        primaryFormat.LineSpacingFactor = MathF.Max(0.1f, lineSpacing);
                        mtextProperties.SetParagraphFormat(0, primaryFormat);
                    });
                    return true;
                }));
            }
            else
            {
                // For plain text the width is measured from its bounds and is read-only.
                rows.Add(Row(CadProperties.Width, FormatLength(text.GetBounds().Width)));
            }

            return new ObjectPropertySection(text is ScMText ? CadProperties.Mtext : CadProperties.Text, rows);
        }

        /// <summary>
        /// Insertion and rotation edits move or rotate the whole reference by the difference from
        /// the current value. After the fixed rows, each text entity in the block definition is
        /// listed as a read-only row.
        /// </summary>
        private ObjectPropertySection ForBlockReference(ScBlockReference blockReference)
        {
            var rows = new List<ObjectPropertyRow>(8)
            {
                Row(CadProperties.BlockName, blockReference.BlockName),
                DecimalRow(
                    CadProperties.JustifyPointX,
                    FormatCoordinate(blockReference.InsertionPoint.PreciseX),
                    value =>
                    {
                        if (!TryParseNumber(value, out double x))
                        {
                            return false;
                        }

                        // Translates by the difference: X from 10 to 25 moves by (15, 0).
                        ApplyPropertyChange(() => blockReference.Translate(x - blockReference.InsertionPoint.PreciseX, 0d));
                        return true;
                    }),
                DecimalRow(
                    CadProperties.JustifyPointY,
                    FormatCoordinate(blockReference.InsertionPoint.PreciseY),
                    value =>
                    {
                        if (!TryParseNumber(value, out double y))
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => blockReference.Translate(0d, y - blockReference.InsertionPoint.PreciseY));
                        return true;
                    }),
                Row(CadProperties.JustifyPointZ, FormatCoordinate(0)),
                DecimalRow(
                    CadProperties.ScaleFactorX,
                    ValueFormatter.FormatFloat(blockReference.ScaleX),
                    value =>
                    {
                        // Rejects scales within 1e-6 of zero; negative scales pass.
                        if (!TryParseNumber(value, out float scaleX) || MathF.Abs(scaleX) <= 1e-6f)
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => blockReference.SetScale(scaleX, blockReference.ScaleY));
                        return true;
                    }),
                DecimalRow(
                    CadProperties.ScaleFactorY,
                    ValueFormatter.FormatFloat(blockReference.ScaleY),
                    value =>
                    {
                        if (!TryParseNumber(value, out float scaleY) || MathF.Abs(scaleY) <= 1e-6f)
                        {
                            return false;
                        }

                        ApplyPropertyChange(() => blockReference.SetScale(blockReference.ScaleX, scaleY));
                        return true;
                    }),
                Row(CadProperties.ScaleFactorZ, CadProperties.One),
                DecimalRow(
                    CadProperties.Rotation,
                    FormatAngle(blockReference.RotationDegrees),
                    value =>
                    {
                        if (!TryParseNumber(value, out float rotation))
                        {
                            return false;
                        }

                        // Rotates by the difference about the insertion point: current 30, entry
                        // 90 calls RotateAbout with 60.
                        ApplyPropertyChange(() => blockReference.RotateAbout(blockReference.InsertionPoint, rotation - blockReference.RotationDegrees));
                        return true;
                    })
            };

            // Lists only ScText items directly in the definition's entity list, in their stored
            // order.
            foreach (var text in blockReference.Definition.Entities.OfType<ScText>())
            {
                // There are 8 fixed rows before this loop, so rows.Count - 7 numbers the items 1,
                // 2, 3 and so on. Adding a fixed row would shift this numbering unless the 7 is
                // changed too.
                var textLabel = $"{CadProperties.TextItemPrefix}{rows.Count - 7}";
                rows.Add(Row(textLabel, text.Text));
            }

            return new ObjectPropertySection(CadProperties.Geometry, rows);
        }

        /// <summary>
        /// Center Z is fixed at 0 because bounds here are 2D.
        /// </summary>
        private ObjectPropertySection BoundingBoxSection(BoundingBox bounds)
        {
            return Section(
                CadProperties.BoundingBox,
                Row(CadProperties.CenterX, FormatCoordinate(bounds.CenterX)),
                Row(CadProperties.CenterY, FormatCoordinate(bounds.CenterY)),
                Row(CadProperties.CenterZ, FormatCoordinate(0)),
                Row(CadProperties.Height, FormatLength(bounds.Height)),
                Row(CadProperties.Width, FormatLength(bounds.Width)));
        }

        /// <summary>
        /// Fixed placeholder values with no editors, shared by every selection layout.
        /// </summary>
        private static ObjectPropertySection DisplaySection()
            => Section(
                CadProperties.Display,
                Row(CadProperties.Material, CadProperties.Bylayer));

        private static ObjectPropertySection PlotStyleSection()
            => Section(
                CadProperties.Plotstyle,
                Row(CadProperties.Plotstyle, CadProperties.ByColor),
                Row(CadProperties.PlotStyleTable, CadProperties.None),
                Row(CadProperties.PlotStyleAttachedTo, CadProperties.Model),
                Row(CadProperties.PlotTableType, CadProperties.NotAvailable));

        /// <summary>
        /// Used only for an empty selection; it shows the raw Zero text rather than unit-formatted
        /// values.
        /// </summary>
        private static ObjectPropertySection BoundingBoxSection()
            => Section(
                CadProperties.BoundingBox,
                Row(CadProperties.CenterX, CadProperties.Zero),
                Row(CadProperties.CenterY, CadProperties.Zero),
                Row(CadProperties.CenterZ, CadProperties.Zero),
                Row(CadProperties.Height, CadProperties.Zero),
                Row(CadProperties.Width, CadProperties.Zero));

        private static ObjectPropertySection MiscSection()
            => Section(
                CadProperties.Misc,
                Row(CadProperties.UcsIcon, CadProperties.On),
                Row(CadProperties.UcsIconAtOrigin, CadProperties.Yes),
                Row(CadProperties.UcsPerViewport, CadProperties.Yes),
                Row(CadProperties.Annotative, CadProperties.Yes),
                Row(CadProperties.UcsName, string.Empty),
                Row(CadProperties.VisualStyle, CadProperties.Wireframe));

        /// <summary>
        /// A null argument keeps the current value. An empty string is passed on as is, since only
        /// null falls back. There is no Varies check and no document-membership check, unlike
        /// ApplyEntitiesChange.
        /// </summary>
        private void ApplyEntityChange(ScEntity entity, string? layer = null, string? color = null, string? lineType = null, float? lineWeight = null)
            => ApplyPropertyChange(() => entity.SetProperties(layer ?? entity.LayerName, color ?? entity.ColorName, lineType ?? entity.LineTypeName, lineWeight ?? entity.LineWeight));

        /// <summary>
        /// Does nothing if any text argument is the Varies marker, or if no entity is still in the
        /// document, so no empty undo step is recorded. Blank text arguments keep each entity's own
        /// value; a null line weight keeps its own weight.
        /// </summary>
        private void ApplyEntitiesChange(IReadOnlyList<ScEntity> entities, string? layer, string? color, string? lineType, float? lineWeight)
        {
            if (IsVariesValue(layer) || IsVariesValue(color) || IsVariesValue(lineType))
            {
                return;
            }

            // Entities may have been removed since the panel was built; only those still in the
            // drawing are changed.
            var selectedEntities = entities.Where(entity => _document.Entities.Contains(entity)).ToList();
            if (selectedEntities.Count == 0)
            {
                return;
            }

            // All entities are changed inside one call, so the whole batch shares a single undo
            // checkpoint.
            ApplyPropertyChange(() =>
            {
                foreach (var entity in selectedEntities)
                {
                    entity.SetProperties(
                        string.IsNullOrWhiteSpace(layer) ? entity.LayerName : layer,
                        string.IsNullOrWhiteSpace(color) ? entity.ColorName : color,
                        string.IsNullOrWhiteSpace(lineType) ? entity.LineTypeName : lineType,
                        lineWeight ?? entity.LineWeight);
                }
            });
        }

        /// <summary>
        /// The checkpoint comes first so undo returns to the pre-edit state. If apply throws, the
        /// checkpoint stays recorded but the dirty mark and redraw are skipped.
        /// </summary>
        private void ApplyPropertyChange(Action apply)
        {
            _document.RecordUndoCheckpoint();
            apply();
            _document.MarkDirty();
            _redrawView();
        }

        /// <summary>
        /// Applies an arbitrary per-entity action to the entities still in the drawing under one
        /// checkpoint. Returns false when none remain, so the editor can reject the value.
        /// </summary>
        private bool ApplyDocumentChange(
            IReadOnlyList<ScEntity> entities,
            Action<ScEntity> apply)
        {
            var selectedEntities = entities.Where(entity => _document.Entities.Contains(entity)).ToList();
            if (selectedEntities.Count == 0)
            {
                return false;
            }

            ApplyPropertyChange(() =>
            {
                foreach (var entity in selectedEntities)
                {
                    apply(entity);
                }
            });

            return true;
        }

        /// <summary>
        /// Expects at least one entity, since entities[0] is read unguarded; the only caller passes
        /// two or more. Compares case-insensitively and returns the first entity's spelling: "Red"
        /// and "red" give "Red", while "Red" and "Blue" give Varies.
        /// </summary>
        private static string ResolveCommonValue(IReadOnlyList<ScEntity> entities, Func<ScEntity, string> selector)
        {
            var first = selector(entities[0]);
            return entities.All(entity => selector(entity).Equals(first, StringComparison.OrdinalIgnoreCase))
                ? first
                : CadProperties.Varies;
        }

        /// <summary>
        /// ScMText is tested before ScText so it gets its own label when it also matches ScText.
        /// Unknown types fall back to their CLR type name.
        /// </summary>
        private static string EntityTypeName(ScEntity entity)
            => entity switch
            {
                ScLine => CadProperties.Line,
                ScPolyline => CadProperties.Polyline,
                ScCircle => CadProperties.Circle,
                ScArc => CadProperties.Arc,
                ScWipeout => CadProperties.Wipeout,
                ScMText => CadProperties.Mtext,
                ScText => CadProperties.Text,
                ScBlockReference => CadProperties.Block,
                _ => entity.GetType().Name
            };

        /// <summary>
        /// Entities without bounds contribute a zero box at the origin. Example: (5,5)-(10,10) plus
        /// one such entity gives (0,0)-(10,10).
        /// </summary>
        private BoundingBox BuildCombinedBounds(IReadOnlyList<ScEntity> entities)
        {
            var combined = GetBoundingBoxValue(entities[0]);
            foreach (var entity in entities.Skip(1))
            {
                var bounds = GetBoundingBoxValue(entity);
                combined = new BoundingBox(
                    Math.Min(combined.MinX, bounds.MinX),
                    Math.Min(combined.MinY, bounds.MinY),
                    Math.Max(combined.MaxX, bounds.MaxX),
                    Math.Max(combined.MaxY, bounds.MaxY));
            }

            return combined;
        }

        /// <summary>
        /// Falls back to a zero box at the origin when the measurer cannot produce bounds.
        /// </summary>
        private BoundingBox GetBoundingBoxValue(ScEntity entity)
            => _geometryAnalyzer.TryGetBounds(entity, out var bounds)
                ? bounds
                : new BoundingBox(0, 0, 0, 0);

        private string FormatLength(double value) => _units.FormatLength(value);

        /// <summary>
        /// Coordinates use FormatDistance, while lengths, deltas and widths use FormatLength.
        /// </summary>
        private string FormatCoordinate(double value) => _units.FormatDistance(value);

        private string FormatArea(double value) => _units.FormatMeasurement(value);

        private string FormatAngle(double value) => _units.FormatAngle(value);

        /// <summary>
        /// Returns degrees in the range (-180, 180]; (0,0) to (0,-1) gives -90.
        /// </summary>
        private static double GetAngleDegrees(ScPoint start, ScPoint end)
            => Math.Atan2(end.PreciseY - start.PreciseY, end.PreciseX - start.PreciseX) * 180 / Math.PI;

        /// <summary>
        /// The overload is chosen by the out variable's type. NumberStyles.Float with the invariant
        /// culture takes "1.5e2" as 150 and rejects "1,5", since thousands separators are not
        /// allowed.
        /// </summary>
        private static bool TryParseNumber(string value, out float result)
            => float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);

        private static bool TryParseNumber(string value, out double result)
            => double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);

        /// <summary>
        /// Exact, case-insensitive matches only; the text is not trimmed.
        /// </summary>
        private static bool IsAffirmative(string value)
            => value.Equals(CadProperties.Yes, StringComparison.OrdinalIgnoreCase) ||
               value.Equals(CadProperties.True, StringComparison.OrdinalIgnoreCase) ||
               value.Equals(CadProperties.One, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Turns the literal backslash-P, backslash-X and backslash-tilde sequences into newlines
        /// for display only.
        /// </summary>
        private static string NormalizeMTextLineBreaks(string value)
            => value.Replace("\\P", "\n", StringComparison.Ordinal)
                .Replace("\\X", "\n", StringComparison.Ordinal)
                .Replace("\\~", "\n", StringComparison.Ordinal);

        private static ObjectPropertySection Section(string title, params ObjectPropertyRow[] rows)
            => new(title, rows);

        private static ObjectPropertyRow Row(string name, string value)
            => new(name, value);

        private static ObjectPropertyRow TextRow(string name, string value, System.Func<string, bool> apply)
            => new(name, value, apply, ObjectPropertyEditorType.Text, null);

        /// <summary>
        /// Reports typeof(double) even where the closure parses a float.
        /// </summary>
        private static ObjectPropertyRow DecimalRow(string name, string value, System.Func<string, bool> apply)
            => new(name, value, apply, ObjectPropertyEditorType.Decimal, typeof(double));

        private static ObjectPropertyRow BooleanRow(string name, string value, System.Func<string, bool> apply)
            => new(name, value, apply, ObjectPropertyEditorType.Boolean, typeof(bool));

        /// <summary>
        /// Plain list editor. The wrapper skips Varies, and the inner ListRow already returns false
        /// for it before apply runs.
        /// </summary>
        private static ObjectPropertyRow ListRow(
            string name,
            string value,
            IEnumerable<string> values,
            System.Action<string> apply)
        {
            return ListRow(name, value, values, text =>
            {
                if (!IsVariesValue(text))
                {
                    apply(text);
                }
            }, ObjectPropertyEditorType.List);
        }

        /// <summary>
        /// Editable list, used for colors; typed values reach apply unless they are Varies.
        /// </summary>
        private static ObjectPropertyRow EditableListRow(
            string name,
            string value,
            IEnumerable<string> values,
            System.Action<string> apply)
        {
            return ListRow(name, value, values, apply, ObjectPropertyEditorType.EditableList);
        }

        private static ObjectPropertyRow LayerRow(
            string name,
            string value,
            IEnumerable<string> values,
            System.Action<string> apply)
        {
            return ListRow(name, value, values, apply, ObjectPropertyEditorType.LayerList);
        }

        /// <summary>
        /// Re-read on every build, so layers created since the last build appear when the panel is
        /// rebuilt.
        /// </summary>
        private IEnumerable<string> Layers() => NaturalStringComparer.SortNatural(_document.Layers.Layers.Select(layer => layer.Name));

        /// <summary>
        /// All list editors end here. Options are normalized, and the closure returns false for
        /// Varies and true after calling apply, whatever apply does.
        /// </summary>
        private static ObjectPropertyRow ListRow(
            string name,
            string value,
            IEnumerable<string> values,
            System.Action<string> apply,
            ObjectPropertyEditorType editorType)
        {
            return new ObjectPropertyRow(name, value, NormalizeListValues(value, values), text =>
            {
                if (IsVariesValue(text))
                {
                    return false;
                }

                apply(text);
                return true;
            }, editorType);
        }

        /// <summary>
        /// Copies the options and puts a non-blank current value first if it is missing, compared
        /// case-insensitively. Example: Varies for a mixed selection is prepended so it can be
        /// shown, while choosing it is rejected.
        /// </summary>
        private static IEnumerable<string> NormalizeListValues(string value, IEnumerable<string> values)
        {
            var normalized = values.ToList();
            if (!string.IsNullOrWhiteSpace(value) &&
                !normalized.Any(item => item.Equals(value, StringComparison.OrdinalIgnoreCase)))
            {
                normalized.Insert(0, value);
            }

            return normalized;
        }

        /// <summary>
        /// Null or blank is never Varies; otherwise the match is case-insensitive.
        /// </summary>
        private static bool IsVariesValue(string? value)
            => !string.IsNullOrWhiteSpace(value) &&
               value.Equals(CadProperties.Varies, StringComparison.OrdinalIgnoreCase);
    }
