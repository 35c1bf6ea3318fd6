/*
 * Places point entities along a picked line or polyline, either at a fixed spacing or by splitting
 * it into a given number of parts. The shared base handles the one-time pick, rejects other entity
 * kinds, and turns the sampled positions into point entities in one undoable step. Each subclass
 * only parses its number and chooses the sampling call. Text is not accepted until an object has
 * been picked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services;
using CadImport;
using Collections;
using Core;
using Geometry;
using Localization;

namespace GalriNor.App.Services.Inquiry
{
    /// <summary>オブジェクトから測設点を作るコマンドの共通基底。</summary>
    public abstract class StationPointCommandBase : ICadCommand, IObjectPickCommand
    {
        protected readonly CadDrawing Host;
        protected readonly CommandHistory Out;
        /// <summary>
        /// Null until a valid pick. Once set, it blocks further picks and switches the input mode
        /// to Move.
        /// </summary>
        protected ScEntity? Target;
        private bool _complete;
        protected StationPointCommandBase(CadDrawing host, CommandHistory output) { Host = host; Out = output; }
        public abstract string Name { get; }
        public abstract CadToolKind Tool { get; }
        public bool IsComplete { get => _complete; protected set => _complete = value; }
        public bool IsPickingObject => Target == null;
        public CadToolMode InputMode => Target != null ? CadToolMode.Move : CadToolMode.Select;
        public abstract void Start();
        public abstract bool HandleTextInput(string input);
        /// <summary>
        /// Only ScLine and ScPolyline are accepted. A miss or any other kind reprompts and leaves
        /// Target null, while clicks after a successful pick are ignored.
        /// </summary>
        public void HandlePointInput(ScPoint point) { if (Target != null) return; var e = Host.HitTestEntity(point); if (e is not (ScLine or ScPolyline)) { Out.Record(StringTable.Info_PickMeasurableObject()); return; } Target = e; OnEntityPicked(); }
        protected abstract void OnEntityPicked();
        public void HandlePointMove(ScPoint point) { }
        public void Draw(SKCanvas canvas, ViewTransform view, bool antialias) { }
        public void Cancel() => IsComplete = true;
        protected void PlacePoints(IReadOnlyList<ScPoint> points, string operation)
        {
            // With no sampled positions, the command ends without adding anything.
            if (points.Count == 0) { Out.Record(StringTable.Info_ResultPointNotFound()); IsComplete = true; return; }
            Host.AddEntitiesWithUndo(points.Select(Point), operation);
            Out.Record($"{points.Count}{StringTable.Info_PointGeneratedSuffix()}");
            IsComplete = true;
        }
        /// <summary>
        /// Each point takes the current layer, colour, line type and weight, plus the drawing's
        /// point display settings.
        /// </summary>
        private ScPointEntity Point(ScPoint p) => new ScPointEntity(p, Host.CurrentLayerName, Host.CurrentColorName, Host.CurrentLineTypeName, Host.CurrentLineWeight, Host.PointDisplaySettings, 0d);
    }

    /// <summary>オフセットで測点を作るコマンド。</summary>
    public sealed class MeasureCommand : StationPointCommandBase
    {
        public MeasureCommand(CadDrawing h, CommandHistory o) : base(h, o) { }
        public override string Name => StringTable.Cmd_Measure();
        public override CadToolKind Tool => CadToolKind.Wrap;
        public override void Start() { Out.Record(StringTable.Prompt_PickObjectToMeasure()); Out.Record(StringTable.Prompt_MeasureOffset()); }
        public override bool HandleTextInput(string input)
        {
            if (Target == null) return false;
            // The offset must parse with the invariant culture and be above zero. Otherwise the
            // offset prompt is shown again and the picked object stays selected.
            if (!float.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var offset) || offset <= 0f)
            { Out.Record(StringTable.Info_OffsetMustBePositive()); OnEntityPicked(); return true; }
            PlacePoints(PolylineSampling.SamplePointsByDistance(Target, offset), StringTable.Info_MeasurementPointCreated());
            return true;
        }
        protected override void OnEntityPicked() => Out.Record(StringTable.Info_MeasureOffset());
    }

    /// <summary>指定分割数で測点を作るコマンド。</summary>
    public sealed class DivideCommand : StationPointCommandBase
    {
        public DivideCommand(CadDrawing h, CommandHistory o) : base(h, o) { }
        public override string Name => StringTable.Cmd_Divide();
        public override CadToolKind Tool => CadToolKind.Fill;
        public override void Start() { Out.Record(StringTable.Prompt_PickObjectToDivide()); Out.Record(StringTable.Prompt_DivideCount()); }
        public override bool HandleTextInput(string input)
        {
            if (Target == null) return false;
            // Non-integers and counts below 2 reprompt with the picked object kept; valid counts
            // are passed unchanged to the sampling call.
            if (!int.TryParse(input.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < 2)
            { Out.Record(StringTable.Info_DivideCountInvalid()); OnEntityPicked(); return true; }
            PlacePoints(PolylineSampling.SamplePointsByCount(Target, n), StringTable.Info_DividedPointsCreated());
            return true;
        }
        protected override void OnEntityPicked() => Out.Record(StringTable.Info_DivideCount());
    }
}
