/*
 * Edits the drawing's point display style, size and screen-relative flag through three text
 * answers. Start copies the current settings into fields, and each answer may replace one of them.
 * The last answer writes all three back through SetPointDisplayStyle and completes the command.
 */
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services;
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;

namespace GalriNor.App.Services.Inquiry
{
    /// <summary>点表示の記号とサイズを設定するコマンド。</summary>
    public sealed class PointStyleCommand : ICadCommand
    {
        private enum PointStyleStep { Idle, EnteringSize, EnteringScreenMode }
        private readonly CadDrawing _host;
        private readonly CommandHistory _out;
        private PointStyleStep _mode = PointStyleStep.Idle;
        /// <summary>
        /// Working copies seeded in Start; blank answers leave them at those values.
        /// </summary>
        private string _styleName = StringTable.DefaultPointStyleName();
        private float _size;
        private bool _complete;

        public PointStyleCommand(CadDrawing h, CommandHistory o) { _host = h; _out = o; }
        public string Name => StringTable.Cmd_PointStyle();
        public CadToolKind Tool => CadToolKind.Fit;
        public bool IsComplete { get => _complete; private set => _complete = value; }
        /// <summary>
        /// Only the size step uses Move; the name and scale steps use Rotate.
        /// </summary>
        public CadToolMode InputMode => _mode != PointStyleStep.EnteringSize ? CadToolMode.Rotate : CadToolMode.Move;

        public void Start()
        {
            _styleName = _host.PointDisplaySettings.StyleName;
            _size = _host.PointDisplaySettings.Size;
            _out.Record(StringTable.Prompt_CurrentPointStyle());
            // The summary reads the screen-relative flag straight from the drawing, since no field
            // holds a copy of it.
            _out.Record($"{StringTable.Prompt_PointStyleOrEnter()}{_styleName}{StringTable.Prompt_SizeFormat()}{_size.ToString()}{StringTable.Prompt_MembershipFormat()}{(_host.PointDisplaySettings.IsScreenRelative ? StringTable.Member_ScaleDependent() : StringTable.Member_ScaleIndependent())}");
            _out.Record(StringTable.Prompt_PointStyleInput());
        }

        public bool HandleTextInput(string input)
        {
            var text = input.Trim();
            if (_mode == PointStyleStep.Idle)
            {
                // A blank answer keeps the style name read in Start; any other text replaces it
                // without a check.
                if (!string.IsNullOrWhiteSpace(text)) _styleName = text;
                _mode = PointStyleStep.EnteringSize;
                // The prompt shows the current size, which a blank answer keeps.
                _out.Record(StringTable.Prompt_PointSize() + _size.ToString() + StringTable.Prompt_PointSizeSuffix());
                return true;
            }
            if (_mode == PointStyleStep.EnteringSize)
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // The size must parse with the invariant culture and be above zero. On failure
                    // the step repeats and _size keeps its previous value.
                    if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var size) || size <= 0f)
                    { _out.Record(StringTable.Info_SizeMustBePositive()); _out.Record(StringTable.Prompt_PointSize() + _host.PointDisplaySettings.Size.ToString() + StringTable.Prompt_PointSizeSuffix()); return true; }
                    _size = size;
                }
                _mode = PointStyleStep.EnteringScreenMode;
                _out.Record(StringTable.Prompt_ScaleDependentOrKey());
                return true;
            }
            // An empty entry keeps the current setting; any other answer except the two keys
            // selects screen-relative sizing.
            var screenRelative = string.IsNullOrWhiteSpace(text) ? _host.PointDisplaySettings.IsScreenRelative : !text.Equals(StringTable.Key_I(), System.StringComparison.OrdinalIgnoreCase) && !text.Equals(StringTable.Key_IWide(), System.StringComparison.OrdinalIgnoreCase);
            // Only this final step changes the drawing, so cancelling earlier leaves the settings
            // as they were.
            _host.SetPointDisplayStyle(_styleName, _size, screenRelative);
            _out.Record($"{StringTable.Info_PointStyleSetPrefix()}{_styleName}{StringTable.Prompt_SizeFormat()}{_size.ToString()}{StringTable.Prompt_MembershipFormat()}{(screenRelative ? StringTable.Member_ScaleDependent() : StringTable.Member_ScaleIndependent())}{StringTable.Format_Set()}");
            IsComplete = true;
            return true;
        }

        public void HandlePointInput(ScPoint point) { }
        public void HandlePointMove(ScPoint point) { }
        public void Draw(SKCanvas canvas, ViewTransform view, bool antialias) { }
        public void Cancel() => IsComplete = true;
    }
}
