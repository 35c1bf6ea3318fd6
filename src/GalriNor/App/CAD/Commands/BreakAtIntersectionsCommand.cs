/*
 * Splits a picked line or polyline where it meets other lines, delegating the work to
 * IntersectionBreaker. The command waits for a single pick: a miss or another entity type only
 * reprompts. A valid pick runs the break, reports the message and any warning, and completes.
 * Empty text or Cancel completes without changes.
 */
using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;

namespace GalriNor.App.CAD.Commands
{
    /// <summary>
    /// 선과 선이 만나는 지점에서 선분을 분할하는 명령입니다.
    /// </summary>
    public sealed class BreakAtIntersectionsCommand : ICadCommand, IObjectPickCommand
    {
        private readonly CadDrawing _session;
        private readonly CommandHistory _prompt;
        private bool _complete;

        public BreakAtIntersectionsCommand(CadDrawing session, CommandHistory prompt)
        {
            _session = session;
            _prompt = prompt;
        }

        public string Name => StringTable.BreakAtIntersectionsCommand_Name();
        public CadToolKind Tool => CadToolKind.Wide;

        public bool IsComplete
        {
            get => _complete;
            private set => _complete = value;
        }

        /// <summary>
        /// While true the command stays in object-pick mode. It turns false once a break has run or
        /// the user cancels.
        /// </summary>
        public bool IsPickingObject => !IsComplete;

        public void Start()
        {
            _prompt.Record(StringTable.BreakAtIntersectionsCommand_BreakObjectPrompt());
            _prompt.Record(StringTable.BreakAtIntersectionsCommand_ReturnToCancelPrompt());
        }

        public bool HandleTextInput(string text)
        {
            // Empty or whitespace input ends the command. Other text returns false and is left to
            // the caller.
            if (string.IsNullOrWhiteSpace(text))
            {
                IsComplete = true;
                return true;
            }

            return false;
        }

        public void HandlePointInput(ScPoint worldPoint)
        {
            ScEntity? entity = _session.HitTestEntity(worldPoint);

            // Also catches null when nothing was hit, since null matches neither type; the command
            // stays active for another pick.
            if ((entity is not ScLine) && (entity is not ScPolyline))
            {
                _prompt.Record(StringTable.BreakAtIntersectionsCommand_NotLineOrPolyline());
                _prompt.Record(StringTable.BreakAtIntersectionsCommand_ReturnToCancelPrompt());
                return;
            }

            // 서비스 호출하여 분할 수행
            BreakAtIntersectionsResult result = IntersectionBreaker.BreakAtIntersections(_session, entity);

            _prompt.Record(result.Message);

            if (!string.IsNullOrWhiteSpace(result.Warning))
            {
                _prompt.Record(result.Warning);
            }

            // Completes after one break whatever the result, so each run processes a single
            // entity.
            IsComplete = true;
        }

        // 나머지는 호버·미리보기가 필요 없으므로 비움
        public void HandlePointMove(ScPoint worldPoint) { }
        public void Draw(SKCanvas canvas, ViewTransform transform, bool isDarkMode) { }
        public void Cancel() => IsComplete = true;
    }
}
