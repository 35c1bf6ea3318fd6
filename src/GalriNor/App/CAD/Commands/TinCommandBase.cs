/*
 * Shared base for TIN commands: it holds the drawing, command history, display name and tool kind,
 * and gives no-op defaults for the input, preview and drawing hooks. Subclasses override only what
 * they need and set IsComplete through the protected setter. By default, Cancel just marks the
 * command complete.
 */
using CadImport;
using Collections;
using Geometry;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public abstract class TinCommandBase : ICadCommand
{
    private readonly string _name;
    private readonly CadToolKind _tool;
    private bool _isComplete;
    private readonly CadDrawing _engine;
    private readonly CommandHistory _cmdLine;

    protected TinCommandBase(CadDrawing engine, CommandHistory cmdLine, string name, CadToolKind tool)
    {
        _engine = engine;
        _cmdLine = cmdLine;
        _name = name;
        _tool = tool;
    }

    public string Name => _name;
    public CadToolKind Tool => _tool;
    public bool IsComplete
    {
        get => _isComplete;
        protected set => _isComplete = value;
    }

    protected CadDrawing Engine => _engine;
    protected CommandHistory CommandLine => _cmdLine;

    public virtual CadToolMode InputMode => CadToolMode.Select;
    public virtual void Start() { }
    public virtual bool HandleTextInput(string text) => false;
    public virtual void HandlePointInput(ScPoint worldPoint) { }
    public virtual void HandlePointMove(ScPoint worldPoint) { }
    public virtual void Draw(SKCanvas canvas, ViewTransform viewport, bool isDarkMode) { }
    public virtual void Cancel() => IsComplete = true;

    /// <summary>
    /// Looks up an existing TIN surface in the drawing through a new TinSurfaceService instead of
    /// building one.
    /// </summary>
    protected ScTinSurface? CreateSurface()
    {
        return new TinSurfaceService().FindTinSurface(Engine, null);
    }
}
