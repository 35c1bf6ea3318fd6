/*
 * Inserts a plan certification at a single picked point, for the mode given at construction. The
 * pick is passed, together with the drawing, its sidecar data and the list of drawing data
 * directories, to CertificationService.InsertCertification. The result message and each warning
 * are echoed to the prompt. An exception is reported as a prompt line instead of escaping. The
 * command completes after the first pick whether insertion worked or not.
 */
using Alignment;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using S = GalriNor.App.Services.Survey;
using G = CadImport;

namespace GalriNor.App.CAD.Commands;

/// <summary>Interactive plan certification: a single pick inserts the certification for the chosen mode into the drawing.</summary>
public sealed class PlanCertificationCommand : ICadCommand, IUsesPointInputSnapCommand
{
    private readonly G.CadDrawing _document;
    private readonly G.CommandHistory _prompt;
    private readonly CadNodSidecarData _nod;
    private readonly CertificationService _certificationService;
    private readonly PlanCertificationMode _mode;
    private readonly IReadOnlyList<string> _drawingDataDirectories;
    public PlanCertificationCommand(G.CadDrawing document, G.CommandHistory prompt, CadNodSidecarData nod, PlanCertificationMode mode, CertificationService? certificationService = null, string? drawingDataDirectory = null, IEnumerable<string>? drawingDataDirectories = null)
    {
        _document = document;
        _prompt = prompt;
        _nod = nod;
        _mode = mode;
        // Without an injected service, one is created with a null argument.
        _certificationService = certificationService ?? new CertificationService(null);
        // An explicit directory list wins. Otherwise the single directory is wrapped in a one-item
        // list, which holds a null entry when neither argument was given.
        _drawingDataDirectories = drawingDataDirectories?.ToList() ?? new List<string> { drawingDataDirectory! };
    }

    public string Name { get { return StringTable.PlanCertificationCommand(); } }
    public CadToolKind Tool { get { return CadToolKind.Extra; } }
    public bool IsComplete { get; private set; }
    public bool AllowObjectSnap { get { return true; } }
    public void Start()
    {
        _prompt.Record(StringTable.PromptClickCertificationLocation());
    }

    public bool HandleTextInput(string text)
    {
        // Empty input is consumed and only reprints the mode hint; any other text returns false so
        // the caller handles it.
        if (string.IsNullOrWhiteSpace(text))
        {
            _prompt.Record(StringTable.PromptSpecifyMPointMode());
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // Guards against a second pick once the single insertion has been attempted.
        if (IsComplete)
        {
            return;
        }

        try
        {
            S.CertificationInsertionResult insertion = _certificationService.InsertCertification(_document, _nod, _mode, point, _drawingDataDirectories, true);
            _prompt.Record(insertion.Message);
            foreach (string warning in insertion.Warnings)
            {
                _prompt.Record(warning);
            }
        }
        catch (Exception ex)
        {
            _prompt.Record(StringTable.PromptCertificationStampError() + ex.Message);
        }
        finally
        {
            // The finally block ends the command even when insertion throws, so there is never a
            // retry within the same run.
            IsComplete = true;
        }
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, G.ViewTransform viewport, bool dark)
    {
    }

    public void Cancel()
    {
        _prompt.Record(StringTable.PromptCertificationCancelled());
        IsComplete = true;
    }
}
