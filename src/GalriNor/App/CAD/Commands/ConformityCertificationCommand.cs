/*
 * Inserts a conformity certificate at a clicked drawing position. The command asks for a point
 * with object snap enabled. It passes the session, the sidecar data and the point to
 * ConformityInsertionService.BuildEntities, then prints the returned message and warnings. One
 * click ends the command whether insertion succeeds or throws. Blank text or Cancel ends it with a
 * message instead.
 */
using App.Validation;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.CAD.Commands
{
    /// <summary>
    /// 준공 적합성 확인서 삽입 명령.
    ///
    /// 사용자가 도면 위치를 클릭하면 그 위치에 준공 적합성 확인서를 삽입합니다.
    /// </summary>
    public sealed class ConformityCertificationCommand : ICadCommand, IUsesPointInputSnapCommand
    {
        private readonly CadDrawing _session;
        private readonly CommandHistory _prompt;
        /// <summary>
        /// Given at construction and passed unchanged to BuildEntities.
        /// </summary>
        private readonly CadNodSidecarData _data;
        private readonly ConformityInsertionService _insertionService;
        private bool _complete;

        public ConformityCertificationCommand(
            CadDrawing session,
            CommandHistory prompt,
            CadNodSidecarData data,
            ConformityInsertionService? insertionService = null)
        {
            _session = session;
            _prompt = prompt;
            _data = data;
            // When no service is injected, a default one is built here.
            _insertionService = insertionService ?? new ConformityInsertionService(null, null);
        }

        public string Name => StringTable.ConformityCertificationCommand_Name();
        public CadToolKind Tool => CadToolKind.Extra;

        public bool IsComplete
        {
            get => _complete;
            private set => _complete = value;
        }

        public CadToolMode InputMode => CadToolMode.Point2;
        public bool AllowObjectSnap => true;

        public void Start()
        {
            _prompt.Record(StringTable.ConformityCertificationCommand_PlacePrompt());
        }

        public bool HandleTextInput(string text)
        {
            // Blank input prints the cancelled message and completes the command, so a
            // click no longer inserts.
            if (string.IsNullOrWhiteSpace(text))
            {
                _prompt.Record(StringTable.ConformityCertificationCommand_Cancelled());
                IsComplete = true;
                return true;
            }

            return false;
        }

        public void HandlePointInput(ScPoint worldPoint)
        {
            // Clicks are ignored once the command has completed, such as after blank-text
            // cancellation or an earlier insertion.
            if (IsComplete) return;

            try
            {
                var result = _insertionService.BuildEntities(_session, _data, worldPoint);
                _prompt.Record(result.Message);
                foreach (string warning in result.Warnings)
                {
                    _prompt.Record(warning);
                }
            }
            catch (System.Exception ex)
            {
                _prompt.Record(StringTable.ConformityCertificationCommand_ErrorAbortPrefix() + ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, so each command instance makes at most one
                // insertion attempt.
                IsComplete = true;
            }
        }

        public void HandlePointMove(ScPoint worldPoint) { }
        public void Draw(SKCanvas canvas, ViewTransform transform, bool isDarkMode) { }
        public void Cancel()
        {
            _prompt.Record(StringTable.ConformityCertificationCommand_Aborted());
            IsComplete = true;
        }
    }
}
