/*
 * Lets the user pick an object and returns the name of its layer through a task, for a conformance
 * report. Start shows the panel title. A click on an entity that passes LayerFilter.IsPointSource
 * records and returns its layer, while text input or Cancel returns null. Every path ends in
 * Complete, which acts once, resolves LayerTask and raises Completed. A caller can therefore
 * either await the task or listen for the event.
 */
using System;
using System.Threading.Tasks;
using App.LotAdjustment;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;

namespace GalriNor.App.CAD.Commands
{
    /// <summary>
    /// 준공적합성 보고서 작성용 객체 선택 명령.
    ///
    /// 객체를 선택하면 그 객체가 그려진 도면층 이름을 명령 이력에 표시하며 반환합니다.
    /// </summary>
    public sealed class ConformanceReportLayerPickCommand : ICadCommand, IObjectPickCommand, IAsyncCompletingCadCommand, ICursorModeProvider
    {
        private readonly CadDrawing _session;
        private readonly CommandHistory _prompt;
        private readonly string _panelTitle;
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting LayerTask from running inline inside
        /// TrySetResult, before Completed is raised.
        /// </summary>
        private readonly TaskCompletionSource<string?> _completion = new TaskCompletionSource<string?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        private bool _complete;

        /// <summary>선택된 도면층 이름(취소 시 null)을 돌려주는 작업.</summary>
        public Task<string?> LayerTask => _completion.Task;

        public ConformanceReportLayerPickCommand(
            CadDrawing session,
            CommandHistory prompt,
            string panelTitle)
        {
            _session = session;
            _prompt = prompt;
            _panelTitle = panelTitle;
        }

        public event EventHandler? Completed;

        public string Name => StringTable.ConformanceReportLayerPickCommand_Name();
        public CadToolKind Tool => CadToolKind.Parcel2;

        public bool IsComplete
        {
            get => _complete;
            private set => _complete = value;
        }

        public bool IsPickingObject => !IsComplete;

        public CadCursorMode CursorMode => CadCursorMode.Textbox;

        public CadToolMode InputMode => CadToolMode.Select;

        public void Start()
        {
            _prompt.Record(_panelTitle);
        }

        public bool HandleTextInput(string text)
        {
            // 텍스트 입력 시 선택을 취소합니다.
            Complete(null);
            return true;
        }

        public void HandlePointInput(ScPoint worldPoint)
        {
            ScEntity? entity = _session.HitTestEntity(worldPoint);

            // Misses and entities that fail LayerFilter.IsPointSource keep the command waiting for
            // another pick.
            if ((entity is null) || (!LayerFilter.IsPointSource(entity)))
            {
                _prompt.Record(StringTable.ConformanceReportLayerPickCommand_ObjectNotFound());
                return;
            }

            string layerName = entity.LayerName;
            _prompt.Record(StringTable.ConformanceReportLayerPickCommand_CheckLayerFormat() + layerName);
            Complete(layerName);
        }

        public void HandlePointMove(ScPoint worldPoint) { }
        public void Draw(SKCanvas canvas, ViewTransform transform, bool isDarkMode) { }

        public void Cancel()
        {
            Complete(null);
        }

        private void Complete(string? layerName)
        {
            // Later calls do nothing, so the task gets one result and Completed fires once, even
            // if Cancel follows a pick.
            if (IsComplete) return;
            IsComplete = true;
            _completion.TrySetResult(layerName);
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }
}
