/*
 * Extracts the closed boundary around a clicked point as a polyline. Detection runs on a
 * background task, and the result is finished on the UI thread. Typed keywords switch
 * HandleTextInput into a gap-tolerance question, and the answer is stored on the drawing session.
 * HandlePointInput starts one detection at a time, guarded by _busy, and ExecuteAsync awaits the
 * detection before marshalling CompleteOnUiThread to the dispatcher. Cancel and CompleteOnUiThread
 * share the cancellation token source: whichever runs first disposes it and clears the field, and
 * the token check keeps a late cancel from adding a polyline.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CadImport;
using CloudSync2;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.Geometry;

namespace GalriNor.App.CAD.Commands
{
    /// <summary>
    /// BPOLY 명령.
    /// 클릭한 지점을 둘러싼 닫힌 경계를 Polyline으로 추출합니다.
    /// </summary>
    public sealed class BPolyCommand : ICadCommand, IAsyncCompletingCadCommand
    {
        /// <summary>
        /// Used for both stages: preparing the detection context, and turning the detected boundary
        /// into a polyline.
        /// </summary>
        private readonly BoundaryPolylineService _builder = new BoundaryPolylineService();
        private readonly CadDrawing _session;
        private readonly CommandHistory _prompt;
        /// <summary>
        /// Created per click in HandlePointInput. It is null when no detection is running, and
        /// after Cancel or a successful completion.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// True from a click until Complete or Cancel, so further clicks are ignored while a
        /// detection is in flight.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True while the command waits for a gap tolerance, so the next text input is read as that
        /// value rather than as a keyword.
        /// </summary>
        private bool _asking;
        private bool _complete;

        public BPolyCommand(CadDrawing session, CommandHistory prompt)
        {
            _session = session;
            _prompt = prompt;
        }

        public event EventHandler? Completed;

        public string Name => StringTable.GetString17106();
        public CadToolKind Tool => CadToolKind.Url;
        public bool IsComplete
        {
            get => _complete;
            private set => _complete = value;
        }

        public void Start()
        {
            _prompt.Record(StringTable.BPolyCommand_ClickPrompt());
            _prompt.Record(StringTable.BPolyCommand_ClickPromptShort());
        }

        public bool HandleTextInput(string text)
        {
            // Normalised copy used only for keyword comparison; the tolerance branch checks and
            // parses the raw text instead.
            string trimmed = text.Trim().ToUpperInvariant();

            if (_asking)
            {
                // Empty input leaves the tolerance unchanged and returns to the click prompt.
                if (string.IsNullOrWhiteSpace(text))
                {
                    _asking = false;
                    _prompt.Record(StringTable.BPolyCommand_ClickPromptShort());
                    return true;
                }
                // Only a value accepted by TryParsePositive is stored. Anything else re-asks with
                // the current tolerance as default, and _asking stays true.
                if (CommandHistory.TryParsePositive(text, out float tol))
                {
                    _session.BoundaryGapTolerance = tol;
                    _asking = false;
                    _prompt.Record(StringTable.BPolyCommand_ToleranceSet() + tol.ToString() + StringTable.MillimeterUnit());
                    _prompt.Record(StringTable.BPolyCommand_ClickPromptShort());
                    return true;
                }
                _prompt.Record(StringTable.BPolyCommand_ToleranceInvalid());
                _prompt.Record(StringTable.BPolyCommand_ToleranceAskAgain() + _session.BoundaryGapTolerance.ToString() + StringTable.DefaultValueSuffix());
                return true;
            }

            // Three keyword variants are accepted. Any other text returns false so the caller can
            // handle it.
            if (trimmed == StringTable.BPolyCommand_Keyword_BGAP() ||
                trimmed == StringTable.BPolyCommand_Keyword_BGAP2() ||
                trimmed == StringTable.BPolyCommand_Keyword_BGAP3())
            {
                _asking = true;
                _prompt.Record(StringTable.BPolyCommand_ToleranceAskAgain() + _session.BoundaryGapTolerance.ToString() + StringTable.DefaultValueSuffix());
                return true;
            }

            return false;
        }

        public void HandlePointInput(ScPoint worldPoint)
        {
            if (_busy) return;
            _busy = true;
            _cts = new CancellationTokenSource();

            _prompt.Record(StringTable.BPolyCommand_DetectingBoundary() + worldPoint);
            _prompt.Record(StringTable.BPolyCommand_PatienceHint());


            // Not awaited: ExecuteAsync is async void and handles its own exceptions.
            // HandlePointInput returns at once, and the result arrives later through
            // CompleteOnUiThread.
            ExecuteAsync(worldPoint, _cts.Token);
        }

        public void HandlePointMove(ScPoint worldPoint) { }

        public void Draw(SkiaSharp.SKCanvas canvas, ViewTransform transform, bool isDarkMode)
        {
            // 미리보기 없음
        }

        public void Cancel()
        {
            // Cancelling the token makes the awaited work end in OperationCanceledException, which
            // ExecuteAsync swallows. Cancel itself never raises Completed.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            _complete = true;
            _busy = false;
            _asking = false;
        }

        // ==========================================================
        // 내부
        // ==========================================================

        private async void ExecuteAsync(ScPoint worldPoint, CancellationToken ct)
        {
            try
            {
                // 1. 현재 허용 간격으로 검출을 준비하고 백그라운드에서 경계를 검출
                BoundaryRequest seed = _builder.CreateDetectionContext(_session, _session.BoundaryGapTolerance, ct);

                // Passing ct to Task.Run also keeps the work from starting if cancellation has
                // already been requested.
                BoundaryDetectionResult result = await Task.Run(
                    () => _builder.DetectBoundary(seed, worldPoint, ct), ct);

                // 2. UI 스레드에서 Polyline 생성·등록 + 응답 문구 출력
                await Dispatcher.UIThread.InvokeAsync(
                    () => CompleteOnUiThread(result, ct));
            }
            catch (OperationCanceledException) { /* 무시 */ }
            catch (Exception ex)
            {
                // 알 수 없는 오류라도 명령줄에 메시지 남기고 종료
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _prompt.Record(StringTable.BPolyCommand_ErrorPrefix() + ex.Message);
                    Complete();
                });
            }
        }

        private void CompleteOnUiThread(BoundaryDetectionResult result, CancellationToken ct)
        {
            // A cancel that arrives after detection finished but before this UI callback runs must
            // not add a polyline; Cancel has already disposed the token source.
            if (ct.IsCancellationRequested) return;

            // On the normal path the token source is disposed here, because Cancel will not be
            // called for it.
            _cts?.Dispose();
            _cts = null;

            // The polyline takes its colour, line type and line weight from the session's current
            // settings.
            BoundaryPolylineResult polylineResult = _builder.CreatePolylineFromBoundary(
                _session, result, new BoundaryPolylineOptions(
                    null,
                    _session.CurrentColorName,
                    _session.CurrentLineTypeName,
                    _session.CurrentLineWeight,
                    true));

            _prompt.Record(polylineResult.Message);
            Complete();
        }

        /// <summary>
        /// Shared end of the success and error paths: it marks the command done, allows clicks
        /// again and notifies Completed subscribers.
        /// </summary>
        private void Complete()
        {
            IsComplete = true;
            _busy = false;
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }
}
