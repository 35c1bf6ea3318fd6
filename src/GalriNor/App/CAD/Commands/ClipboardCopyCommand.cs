/*
 * Copies the current selection to the clipboard service as soon as the command starts, and
 * finishes in that same call. It passes the selection, the drawing's layer table, and the source
 * file name and path from the supplied callback to ClipboardService.LoadEntities. The returned
 * count decides which message is printed: a success line with the count, or the missing-attributes
 * message.
 */
using System;
using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands
{
    /// <summary>
    /// 선택한 객체를 클립보드로 복사하는 명령.
    /// </summary>
    public sealed class ClipboardCopyCommand : ICadCommand
    {
        private readonly CadDrawing _session;
        private readonly ClipboardService _clipboardService;
        private readonly CommandHistory _prompt;
        /// <summary>
        /// Called on each Start, so the name and path reflect the state when the command runs, not
        /// when it was created.
        /// </summary>
        private readonly Func<(string SourceFileName, string SourcePath)> _getSourceContext;
        private bool _complete;

        /// <param name="getSourceContext">원본 파일명/경로를 돌려주는 함수.</param>
        public ClipboardCopyCommand(
            CadDrawing session,
            ClipboardService factory,
            CommandHistory prompt,
            Func<(string SourceFileName, string SourcePath)> getSourceContext)
        {
            _session = session;
            _clipboardService = factory;
            _prompt = prompt;
            _getSourceContext = getSourceContext;
        }

        public string Name => StringTable.ClipboardCopyCommand_Name();
        public CadToolKind Tool => CadToolKind.Parcel2;

        public bool IsComplete
        {
            get => _complete;
            private set => _complete = value;
        }

        public void Start()
        {
            _prompt.Record(StringTable.ClipboardCopyCommand_Start());

            var (sourceFileName, sourcePath) = _getSourceContext();

            // The returned count is what the user sees; it also chooses between the success and
            // failure messages.
            int count = _clipboardService.LoadEntities(
                _session.GetSelectedEntities(),
                _session.Layers.Layers,
                sourceFileName,
                sourcePath,
                null,
                false);

            // A count of zero prints the missing-attributes message instead of a count.
            _prompt.Record(count == 0
                ? StringTable.ClipboardCopyCommand_MissingAttributes()
                : StringTable.ClipboardCopyCommand_Done() + count + StringTable.ClipboardCopyCommand_DoneSuffix());
            // The command completes right away in Start; it never waits for input.
            IsComplete = true;
        }

        /// <summary>
        /// No text is consumed; returning false leaves every input to the caller.
        /// </summary>
        public bool HandleTextInput(string text) => false;

        public void HandlePointInput(ScPoint worldPoint) { }
        public void HandlePointMove(ScPoint worldPoint) { }
        public void Draw(SKCanvas canvas, ViewTransform transform, bool isDarkMode) { }
        public void Cancel() => IsComplete = true;
    }
}
