/*
 * Draws a circle from a centre and a radius or diameter. The first point, clicked or typed, fixes
 * the centre. After that, a second click uses its distance as the radius. Typed input can switch
 * between radius and diameter mode, give a number, or reuse the last value with Enter. ApplyValue
 * converts the mode's value into a radius, and ApplyRadius validates it, adds the circle with undo
 * and completes. The last radius and diameter are static, so they carry over between instances as
 * defaults.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands
{
    /// <summary>
    /// CIRCLE 명령 — 중심점과 반지름 또는 지름으로 원을 작도합니다.
    /// </summary>
    public sealed class CircleCommand : ICadCommand, ISnapPointProvider
    {
        private enum CircleEntryMode { Radius, Diameter }

        /// <summary>
        /// Shared by all CircleCommand instances, so the next circle offers the last value as its
        /// default.
        /// </summary>
        private static float? s_lastRadius;
        /// <summary>
        /// Set only when a value is entered in diameter mode; otherwise the diameter default is
        /// derived from s_lastRadius.
        /// </summary>
        private static float? s_lastDiameter;

        private readonly CadDrawing _session;
        private readonly CommandHistory _prompt;

        private CircleEntryMode _mode = CircleEntryMode.Radius;
        /// <summary>
        /// Centre point; null means the command is still waiting for it, which each input handler
        /// checks first.
        /// </summary>
        private ScPoint? _firstPoint;
        /// <summary>
        /// Last cursor position; Draw previews the radius as its distance from the centre.
        /// </summary>
        private ScPoint? _cursorPos;
        private bool _complete;

        public CircleCommand(CadDrawing session, CommandHistory prompt)
        {
            _session = session;
            _prompt = prompt;
        }

        public string Name => StringTable.CircleCommand_Name();
        public CadToolKind Tool => CadToolKind.Choice;

        public bool IsComplete
        {
            get => _complete;
            private set => _complete = value;
        }

        /// <summary>
        /// Null before the centre is chosen, then the centre itself.
        /// </summary>
        public ScPoint? SnapReferencePoint => _firstPoint;

        public void Start()
        {
            _prompt.Record(StringTable.CircleCommand_RadiusPrompt());
            _prompt.Record(StringTable.CircleCommand_DiameterPrompt());
            _prompt.Record(StringTable.CircleCommand_CenterPrompt());
        }

        public void HandlePointInput(ScPoint worldPoint)
        {
            if (_firstPoint == null)
            {
                _firstPoint = worldPoint;
                _cursorPos = worldPoint;
                // Each new centre starts in radius mode.
                _mode = CircleEntryMode.Radius;

                _prompt.Record(StringTable.CircleCommand_RadiusOrDiameterPrompt()
                    + new CoordinateFormatter(_session.DrawingUnits).FormatPoint(worldPoint));
                ShowModePrompt();
                return;
            }

            // A click after the centre is always read as a radius, even in diameter mode. For
            // example, centre (0,0) and click (3,4) give radius 5.
            float distance = ScPoint.Distance(_firstPoint.Value, worldPoint);

            ApplyRadius(distance); // distance = 반지름
        }

        /// <summary>
        /// Before the center: a typed point sets it. After it: Enter takes the last value of the
        /// current mode, D and R switch to diameter or radius entry, and a number is applied in
        /// the current mode.
        /// </summary>
        public bool HandleTextInput(string raw)
        {
            var text = raw.Trim();
            if (_firstPoint == null)
            {
                if (CommandHistory.TryParsePoint(text, out var center))
                {
                    HandlePointInput(center);
                }
                else
                {
                    ShowModePrompt();
                }

                return true;
            }

            if (text.Length == 0)
            {
                // In diameter mode Enter takes the stored or derived diameter, which ApplyValue
                // halves. In radius mode it takes s_lastRadius directly.
                var last = _mode == CircleEntryMode.Diameter ? GetLastDiameterDefault() : s_lastRadius;
                if (last.HasValue)
                {
                    ApplyValue(last.Value);
                }
                else
                {
                    ShowModePrompt();
                }

                return true;
            }

            // Mode letters match case-insensitively and only as the whole input. Switching mode
            // draws nothing.
            if (text.Equals("D", System.StringComparison.OrdinalIgnoreCase) || text.Equals("R", System.StringComparison.OrdinalIgnoreCase))
            {
                _mode = text.Equals("D", System.StringComparison.OrdinalIgnoreCase) ? CircleEntryMode.Diameter : CircleEntryMode.Radius;
                ShowModePrompt();
                return true;
            }

            // Parsed with the invariant culture, so a dot is the decimal separator whatever the
            // system locale. Unparsable text just repeats the prompt.
            if (float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
            {
                ApplyValue(value);
            }
            else
            {
                ShowModePrompt();
            }

            return true;
        }

        public void HandlePointMove(ScPoint worldPoint)
        {
            _cursorPos = worldPoint;
        }

        /// <summary>
        /// 입력받은 반지름으로 원 엔티티를 만들어 도면에 추가합니다.
        /// </summary>
        /// <param name="radius">반지름</param>
        private void ApplyRadius(float radius)
        {
            if (_firstPoint == null)
            {
                ShowModePrompt();
                return;
            }

            // Zero and negative radii leave the command active for another value.
            if (radius <= 0)
            {
                _prompt.Record(StringTable.CircleCommand_RadiusTooSmallError());
                ShowModePrompt();
                return;
            }

            // Set here too, because click input reaches ApplyRadius without going through
            // ApplyValue.
            s_lastRadius = radius;

            // 객체 인스턴스화
            var circle = new ScCircle(
                _firstPoint.Value,
                radius,
                _session.CurrentLayerName,
                _session.CurrentColorName,
                _session.CurrentLineTypeName,
                _session.CurrentLineWeight);

            _session.AddEntityWithUndo(circle);

            // 성공 로그 출력
            _prompt.Record(StringTable.CircleCommand_CircleCreatedFormat() + GetRadiusDimensionText(radius));
            _prompt.Record(StringTable.CircleCommand_ExitPrompt());
            IsComplete = true;
        }

        /// <summary>
        /// 입력 값을 현재 모드(반지름/지름)에 따라 반지름으로 바꿔 원을 작도합니다.
        /// </summary>
        private void ApplyValue(float value)
        {
            if (_firstPoint == null)
            {
                _prompt.Record(StringTable.CircleCommand_CenterNotSpecified());
                ShowModePrompt();
                return;
            }

            // For example, 10 in diameter mode gives radius 5, with s_lastRadius 5 and
            // s_lastDiameter 10.
            float radius = _mode == CircleEntryMode.Diameter ? value / 2f : value;
            s_lastRadius = radius;
            if (_mode == CircleEntryMode.Diameter)
            {
                s_lastDiameter = value;
            }

            ApplyRadius(radius);
        }

        private void ShowModePrompt()
        {
            if (_firstPoint == null)
            {
                _prompt.Record(StringTable.CircleCommand_CenterPrompt());
                return;
            }

            if (_mode == CircleEntryMode.Diameter)
            {
                float? lastDiameter = GetLastDiameterDefault();
                // In diameter mode the default shown is the diameter, formatted with the same
                // length formatter as radii.
                _prompt.Record(lastDiameter.HasValue
                    ? StringTable.CircleCommand_DiameterDefaultPrompt() + GetRadiusDimensionText(lastDiameter.Value) + StringTable.DefaultValueSuffix()
                    : StringTable.CircleCommand_DiameterValuePrompt());
                return;
            }

            float? lastRadius = s_lastRadius;
            _prompt.Record(lastRadius.HasValue
                ? StringTable.CircleCommand_RadiusDefaultPrompt() + GetRadiusDimensionText(lastRadius.Value) + StringTable.DefaultValueSuffix()
                : StringTable.CircleCommand_RadiusValuePrompt());
        }

        public void Draw(SKCanvas canvas, ViewTransform transform, bool isDarkMode)
        {
            if (_firstPoint == null || _cursorPos == null) return;

            using var paint = _session.CreateCurrentPaint(isDarkMode);

            // Preview radius in world units, scaled by the zoom factor to screen size.
            float rWorld = ScPoint.Distance(_firstPoint.Value, _cursorPos.Value);
            canvas.DrawCircle(
                transform.WorldToScreen(_firstPoint.Value),
                rWorld * transform.ZoomScale,
                paint);
        }

        public void Cancel()
        {
            _firstPoint = null;
            _cursorPos = null;
            _mode = CircleEntryMode.Radius;
            IsComplete = true;
        }

        /// <summary>
        /// 길이를 현재 도면의 단위로 포맷해 반환합니다.
        /// </summary>
        private string GetRadiusDimensionText(float radiusMm)
        {
            return new LengthFormatter(_session.DrawingUnits).FormatLength(radiusMm);
        }

        /// <summary>
        /// 마지막 지름 기본값을 반환합니다. 없으면 마지막 반지름의 두 배, 그것도 없으면 null.
        /// </summary>
        private static float? GetLastDiameterDefault()
        {
            // For example, with no diameter entered yet and a last radius of 2.5, the default
            // diameter is 5.
            if (s_lastDiameter != null) return s_lastDiameter;
            if (s_lastRadius != null) return s_lastRadius * 2f;
            return null;
        }
    }
}
